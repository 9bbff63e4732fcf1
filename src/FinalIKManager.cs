/*
 * Fades the weight of a grounder IK component, found by reflection on the same object, toward 1 in
 * ground movement states and toward 0 otherwise. Start resolves the type and its weight property
 * once. Update then adjusts that property each frame, and does nothing if any lookup failed.
 */
using UnityEngine;
using System;
using System.Reflection;

public class FinalIKManager : MonoBehaviour {
    private PlayerTraversalController ptc;
    private Component grounder;
    private PropertyInfo weightProp;
    
    private void Start() {
        ptc = GetComponent<PlayerTraversalController>();
        // Tries the firstpass assembly, then the main assembly, then the bare name, and keeps the
        // first type found.
        Type tIK = Type.GetType("RootMotion.FinalIK.GrounderBipedIK, Assembly-CSharp-firstpass") ?? Type.GetType("RootMotion.FinalIK.GrounderBipedIK, Assembly-CSharp") ?? Type.GetType("RootMotion.FinalIK.GrounderBipedIK");
        if (tIK != null) {
            grounder = GetComponent(tIK);
            if (grounder != null) {
                weightProp = tIK.GetProperty("weight");
            }
        }
    }

    private void Update() {
        if (ptc == null || grounder == null || weightProp == null) return;
        
        // Grounding IK is only active in basic ground movement states
        bool enableIK = ptc.currentState == default(PlayerTraversalController.TraversalState) ||
                        ptc.currentState == PlayerTraversalController.TraversalState.Walking ||
                        ptc.currentState == PlayerTraversalController.TraversalState.Running ||
                        ptc.currentState == PlayerTraversalController.TraversalState.Crouching ||
                        ptc.currentState == PlayerTraversalController.TraversalState.Landing;
        
        float target = enableIK ? 1f : 0f;
        // Fading in at 5 per second takes 0.2 s from 0 to 1, while fading out at 15 takes about
        // 0.067 s.
        float speed = enableIK ? 5f : 15f;
        
        float currentWeight = (float)weightProp.GetValue(grounder);
        // MoveTowards stops at the target, so the weight never overshoots 0 or 1.
        float newWeight = Mathf.MoveTowards(currentWeight, target, speed * Time.deltaTime);
        weightProp.SetValue(grounder, newWeight);
    }
}
