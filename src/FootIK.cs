using UnityEngine;

/// <summary>
/// Foot IK system for procedural ground adaptation.
/// Uses Animator-based raycasting from the foot IK positions to find ground surfaces
/// and adjusts foot positions via OnAnimatorIK for smooth terrain adaptation.
///
/// Features:
/// - Per-foot raycast with smooth weight blending
/// - Pelvis adjustment for realistic body drops on slopes
/// - Ground normal alignment for natural foot orientation
/// - Landing impact smoothing via state-driven weight blending
/// - Disabled automatically for climbing/vaulting states
/// </summary>
[RequireComponent(typeof(Animator))]
public class FootIK : MonoBehaviour
{
    [Header("Detection")]
    public float raycastHeight = 0.6f;
    public float raycastDistance = 0.8f;
    public float footOffset = 0.02f;
    public LayerMask groundLayer;

    [Header("Pelvis")]
    [Tooltip("Lowers hips when one foot is higher than the other")]
    public float pelvisAdjustSpeed = 4.0f;
    public float maxPelvisOffset = 0.08f;

    [Header("Blend")]
    [Range(0f, 1f)] public float positionWeight = 0.75f;
    [Range(0f, 1f)] public float rotationWeight = 0.65f;

    private Animator anim;
    private PlayerTraversalController ptc;

    private Vector3 leftFootPos;
    private Vector3 rightFootPos;
    private Quaternion leftFootRot = Quaternion.identity;
    private Quaternion rightFootRot = Quaternion.identity;
    private float leftWeight;
    private float rightWeight;
    private float ikWeight;
    private float currentPelvisOffset;
    private bool initialized;

    // Landing impact smoothing
    private float landingTimer;
    private bool wasGrounded;
    private const float LandingBlend = 0.5f; // seconds to ramp up IK after landing

    void Awake()
    {
        anim = GetComponent<Animator>();
        ptc = GetComponent<PlayerTraversalController>();

        // Auto-add climbable layer to ground detection
        if (ptc != null)
        {
            // The climbable and vaultable layers are merged in so feet can rest on ledges and
            // obstacles as well as ground.
            groundLayer = groundLayer | ptc.climbableLayer | ptc.vaultableLayer;
        }
    }

