using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// Travels between this platform's spawn point and its target, picking up and carrying
/// anything standing on it (round trip). Eases over set durations (InOutSine) once a player
/// has been aboard for activationDelay, and heads back returnDelay after they leave. Driven as
/// a KCC PhysicsMover so characters standing on it are carried along.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class LiftController : MonoBehaviour, IMoverController, IRideablePlatform
{
    [Header("Target")]
    [Tooltip("The object the lift travels to (e.g. the Destination marker).")]
    public Transform destination;

    [Tooltip("Fine-tune the exact stop position relative to the destination, in world units. " +
             "Use this to stop short/past the marker, or to keep two lifts from overlapping.")]
    public Vector3 destinationOffset = Vector3.zero;

    [Tooltip("If on, the lift only matches the destination's HEIGHT and keeps its own X/Z (a pure " +
             "vertical elevator). If off, it travels to the full destination position.")]
    public bool onlyVertical;

    [Header("Arrival rotation")]
    [Tooltip("If on, the lift eases from its authored start rotation to arrivalYaw as it travels, so it " +
             "docks facing the right way while keeping its boarding orientation at the start. " +
             "Off = the lift never rotates (original behaviour).")]
    public bool rotateToDestination;
    [Tooltip("World Y rotation, in degrees, the lift should be facing when it docks. The escalator's " +
             "open/stair side is its local +Z, so this is the direction players walk out. " +
             "Set per lift: the Destination marker is shared and its own yaw does not describe either dock facing.")]
    public float arrivalYaw;

    [Header("Speed & timing")]
    [Tooltip("Travel speed toward the destination, in units/second.")]
    public float riseSpeed = 30f;
    [Tooltip("Travel speed back to the start, in units/second.")]
    public float returnSpeed = 30f;

    [Tooltip("Seconds the player must be on the lift before it starts moving.")]
    public float activationDelay = 2f;

    [Tooltip("Seconds after the player leaves before the lift returns to start.")]
    public float returnDelay = 5f;

    [Header("Player detection")]
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Extra height above the lift added to the detection zone, in world units.")]
    public float detectHeight = 3f;

    [Tooltip("Shrinks the detection zone horizontally (0 = full footprint, 0.3 = 30% smaller) so " +
             "merely brushing the edge doesn't count.")]
    [Range(0f, 0.9f)] public float detectInset = 0.15f;

    [Header("Easing")]
    [Tooltip("Seconds to ease up to the destination (InOutSine). Used instead of raw speed.")]
    [Min(0.05f)] public float riseDuration = 2.5f;
    [Tooltip("Seconds to ease back down to the start (InOutSine).")]
    [Min(0.05f)] public float returnDuration = 2.5f;

    Vector3    _startPos;
    Quaternion _startRot;
    bool  _goingUp;
    bool  _playerOn;
    float _onTimer;
    float _offTimer;

    /// <summary>
    /// Within 0.001 of the docked end the player no longer counts as aboard, even while still
    /// standing on the lift.
    /// </summary>
    public bool IsPlayerAboard => _playerOn && (_goingUp ? _progress < 0.999f : _progress > 0.001f);

    PhysicsMover _mover;

    void Awake()
    {
        // The start pose is captured once here, so every later trip and the editor gizmo measure
        // from where the lift sat at load.
        _startPos  = transform.position;
        _startRot  = transform.rotation;
        _mover     = GetComponent<PhysicsMover>();
        // Registering as the mover's controller is what makes KCC call UpdateMovement every
        // physics step.
        _mover.MoverController = this;
    }

    /// Rotation the lift is heading to: authored start without the flag, otherwise world-Y arrivalYaw.
    Quaternion DestinationRotation() =>
        rotateToDestination ? Quaternion.Euler(0f, arrivalYaw, 0f) : _startRot;

    Vector3 DestinationPoint()
    {
        if (destination == null) return _startPos; // no target → just sit back at the start
        Vector3 goal = destination.position + destinationOffset;
        // onlyVertical keeps the start X/Z, so the goal lies straight above or below the start
        // point.
        if (onlyVertical) goal = new Vector3(_startPos.x, goal.y, _startPos.z);
        return goal;
    }

    void Update()
    {
        // Player detection: the bounds of the lift's own solid colliders plus a zone above it.
        // Recomputed every frame, so it always tracks wherever the lift currently is, including
        // while it travels to its destination.
        Bounds liftBounds = default;
        bool gotBounds = false;
        // The lift's bounds are the union of all non-trigger child colliders. With none, gotBounds
        // stays false and the box test is skipped.
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger) continue;
            if (!gotBounds) { liftBounds = c.bounds; gotBounds = true; }
            else liftBounds.Encapsulate(c.bounds);
        }

        bool playerOnNow = false;
        if (gotBounds)
        {
            // detectInset trims the footprint so brushing the rim (e.g. the trigger's edge) doesn't register.
            Vector3 zoneCenter = new Vector3(liftBounds.center.x, liftBounds.center.y + detectHeight * 0.5f, liftBounds.center.z);
            // OverlapBox takes half-extents. For example, extents.x 2 with inset 0.15 gives a
            // half-width of 1.7; the 0.05 floor keeps the box from collapsing when the inset is
            // large.
            Vector3 zoneHalfExtents = new Vector3(Mathf.Max(0.05f, liftBounds.extents.x * (1f - detectInset)),
                                                  (liftBounds.size.y + detectHeight) * 0.5f,
                                                  Mathf.Max(0.05f, liftBounds.extents.z * (1f - detectInset)));
            foreach (var col in Physics.OverlapBox(zoneCenter, zoneHalfExtents, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore))
            {
                // Skips the lift's own colliders so they never count as a player.
                if (col == null || col.transform.IsChildOf(transform)) continue;
                if (col.CompareTag(playerTag)) { playerOnNow = true; break; }
            }
        }

        // KCC actors: the box above misses characters that are standing on the platform.
        // Ask each player's motor directly whether it is riding this lift.
        if (_rbSelf == null) _rbSelf = GetComponent<Rigidbody>();
        // Without a Rigidbody on the lift, no motor can report being attached to it, so only the
        // box test can detect a rider.
        if (_rbSelf != null)
            foreach (var pc in UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsInactive.Exclude))
                if (pc.Motor != null && pc.Motor.AttachedRigidbody != null
                    && pc.Motor.AttachedRigidbody == _rbSelf)
                { playerOnNow = true; break; }
        // Detection is rebuilt from scratch each frame; a single frame with no hit starts the
        // return countdown.
        _playerOn = playerOnNow;

        if (_playerOn)
        {
            _onTimer  += Time.deltaTime;
            _offTimer  = 0f;
            // The timers only flip the direction flag. The motion itself starts through the
            // segment reset below.
            if (_onTimer >= activationDelay) _goingUp = true;
        }
        else
        {
            _offTimer += Time.deltaTime;
            _onTimer   = 0f;
            if (_offTimer >= returnDelay) _goingUp = false;
        }

        // Each time direction changes, start a new ease segment from the current progress.
        // Segment duration = that direction's full duration scaled by the fraction of travel remaining,
        // so reversing midway only takes the time needed for the distance left.
        if (_goingUp != _wasGoingUp)
        {
            _wasGoingUp = _goingUp;
            float target = _goingUp ? 1f : 0f;
            float full   = _goingUp ? riseDuration : returnDuration;
            // For example, reversing at progress 0.6 on the way up, with returnDuration 2.5, gives
            // a 0.6 * 2.5 = 1.5 s return.
            float dist   = Mathf.Abs(target - _progress);
            _segFrom  = _progress;
            _segTo    = target;
            // fixedTime is used here because UpdateMovement reads the same clock in the physics
            // step.
            _segStart = Time.fixedTime;
            // The 0.01 floor avoids dividing by zero when a segment starts at its target.
            _segDur   = Mathf.Max(0.01f, full * dist);
        }
    }

    bool  _wasGoingUp;
    /// <summary>
    /// _segDur starts above zero so the very first UpdateMovement never divides by zero.
    /// </summary>
    float _segFrom, _segTo, _segStart, _segDur = 0.01f;
    float _progress;
    Rigidbody _rbSelf;

    // `deltaTime` is KCC's fixed physics step. Ease along InOutSine over the segment duration.
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // seg is clamped to 0..1, so the lift holds at _segTo once the segment ends.
        float seg = Mathf.Clamp01((Time.fixedTime - _segStart) / _segDur);
        float eased = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * seg);          // InOutSine(seg)
        _progress = Mathf.LerpUnclamped(_segFrom, _segTo, eased);

        // Progress maps onto the live DestinationPoint, so moving the destination also moves the
        // lift mid-trip.
        goalPosition = Vector3.LerpUnclamped(_startPos, DestinationPoint(), _progress);
        // Authored start rotation when the flag is off; otherwise slerp from it to world-Y
        // arrivalYaw as the lift progresses, completing by docking.
        goalRotation = rotateToDestination
            ? Quaternion.Slerp(_startRot, DestinationRotation(), _progress)
            : _mover.TransientRotation;   // hold rotation; KCC derives velocity from the move
    }

    void OnDrawGizmosSelected()
    {
        // Show the authored start while editing; during play, the captured start.
        Vector3 start = Application.isPlaying ? _startPos : transform.position;

        Vector3 end = start;
        if (destination != null)
        {
            end = destination.position + destinationOffset;
            if (onlyVertical) end = new Vector3(start.x, end.y, start.z);
        }

        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(start, end);
        Gizmos.DrawWireSphere(end, 1f);
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(start, 1f);

        // Detection zone preview (yellow).
        Bounds b = default; bool got = false;
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger) continue;
            if (!got) { b = c.bounds; got = true; } else b.Encapsulate(c.bounds);
        }
        if (got)
        {
            Vector3 zoneCenter = new Vector3(b.center.x, b.center.y + detectHeight * 0.5f, b.center.z);
            // This box uses full sizes, double the half-extents passed to OverlapBox in Update, so
            // it draws the same zone.
            Vector3 zoneSize   = new Vector3(Mathf.Max(0.05f, b.extents.x * (1f - detectInset)) * 2f,
                                             b.size.y + detectHeight,
                                             Mathf.Max(0.05f, b.extents.z * (1f - detectInset)) * 2f);
            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            Gizmos.DrawWireCube(zoneCenter, zoneSize);
        }
    }
}
