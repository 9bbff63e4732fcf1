using UnityEngine;

/// <summary>
/// Provides hand IK for gripping ledges, poles, and climbing surfaces.
/// Targets are computed by PlayerTraversalController at runtime based on grip points.
/// Automatically disabled when targets are null (no active grip).
/// </summary>
[RequireComponent(typeof(Animator))]
public class HandIK : MonoBehaviour
{
    [Header("Targets (set at runtime)")]
    public Transform leftHandTarget;
    public Transform rightHandTarget;

    [Header("Blend")]
    public float blendSpeed = 6f;
    [Range(0f, 1f)] public float positionWeight = 1f;
    [Range(0f, 1f)] public float rotationWeight = 0.4f;

    private Animator anim;
    private float leftWeight;
    private float rightWeight;

    void Awake()
    {
        anim = GetComponent<Animator>();
    }

    /// <summary>
    /// Called by PlayerTraversalController to set hand targets on a grip.
    /// </summary>
    public void SetHandTargets(Transform left, Transform right)
    {
        leftHandTarget = left;
        rightHandTarget = right;
    }

    /// <summary>
    /// Clears hand targets (e.g. on dismount).
    /// </summary>
    public void ClearHandTargets()
    {
        leftHandTarget = null;
        rightHandTarget = null;
    }

    void OnAnimatorIK(int layerIndex)
    {
        // A null target makes that hand fade out, so each hand can be released on its own.
        float leftGoal  = leftHandTarget  != null ? 1f : 0f;
        float rightGoal = rightHandTarget != null ? 1f : 0f;

        leftWeight  = Mathf.MoveTowards(leftWeight,  leftGoal,  blendSpeed * Time.deltaTime);
        rightWeight = Mathf.MoveTowards(rightWeight, rightGoal, blendSpeed * Time.deltaTime);

        ApplyHand(AvatarIKGoal.LeftHand,  leftHandTarget,  leftWeight);
        ApplyHand(AvatarIKGoal.RightHand, rightHandTarget, rightWeight);
    }

    private void ApplyHand(AvatarIKGoal goal, Transform target, float weight)
    {
        // At blendSpeed 6 a hand fully grips or releases in about 0.17 s.
        anim.SetIKPositionWeight(goal, weight * positionWeight);
        anim.SetIKRotationWeight(goal, weight * rotationWeight);

        // With no target the previous IK position is not set, which is harmless only because the
        // weight is falling to zero.
        if (target != null)
        {
            anim.SetIKPosition(goal, target.position);
            anim.SetIKRotation(goal, target.rotation);
        }
    }
}