    void OnAnimatorIK(int layerIndex)
    {
        if (anim == null) return;

        // Initialize foot positions from bone transforms at startup
        if (!initialized)
        {
            Transform lt = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform rt = anim.GetBoneTransform(HumanBodyBones.RightFoot);
            leftFootPos = lt != null ? lt.position : anim.GetIKPosition(AvatarIKGoal.LeftFoot);
            rightFootPos = rt != null ? rt.position : anim.GetIKPosition(AvatarIKGoal.RightFoot);
            leftFootRot = lt != null ? lt.rotation : anim.GetIKRotation(AvatarIKGoal.LeftFoot);
            rightFootRot = rt != null ? rt.rotation : anim.GetIKRotation(AvatarIKGoal.RightFoot);
            initialized = true;
            // The first IK pass only records poses, so foot targets start at the current bones
            // instead of the origin.
            return;
        }

        // === State-driven weight computation ===
        bool isGrounded = false;
        bool justLanded = false;

        if (ptc != null)
        {
            var state = ptc.currentState;

            // Landing state: IK ramps back in after impact
            justLanded = (state == PlayerTraversalController.TraversalState.Landing);

            // Grounded states where IK is active
            isGrounded = (state == PlayerTraversalController.TraversalState.Idle ||
                          state == PlayerTraversalController.TraversalState.Walking ||
                          state == PlayerTraversalController.TraversalState.Running ||
                          state == PlayerTraversalController.TraversalState.Crouching);
        }

        // Track landing transitions for impact smoothing
        if (isGrounded && !wasGrounded)
        {
            // Leaving any non-grounded state restarts the blend, so IK fades in after every
            // landing, not only after falls.
            landingTimer = 0f; // just landed, start blend-in timer
        }
        wasGrounded = isGrounded;

        // Smooth IK weight based on grounded state
        if (isGrounded)
        {
            landingTimer += Time.deltaTime;
            // Smooth S-curve blend-in after landing (0 → 1 over LandingBlend seconds)
            float landingFactor = Mathf.SmoothStep(0f, 1f, landingTimer / LandingBlend);
            // With LandingBlend 0.5, ikWeight reaches about 0.5 at 0.25 s and 1 at 0.5 s;
            // SmoothStep clamps above 1.
            ikWeight = Mathf.Lerp(0f, 1f, landingFactor);
        }
        else
        {
            // Smooth blend-out when not grounded
            float targetWeight = 0f;
            // At 25 per second a full weight drops to zero in 0.04 s during Landing; at 6 it takes
            // about 0.17 s.
            float blendOut = justLanded ? 25f : 6f; // snappier for landing, smooth for others
            ikWeight = Mathf.MoveTowards(ikWeight, targetWeight, blendOut * Time.deltaTime);
        }

        // Early exit if IK weight is negligible
        if (ikWeight < 0.01f)
        {
            anim.SetIKPositionWeight(AvatarIKGoal.LeftFoot, 0f);
            anim.SetIKPositionWeight(AvatarIKGoal.RightFoot, 0f);
            anim.SetIKRotationWeight(AvatarIKGoal.LeftFoot, 0f);
            anim.SetIKRotationWeight(AvatarIKGoal.RightFoot, 0f);
            // The pelvis is only eased back here and not written to bodyPosition, because the
            // weight is near zero.
            currentPelvisOffset = Mathf.Lerp(currentPelvisOffset, 0f, pelvisAdjustSpeed * Time.deltaTime);
            return;
        }

        // === Solve each foot ===
        LayerMask mask = groundLayer;
        // The mask is rebuilt every frame so layer changes on the traversal controller take effect
        // without a reload.
        if (ptc != null) mask = groundLayer | ptc.climbableLayer | ptc.vaultableLayer;
        float leftAnimY = anim.GetIKPosition(AvatarIKGoal.LeftFoot).y;
        float rightAnimY = anim.GetIKPosition(AvatarIKGoal.RightFoot).y;
        SolveFoot(AvatarIKGoal.LeftFoot, ref leftFootPos, ref leftFootRot, ref leftWeight, mask);
        SolveFoot(AvatarIKGoal.RightFoot, ref rightFootPos, ref rightFootRot, ref rightWeight, mask);

        // === Pelvis Adjustment ===
        // Only adjust pelvis when grounded
        if (isGrounded && ikWeight > 0.05f)
        {
            // A negative difference means the ground sits below where the animation puts the foot,
            // so the hips must drop.
            float leftDiff = leftFootPos.y - (leftAnimY + footOffset);
            float rightDiff = rightFootPos.y - (rightAnimY + footOffset);
            float lowestFoot = Mathf.Min(leftDiff, rightDiff);
            // The hips can drop up to maxPelvisOffset but rise by no more than 0.05, so a raised
            // foot does not lift the body much.
            lowestFoot = Mathf.Clamp(lowestFoot, -maxPelvisOffset, 0.05f);

            currentPelvisOffset = Mathf.Lerp(
                currentPelvisOffset, lowestFoot, pelvisAdjustSpeed * Time.deltaTime);

            Vector3 bodyPos = anim.bodyPosition;
            // Scaling by ikWeight keeps the pelvis shift in step with the foot blend during
            // landing ramps.
            bodyPos.y += currentPelvisOffset * ikWeight;
            anim.bodyPosition = bodyPos;
        }
        else
        {
            // Smoothly restore pelvis offset when not grounded
            currentPelvisOffset = Mathf.Lerp(
                currentPelvisOffset, 0f, pelvisAdjustSpeed * Time.deltaTime);
        }
    }

    /// <summary>
    /// Snaps foot IK targets to current ACTUAL bone positions, preventing a freeze.
    /// </summary>
    public void SnapIK()
    {
        if (anim == null) return;
        Transform lt = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
        Transform rt = anim.GetBoneTransform(HumanBodyBones.RightFoot);
        
        if (lt != null) {
            leftFootPos = lt.position;
            leftFootRot = lt.rotation;
        }
        if (rt != null) {
            rightFootPos = rt.position;
            rightFootRot = rt.rotation;
        }
        
        leftWeight = 0f;
        rightWeight = 0f;
        // Clearing weights lets IK fade in again from the snapped pose instead of pulling toward
        // stale targets.
        ikWeight = 0f;
        landingTimer = 0f;
    }

