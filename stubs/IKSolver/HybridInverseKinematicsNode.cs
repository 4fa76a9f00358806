// Stand-in for the third-party hybrid IK solver asset (HybridInverseKinematicsNode, IKMode,
// HybridIKJoint): it builds the chain of nodes as the asset does and keeps the settings it is given;
// UpdateSolver is left to the real asset.
using System.Collections.Generic;
using UnityEngine;

public enum IKMode
{
	SwingTwist
}

/// <summary>One node of the solved chain.</summary>
public class HybridIKJoint
{
	public Transform jointTransform;

	public HybridIKJoint(Transform jointTransform)
	{
		this.jointTransform = jointTransform;
	}
}

public class HybridInverseKinematicsNode : MonoBehaviour
{
	public bool solveOnUpdate = true;
	public IKMode mode;
	public bool enableJointLimits;
	public float jointLimitStrength;
	public bool useStrictLimits;
	public Transform rootNode;
	public Transform endNode;
	public bool constrainEndOrientation;
	public bool constrainInGlobalSpace;
	public Transform targetTransform;
	public List<HybridIKJoint> nodes = new List<HybridIKJoint>();

	public void ResetAll()
	{
		nodes.Clear();
	}

	/// <summary>
	/// The nodes from rootNode down to endNode, leaving out transforms tagged "ExcludeFromIK".
	/// </summary>
	public void ProcessChain()
	{
		nodes.Clear();
		for (Transform node = endNode; node != null; node = node.parent)
		{
			if (node.gameObject.tag != "ExcludeFromIK")
			{
				nodes.Insert(0, new HybridIKJoint(node));
			}
			if (node == rootNode)
			{
				break;
			}
		}
	}

	public void UpdateSolver()
	{
	}
}
