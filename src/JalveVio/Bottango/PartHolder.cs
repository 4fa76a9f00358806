using System.Collections.Generic;
using System.Linq;
using JalveVio.Bottango.Articulation;
using JalveVio.Core;

namespace JalveVio.Bottango
{
	/// <summary>
	/// A part with holders for its children, down the whole hierarchy below it.
	/// </summary>
	public class PartHolder
	{
		public Part part { get; }
		public IEnumerable<PartHolder> children { get; }

		public PartHolder(Part part)
		{
			this.part = part;
			children = part.children.Select(child => new PartHolder(child)).ToList();
		}

		public List<Part> GetAllChildParts()
		{
			return children.SelectMany(holder => new[] { holder.part }.Concat(holder.GetAllChildParts())).ToList();
		}
	}

	/// <summary>
	/// The project's parts.
	/// </summary>
	public class PartDepot : SceneSingleton<PartDepot>
	{
		/// <summary>A part's ancestors, from the top one down to its parent.</summary>
		public List<Part> GetAllParentsInAscendingOrderOfPart(Part part)
		{
			List<Part> parents = new List<Part>();
			for (Part parent = part.parent; parent != null; parent = parent.parent)
			{
				parents.Insert(0, parent);
			}
			return parents;
		}
	}

	/// <summary>
	/// A joint of an IK chain's simulated copy. While sync is on it follows its real joint's pose;
	/// Configure ties it to the joint and to the solver's node for it.
	/// </summary>
	public class IKJointEquivilent : UnityEngine.MonoBehaviour
	{
		public bool sync;
		public ArticulationJoint joint { get; private set; }
		public HybridIKJoint ikNode { get; private set; }

		public void Configure(ArticulationJoint joint, HybridIKJoint ikNode)
		{
			this.joint = joint;
			this.ikNode = ikNode;
		}

		private void Update()
		{
			if (sync && joint != null)
			{
				transform.localRotation = joint.partView.transform.localRotation;
			}
		}
	}
}