    /// <summary>
    /// Solves IK for a single foot: raycast → align → smooth blend.
    /// </summary>
    /// <returns>Ground contact height.</returns>
    private float SolveFoot(AvatarIKGoal goal, ref Vector3 footPos,
        ref Quaternion footRot, ref float weight, LayerMask mask)
    {
        Vector3 currentIKPos = anim.GetIKPosition(goal);

        // Fixed horizontal forward/backward sampling offsets (slope detection only)
        Vector3 fwd = transform.forward;
        // Two rays 0.24 apart along the character's forward give the slope under the foot.
        float sampleOffset = 0.12f;

        Vector3 rayOriginLeft = currentIKPos - fwd * sampleOffset + Vector3.up * raycastHeight;
        Vector3 rayOriginRight = currentIKPos + fwd * sampleOffset + Vector3.up * raycastHeight;

        // Rays start raycastHeight above the foot, so they reach raycastDistance below it: 0.6 +
        // 0.8 gives 1.4.
        float maxDist = raycastHeight + raycastDistance;
        bool hitLeft = Physics.Raycast(rayOriginLeft, Vector3.down, out RaycastHit leftHit, maxDist, mask, QueryTriggerInteraction.Ignore);
        bool hitRight = Physics.Raycast(rayOriginRight, Vector3.down, out RaycastHit rightHit, maxDist, mask, QueryTriggerInteraction.Ignore);

        float targetWeight = 0f;
        float hitHeight = currentIKPos.y;

        if (hitLeft || hitRight)
        {
            // Resolve ground contact point when one side misses (fallback to the other)
            Vector3 leftP = hitLeft ? leftHit.point : rightHit.point - fwd * (sampleOffset * 2f);
            Vector3 rightP = hitRight ? rightHit.point : leftHit.point + fwd * (sampleOffset * 2f);

            // Contact midpoint between both samples
            Vector3 midPoint = (leftP + rightP) * 0.5f;
            hitHeight = midPoint.y;

            // Target position: ground height under the animated foot
            Vector3 targetPos = new Vector3(currentIKPos.x, midPoint.y + footOffset, currentIKPos.z);
            // The factor 15 times deltaTime exceeds 1 below 15 fps, where Lerp clamps and the foot
            // snaps straight to the target.
            footPos = Vector3.Lerp(footPos, targetPos, 15f * Time.deltaTime);

            // Compute surface slopes
            Vector3 terrainTangent = (rightP - leftP).normalized;
            Vector3 terrainNormal = Vector3.up;
            if (hitLeft && hitRight) {
                terrainNormal = ((leftHit.normal + rightHit.normal) * 0.5f).normalized;
            } else if (hitLeft) {
                terrainNormal = leftHit.normal;
            } else {
                terrainNormal = rightHit.normal;
            }

            // Forward follows the slope tangent and up follows the averaged surface normal,
            // tilting the foot on slopes.
            Quaternion targetRot = Quaternion.LookRotation(terrainTangent, terrainNormal);

            footRot = Quaternion.Slerp(footRot, targetRot, 12f * Time.deltaTime);
            targetWeight = 1f;
        }
        else
        {
            // Release gracefully back to standard bone pose
            footPos = Vector3.Lerp(footPos, currentIKPos, 8f * Time.deltaTime);
            footRot = Quaternion.Slerp(footRot, anim.GetIKRotation(goal), 8f * Time.deltaTime);
            targetWeight = 0f;
        }

        // Smooth weight transition
        weight = Mathf.MoveTowards(weight, targetWeight, 6f * Time.deltaTime);
        float goalWeight = weight * ikWeight * positionWeight;
        anim.SetIKPositionWeight(goal, goalWeight);
        // Rotation weight is derived from the position weight, so feet never rotate more than they
        // move.
        anim.SetIKRotationWeight(goal, goalWeight * rotationWeight);
        anim.SetIKPosition(goal, footPos);
        anim.SetIKRotation(goal, footRot);

        return hitHeight;
    }
}
