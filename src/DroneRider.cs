using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// A hovering drone platform the player can ride from one point to another.
/// Implements IRideablePlatform so the player controller treats it as a platform,
/// and drives itself as a KCC PhysicsMover through IMoverController.
///
/// HOW IT RIDES
/// When the player stands on the deck the drone waits, then flies to the
/// destination after a short delay. Once they step off it waits, then flies back.
///
/// HOW THE TILT WORKS
/// The pitch/roll goes onto a child node (tiltNode), not onto the mover, so the
/// mover's position and rotation stay as the simulation drives them.
///   • the tip leans toward the direction of travel, scaled by the current speed
///     against the leg's average speed
///   • the bank rolls into a turn, scaled by the rate the heading changes
///   • both are capped and eased in and out
/// The direction of travel comes from the commanded velocity of each physics step.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class DroneRider : MonoBehaviour, IRideablePlatform, IMoverController
{
    [Header("Destination")]
    [Tooltip("Where the drone flies to while the player is riding it.")]
    public Transform destination;

    [Header("Deck")]
    [Tooltip("The collider the player stands on. Auto-found (child named 'DroneDeck') if empty.")]
    public Collider deck;

    [Header("Flight feel (the tipping) - same as the helicopter")]
    [Tooltip("Child node that receives the pitch/roll. Auto-found: 'DroneTilt'. Must NOT be the deck's parent.")]
    public Transform tiltNode;
    [Tooltip("Flip this if it banks the wrong way through turns.")]
    public bool invertBank = false;

    [Header("Timing")]
    [Tooltip("Seconds the player must stand on the drone before it starts moving.")]
    public float activationDelay = 2f;
    [Tooltip("Seconds after the player leaves before the drone starts returning.")]
    public float returnDelay = 5f;

    [Tooltip("Seconds to fly from the start position to the destination.")]
    public float travelDuration = 8f;
    [Tooltip("Seconds to fly back from the destination to the start position.")]
    public float returnDuration = 8f;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player along with the drone (recommended).")]
    public bool carryPlayer = true;

    [Tooltip("Horizontal slack (world units) for stepping onto the deck.")]
    public float mountMargin = 0.3f;

    [Tooltip("Horizontal slack before the player is considered to have left the deck. " +
             "Larger = harder to fall off.")]
    public float releaseMargin = 0.9f;

    [Tooltip("How far below the deck top the player may sink before being re-seated on it.")]
    public float reseatDepth = 1.2f;

    [Tooltip("Max tip toward the direction of travel, in degrees. A quadcopter leans the way it flies.")]
    public float maxForwardTip = 14f;
    [Tooltip("Max bank (roll) into a turn, in degrees. Only shows on a curved route - a straight A-to-B flight has no turn to bank into.")]
    public float maxBank = 18f;
    [Tooltip("How strongly turn rate translates into bank.")]
    public float bankPerTurnRate = 2.2f;
    [Tooltip("How quickly the tip/bank eases in and out. Higher = snappier.")]
    public float tiltSmooth = 3f;

    // ---- Private State ----
    private Vector3 _startPos;
    private Vector3 _destPos;

    /// <summary>
    /// Progress along the leg, kept in 0..1 by MoveTowards; only the target (0 or 1) flips, so a
    /// reversal mid-flight turns back from the current point instead of jumping.
    /// </summary>
    private float _p;            // 0 = start ... 1 = destination
    private bool _goingOut;
    private bool _riding;

    private float _onTimer;
    private float _offTimer;

    private PlayerController _player;
    private Collider _playerCol;
    private PhysicsMover _mover;

    private Vector3 _prevPos;

    private float _tip;          // smoothed forward lean
    private float _bank;         // smoothed roll into a turn

    private float _heading;
    private bool _headingInit;

    private Quaternion _restTilt = Quaternion.identity;

    // ---- Public read-outs ----
    public bool IsEngaged      => _riding || _p > 0.001f;
    public bool IsPlayerAboard => _riding;

    private void Awake()
    {
        _mover = GetComponent<PhysicsMover>();
        _mover.MoverController = this;

        _startPos = transform.position;
        // Captured once; moving the destination transform later does not change the route.
        _destPos = destination != null ? destination.position : _startPos;

        if (deck == null)
        {
            var deckNode = transform.Find("DroneDeck");
            if (deckNode != null) deck = deckNode.GetComponent<Collider>();
        }

        // The tilt node is a separate child, so leaning it never rotates the mover.
        if (tiltNode == null)
        {
            var node = transform.Find("DroneTilt");
            if (node != null) tiltNode = node;
        }
        if (tiltNode != null) _restTilt = tiltNode.localRotation;
    }

    // ---- IMoverController: fixed simulation step ----
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        goalPosition = _mover.TransientPosition;
        goalRotation = _mover.TransientRotation;
        var dt = deltaTime;
        if (dt <= 0f) return;

        // ---------- find the player ----------
        if (_player == null)
        {
            // Looks the player up by tag each step until found; only the first tagged object is
            // used.
            var go = GameObject.FindGameObjectWithTag(playerTag);
            if (go != null) { _player = go.GetComponent<PlayerController>(); _playerCol = go.GetComponent<Collider>(); }
        }

        // ---------- decide whether the player is on the drone ----------
        // Compares the player's collider bounds with the deck's footprint and top;
        // the margins widen once the player is aboard.
        bool onDrone = false;
        if (_player != null && _playerCol != null && deck != null)
        {
            var d = deck.bounds;
            float deckTop = d.max.y;

            Bounds pb = _playerCol.bounds;
            float playerBase = pb.min.y;

            // Mount uses the tight margin and release the loose one, so the player does not
            // flicker on and off at the deck edge.
            float margin = _riding ? releaseMargin : mountMargin;
            bool overDeck =
                pb.center.x >= d.min.x - margin && pb.center.x <= d.max.x + margin &&
                pb.center.z >= d.min.z - margin && pb.center.z <= d.max.z + margin;

            // Vertical window around the deck top; it widens while riding (2.5 above, 6 below) so
            // a jump or a lagging step does not count as leaving.
            float above = _riding ? 2.5f : 0.6f;
            float below = _riding ? 6.0f : 1.5f;
            bool feetAtDeck =
                playerBase >= deckTop - above && playerBase <= deckTop + below;

            onDrone = overDeck && feetAtDeck;
        }
        _riding = onDrone;

        if (_riding)
        {
            _onTimer += dt;
            _offTimer = 0f;
            if (_onTimer >= activationDelay) _goingOut = true;
        }
        else
        {
            _offTimer += dt;
            _onTimer = 0f;
            if (_offTimer >= returnDelay) _goingOut = false;
        }

        // ---------- how fast this leg is allowed to go ----------
        float duration = _goingOut ? travelDuration : returnDuration;
        // Step size is dt over the leg duration, floored at 0.01 s so a zero duration cannot
        // divide by zero; with 8 s and dt 0.02 each step adds 0.0025.
        _p = Mathf.MoveTowards(_p, _goingOut ? 1f : 0f, dt / Mathf.Max(0.01f, duration));

        // Smootherstep 6p^5 - 15p^4 + 10p^3: zero speed and acceleration at both ends, so the lean
        // eases in and out; p = 0.5 gives t = 0.5.
        float t = _p * _p * _p * (_p * (_p * 6f - 15f) + 10f); // smootherstep
        var current = _mover.TransientPosition;
        var nextPos = Vector3.LerpUnclamped(_startPos, _destPos, t);

        // ---------- how fast it is ACTUALLY moving ----------
        // Worked out from the commanded step of this fixed update.
        var v = (nextPos - current) / dt;
        var hv = new Vector3(v.x, 0f, v.z);
        float realSpeed = hv.magnitude;

        // The leg's average speed serves as the "max", so the lean reads the same
        // on a long route as on a short hop.
        float maxSpeed = Vector3.Distance(_startPos, _destPos) / Mathf.Max(0.01f, duration);
        // A zero-length route (no destination) gives maxSpeed 0, and the tip stays at zero.
        float speedFrac = maxSpeed > 0.01f ? Mathf.Clamp01(realSpeed / maxSpeed) : 0f;

        // ---------- which way it is heading ----------
        // From the velocity, so it follows the leg timing and the smootherstep ease.
        Vector3 dir = realSpeed > 0.05f ? hv / realSpeed : Vector3.zero;

        // ---------- bank: rate of change of heading (a turn) ----------
        float turnRate = 0f;
        if (dir != Vector3.zero)
        {
            float ang = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // The first valid heading seeds the stored one, so the first step reports no turn
            // instead of a jump from zero.
            if (!_headingInit) { _heading = ang; _headingInit = true; }
            // DeltaAngle wraps to -180..180, so crossing from 179 to -179 degrees reads as a
            // 2-degree turn, not 358.
            turnRate = Mathf.DeltaAngle(_heading, ang) / dt;   // degrees per second
            _heading = ang;
        }

        // ---------- this step's targets, then the damping ----------
        float tipRaw  = maxForwardTip * speedFrac;
        float bankRaw = Mathf.Clamp(-turnRate * bankPerTurnRate, -maxBank, maxBank);
        if (invertBank) bankRaw = -bankRaw;

        // Frame-rate independent easing: with tiltSmooth 3 and dt 0.02, k is about 0.058 of the
        // remaining gap per step.
        float k = 1f - Mathf.Exp(-tiltSmooth * dt);
        _tip  = Mathf.Lerp(_tip,  tipRaw,  k);
        _bank = Mathf.Lerp(_bank, bankRaw, k);

        goalPosition = nextPos;

        // ---------- lean the tilt node: pitch forward, roll into turn ----------
        // Pitch about the horizontal axis perpendicular to travel, roll about the
        // travel axis, both on top of the node's rest rotation.
        if (tiltNode != null)
        {
            Quaternion desired = Quaternion.identity;
            if (dir != Vector3.zero)
            {
                // Horizontal axis perpendicular to travel; tipping about it pitches the nose
                // toward dir.
                Vector3 worldRight = Vector3.Cross(Vector3.up, dir);
                desired = Quaternion.AngleAxis(_bank, dir) * Quaternion.AngleAxis(_tip, worldRight);
            }
            // The lean is applied on top of the node's authored rest rotation, which Awake
            // captured.
            tiltNode.localRotation = desired * _restTilt;
        }
    }

    private void OnDrawGizmosSelected()
    {
        var start = Application.isPlaying ? _startPos : transform.position;
        var end = destination != null ? destination.position : start;

        // The route.
        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(start, end);
        Gizmos.DrawWireSphere(start, 1.5f);

        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(end, 1.5f);
    }
}
