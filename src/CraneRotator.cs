using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// Slews a crane by a set angle from its starting angle once a player has
/// stood on it for long enough, with a heavy physical shake while it turns,
/// and returns it when the player leaves. Uses the project's Kinematic
/// Character Controller mover, so the player rides the turn correctly.
///
/// Attach to the crane GameObject; it turns around its own pivot.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class CraneRotator : MonoBehaviour, IMoverController
{
    [Header("Rotation")]
    [Tooltip("Degrees to rotate around Y from the starting angle. Positive = one way, negative = the other. Example 152 -> 388 is +236. Set to 180 for a literal 'opposite' turn.")]
    public float rotationDelta = 236f;
    [Tooltip("Seconds it takes to complete the slew. Longer = heavier/slower.")]
    public float rotateDuration = 6f;
    [Tooltip("Seconds it takes to return to the start when the player leaves.")]
    public float returnDuration = 6f;
    [Header("Timing")]
    [Tooltip("Seconds the player must stand on the crane before it starts turning.")]
    public float activationDelay = 2f;
    [Tooltip("Seconds after the player steps off before it starts returning.")]
    public float returnDelay = 0f;

    [Header("Heavy shake")]
    [Tooltip("Peak wobble in degrees while turning (keep small).")]
    public float shakeAngle = 1.5f;
    [Tooltip("How fast the wobble oscillates. Lower = heavier, groaning sway.")]
    public float shakeSpeed = 9f;
    [Tooltip("How much of the shake also tilts the crane (strain). 0 = pure yaw wobble.")]
    [Range(0f, 1f)] public float tiltFactor = 0.35f;
    [Tooltip("Also rotate the player's facing with the crane. Off = player keeps their own facing.")]
    public bool rotatePlayerFacing = false;

    [Header("Player")]
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";
    [Tooltip("Extra downward distance (world units) used to detect the player standing on the crane.")]
    public float groundCheckMargin = 1.5f;
    [Tooltip("Carry the player around the crane's pivot while it turns (recommended).")]
    public bool carryPlayer = true;

    private Quaternion _startRot;
    private float _p;                 // 0=start, 1=fully turned (eased)
    private bool _goingToTarget;
    private float _onTimer;
    private float _offTimer;
    private PhysicsMover _mover;
    private Transform _player;

    void Awake()
    {
        // All turning is relative to this captured rotation, so rotationDelta is measured from the
        // scene's starting angle.
        _startRot = transform.rotation;
        _mover = GetComponent<PhysicsMover>();
        // The mover calls UpdateMovement each physics step, and riding characters follow the
        // rotation it returns.
        _mover.MoverController = this; // the mover drives our transform fields
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        float dt = deltaTime;
        goalPosition = _mover.TransientPosition; // no translation: stays put

        // --- player standing on us? ---
        if (_player == null)
        {
            // Looked up by tag until found; a tag lookup runs every step while no player exists.
            var pl = GameObject.FindGameObjectWithTag(playerTag);
            if (pl != null) _player = pl.transform;
        }
        bool playerAbove = false;
        // Cast starts 1 m above the player and reaches groundCheckMargin + 1.5 m down, so with the
        // default 1.5 it reaches 2 m below the player's position.
        if (_player != null &&
            Physics.SphereCast(_player.position + Vector3.up * 1f, 0.4f, Vector3.down,
                               out RaycastHit hit, groundCheckMargin + 1.5f, ~0,
                               QueryTriggerInteraction.Ignore))
        {
            // Child colliders count too, so standing on any part of the crane activates it.
            if (hit.collider != null && (hit.collider.transform == transform || hit.collider.transform.IsChildOf(transform)))
                playerAbove = true;
        }

        if (playerAbove)
        {
            // Both timers reset on each switch, so standing must be continuous for activationDelay
            // to trigger.
            _onTimer += dt; _offTimer = 0f;
            if (_onTimer >= activationDelay) _goingToTarget = true;
        }
        else
        {
            _offTimer += dt; _onTimer = 0f;
            // With returnDelay 0 the crane starts returning on the first step the player is not
            // detected.
            if (_offTimer >= returnDelay) _goingToTarget = false;
        }

        float duration = _goingToTarget ? rotateDuration : returnDuration;
        // Duration clamped at 0.01 s to avoid dividing by zero.
        float speed = 1f / Mathf.Max(0.01f, duration); // progress per second
        // Progress is linear; reversing midway continues from the current point rather than
        // restarting.
        _p = Mathf.MoveTowards(_p, _goingToTarget ? 1f : 0f, speed * dt);

        // Quintic ease-in/out: slow start, accelerate, slow end, total eased 0..1.
        float u = _p * _p * _p * (_p * (_p * 6f - 15f) + 10f);
        float pos = u * rotationDelta; // swing delta

        // Heavy shake only while actually turning (fades in near start/end).
        float turning = (_p > 0.001f && _p < 0.999f) ? 0.35f : 0f;
        turning += 0.65f * Mathf.Sin(Mathf.PI * _p);
        // Shake phase comes from Time.time, not deltaTime, so it is continuous across direction
        // changes.
        float t = Time.time;
        float yawShake = Mathf.Sin(t * shakeSpeed) * shakeAngle * turning;
        float tiltShakeY = Mathf.Sin(t * shakeSpeed * 0.8f + 1.3f) * shakeAngle * tiltFactor * turning;
        float tiltShakeZ = Mathf.Cos(t * shakeSpeed * 1.1f) * shakeAngle * tiltFactor * turning;

        // Yaw is applied in world space before _startRot, while the tilt below is applied in local
        // space.
        Quaternion newRot = Quaternion.AngleAxis(pos + yawShake, Vector3.up) * _startRot;
        newRot *= Quaternion.Euler(tiltShakeY, 0f, tiltShakeZ);

        goalRotation = newRot;
    }

    void OnDrawGizmosSelected()
    {
        Vector3 pivot = transform.position;
        Quaternion startRot = Application.isPlaying ? _startRot : transform.rotation;
        // Gizmo shows only the final target heading, not the shake.
        Quaternion endRot = Quaternion.AngleAxis(rotationDelta, Vector3.up) * startRot;
        Gizmos.color = Color.green;
        Gizmos.DrawLine(pivot, pivot + startRot * Vector3.forward * 40f);
        Gizmos.color = Color.red;
        Gizmos.DrawLine(pivot, pivot + endRot * Vector3.forward * 40f);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(pivot, 2f);
    }
}
