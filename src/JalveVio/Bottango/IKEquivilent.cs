/*
 * Builds a parallel sim hierarchy of plain GameObjects that mirrors an IK chain, puts a
 * HybridInverseKinematicsNode solver on its root and an IKJointEquivilent on the root and on each
 * chain joint, then configures those joint components from the solver's processed nodes. Holder
 * objects first copy the local transforms of the parts listed above the root joint, so the sim
 * root sits in the same frame as the real root. Joint components are found by ArticulationJoint
 * through jointEquivilents. UpdateSolver runs the solver on demand, SetSyncronizeWithParts sets
 * each joint component's sync flag, and Destroy removes the hierarchy.
 */
using System.Collections.Generic;
using UnityEngine;
using JalveVio.Bottango.Articulation;

namespace JalveVio.Bottango
{

  public class IKEquivilent
  {

    public Dictionary<ArticulationJoint, IKJointEquivilent> jointEquivilents = new Dictionary<ArticulationJoint, IKJointEquivilent>();

    public IKChain iKChain;
    public GameObject rootObject;
    public Transform topLevelParent;
    private HybridInverseKinematicsNode ikComponent;

    public IKEquivilent(IKChain iKChain, Transform parentTransform, GameObject debugPrefab = null)
    {
      this.iKChain = iKChain;

      // The PartHolder tree under the root joint is walked below to find the path from one chain
      // part to the next, including any parts in between.
      PartHolder rootPartHolder = new PartHolder(iKChain.rootJoint);

      List<Part> hierarchyPartsOfRoot = PartDepot.Instance.GetAllParentsInAscendingOrderOfPart(iKChain.rootJoint);
      Transform previousParent = null;

      topLevelParent = null;

      // The first listed part's holder hangs under parentTransform and each later one under the
      // previous holder, each copying that part's local position and rotation; e.g. parts A, B
      // give parentTransform → A holder → B holder.
      for (int i = 0; i < hierarchyPartsOfRoot.Count; i++)
      {
        GameObject parentHolder = new GameObject(hierarchyPartsOfRoot[i].Name + " parent holder");
        if (i == 0)
        {
          parentHolder.transform.parent = parentTransform;
          topLevelParent = parentHolder.transform;
        }
        else
        {
          parentHolder.transform.parent = previousParent;
        }
        previousParent = parentHolder.transform;
        parentHolder.transform.localPosition = hierarchyPartsOfRoot[i].partView.transform.localPosition;
        parentHolder.transform.localRotation = hierarchyPartsOfRoot[i].partView.transform.localRotation;
      }

      Dictionary<GameObject, Part> gameObjectToPart = new Dictionary<GameObject, Part>();

      if (debugPrefab != null) {
        this.rootObject = GameObject.Instantiate(debugPrefab);
        this.rootObject.name = iKChain.rootJoint.Name + " sim";
      }
      else {
        this.rootObject = new GameObject(iKChain.rootJoint.Name + " sim");
      }
      // Maps each sim object back to its part, so solver nodes can be resolved to joints after
      // ProcessChain.
      gameObjectToPart.Add(this.rootObject, iKChain.rootJoint);
      // With no parts listed above the root, the sim root hangs directly under parentTransform.
      if (previousParent == null)
      {
        this.rootObject.transform.parent = parentTransform;
      }
      else
      {
        this.rootObject.transform.parent = previousParent;
      }

      this.rootObject.transform.localPosition = iKChain.rootJoint.partView.transform.localPosition;
      this.rootObject.transform.localRotation = iKChain.rootJoint.partView.transform.localRotation;

       List<Part> partsOnChain = new List<Part>();
      // Lists the joints from root to tip and then the tip point; index 0 is the root, already
      // created, so the walk below starts at 1.
      foreach (ArticulationJoint joint in iKChain.GetAllJointsFromRootToTip())
      {
        partsOnChain.Add(joint);
      }
      partsOnChain.Add(iKChain.TipPoint);

      ikComponent = rootObject.AddComponent<HybridInverseKinematicsNode>();

      // The solver runs only when UpdateSolver is called, not on every frame.
      ikComponent.solveOnUpdate = false;

      IKJointEquivilent jointComp = rootObject.AddComponent<IKJointEquivilent>();
      jointEquivilents.Add(iKChain.rootJoint, jointComp);

      int count = 1;
      PartHolder currentPartHolder = rootPartHolder;
      Transform currentParent = rootObject.transform;
      Transform lastJoint = null;
      // Each pass goes one PartHolder level deeper toward partsOnChain[count], and count advances
      // only when that chain part itself is reached. Example: root, then a bracket, then joint J;
      // the first pass makes a bracket object tagged ExcludeFromIK and the second makes J's
      // object.
      while (count < partsOnChain.Count) {
        Part part = partsOnChain[count];
        PartHolder innerPartHolder = null;
        foreach (PartHolder innerHolder in currentPartHolder.children) {
          // The target must be a child or lie under one; otherwise innerPartHolder stays null and
          // the lines below throw.
          if (innerHolder.part == part || innerHolder.GetAllChildParts().Contains(part)) {
            innerPartHolder = innerHolder;
            break;
          }
        }

        GameObject simJointObject;
        // The debug prefab is used only for chain parts, not for the parts in between.
        if (debugPrefab != null && innerPartHolder.part == part) {
          simJointObject = GameObject.Instantiate(debugPrefab);
          simJointObject.name = innerPartHolder.part.Name + " sim";
        }
        else {
          simJointObject = new GameObject(innerPartHolder.part.Name + " sim");
        }

        
        gameObjectToPart.Add(simJointObject, innerPartHolder.part);

        simJointObject.transform.parent = currentParent;
        currentParent = simJointObject.transform;

        // World position and rotation are copied, so in-between objects match the real parts
        // whatever the sim parents are.
        simJointObject.transform.position = innerPartHolder.part.partView.transform.position;
        simJointObject.transform.rotation = innerPartHolder.part.partView.transform.rotation;

        if (innerPartHolder.part == part) {

          // The tip point becomes the solver's end node and gets no joint component.
          if (count == partsOnChain.Count - 1) {
            lastJoint = simJointObject.transform;
          }
          else {
            ArticulationJoint aJoint = part as ArticulationJoint;
            IKJointEquivilent iJoint = simJointObject.AddComponent<IKJointEquivilent>();
            jointEquivilents.Add(aJoint, iJoint);
          }
          count = count + 1;
        }
        else {
          // Count is not advanced, so the next pass looks for the same chain part one level
          // deeper.
          simJointObject.tag = "ExcludeFromIK";
        }

        currentPartHolder = innerPartHolder;
      }

      // Swing-twist mode with strict joint limits at full strength; end orientation is
      // constrained, in global space, only when the chain asks to match the target rotation, and
      // the target is the chain's own view transform.
      ikComponent.mode = IKMode.SwingTwist;
      ikComponent.enableJointLimits = true;
      ikComponent.jointLimitStrength = 1;
      ikComponent.useStrictLimits = true;
      ikComponent.rootNode = rootObject.transform;
      ikComponent.endNode = lastJoint;
      ikComponent.constrainEndOrientation = iKChain.matchTargetRotation;
      ikComponent.constrainInGlobalSpace = iKChain.matchTargetRotation;
      ikComponent.targetTransform = iKChain.partView.transform;

      // ProcessChain fills ikComponent.nodes; each node's joint transform is mapped back through
      // gameObjectToPart, so the matching joint component can be configured.
      ikComponent.ResetAll();
      ikComponent.ProcessChain();
      for (int i = 0; i < ikComponent.nodes.Count; i++) {
        Part part = gameObjectToPart[ikComponent.nodes[i].jointTransform.gameObject];
        if (part is ArticulationJoint) {
          ArticulationJoint joint = part as ArticulationJoint;
          GetJointEquivilentForJoint(joint).Configure(joint, ikComponent.nodes[i]);
        }
      }

    }

    /// <summary>
    /// Destroying the top holder removes the whole sim hierarchy. When the root has no ancestors,
    /// topLevelParent is null and the sim root under parentTransform is destroyed instead.
    /// </summary>
    public void Destroy()
    {
      if(topLevelParent != null)
      {
        GameObject.Destroy(topLevelParent.gameObject);
      }
      else
      {
        GameObject.Destroy(rootObject);
      }
    }
    public void SetSyncronizeWithParts(bool sync)
    {
      foreach (ArticulationJoint joint in jointEquivilents.Keys)
      {
        jointEquivilents[joint].sync = sync;
      }
    }

    /// <summary>
    /// Returns null for a joint outside this chain instead of throwing.
    /// </summary>
    public IKJointEquivilent GetJointEquivilentForJoint(ArticulationJoint joint)
    {
      if (jointEquivilents.ContainsKey(joint))
      {
        return jointEquivilents[joint];
      }
      return null;
    }

    public void UpdateSolver()
    {
      ikComponent.UpdateSolver();
    }


    
  }
}
