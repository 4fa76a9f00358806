using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace JalveVio.Bottango.Articulation
{
	/// <summary>
	/// The view of a part in the scene; its transform is the part's pose.
	/// </summary>
	public class PartView : MonoBehaviour
	{
	}

	/// <summary>
	/// A part of the robot: a node of the part hierarchy with a view in the scene.
	/// </summary>
	public class Part
	{
		public string Name { get; set; }
		public PartView partView { get; }
		public Part parent { get; private set; }
		public readonly List<Part> children = new List<Part>();

		public Part(string name)
		{
			Name = name;
			partView = new GameObject(name).AddComponent<PartView>();
		}

		public void SetParent(Part newParent)
		{
			parent?.children.Remove(this);
			parent = newParent;
			parent?.children.Add(this);
			partView.transform.parent = parent?.partView.transform;
		}
	}

	public class ArticulationJoint : Part
	{
		public ArticulationJoint(string name) : base(name)
		{
		}
	}

	/// <summary>
	/// An IK chain: the joints from rootJoint down to TipPoint follow this part's pose as their
	/// target.
	/// </summary>
	public class IKChain : Part
	{
		public ArticulationJoint rootJoint { get; set; }
		public Part TipPoint { get; set; }
		public bool matchTargetRotation { get; set; }

		public IKChain(string name) : base(name)
		{
		}

		/// <summary>The joints between the tip and the root, root first.</summary>
		public IEnumerable<ArticulationJoint> GetAllJointsFromRootToTip()
		{
			List<ArticulationJoint> joints = new List<ArticulationJoint>();
			for (Part part = TipPoint; part != null; part = part.parent)
			{
				if (part is ArticulationJoint joint)
					joints.Add(joint);
				if (part == rootJoint)
					break;
			}
			joints.Reverse();
			return joints;
		}
	}
}
