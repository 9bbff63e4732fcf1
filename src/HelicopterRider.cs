using UnityEngine;
using System.Collections.Generic;
using TELVOVIO.Audio;

/// <summary>
/// A cosmetic, KinematicCharacterController-backed helicopter that the player
/// steps onto and rides along a path of editable waypoints.
///
/// WORKFLOW
/// 1. Add an empty "PathPoints" parent (or point Path Root at one you already have)
///    and create child empties for every waypoint it should visit in order.
///    The helicopter always begins at its own position (index 0) and flies to your points.
/// 2. Drag waypoint children around in the Scene view. The gizmo path updates live.
/// 3. Stand on the deck. After "Activation Delay" of standing on it, the rotors
///    spin up, the helicopter lifts off, and it flies the smoothed path.
/// 4. When the player steps off, it flies back to its starting point.
///
/// Tips (the "tipping") are real pitch + roll: it pitches forward as it cruises,
/// banks into turns, and levels out while hovering over the start.
///
/// The model is cosmetic. The deck is the part the player stands on; the
/// PhysicsMover on this same object moves the whole assembly.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(KinematicCharacterController.PhysicsMover))]
public class HelicopterRider : MonoBehaviour, IRideablePlatform, KinematicCharacterController.IMoverController
{
    [Header("Path - move these waypoints in the Scene view to shape the flight")]
    [Tooltip("Parent whose children are the waypoints, in order. The helicopter's start position is always the first point.")]
    public Transform pathRoot;
    [Tooltip("Curve smoothly through the waypoints (Catmull-Rom) instead of flying straight lines.")]
    public bool smoothPath = true;

    [Header("Timing")]
    [Tooltip("Seconds the player must stand on it before it starts up. This is the requested delay.")]
    public float activationDelay = 2f;
    [Tooltip("Seconds for the rotors to reach full speed.")]
    public float spinUpTime = 1.6f;
    [Tooltip("Seconds for the rotors to wind down after landing.")]
    public float spinDownTime = 2.2f;
    [Tooltip("Seconds spent lifting into the hover before travelling.")]
    public float takeoffTime = 1.6f;
    [Tooltip("How high it rises into the hover before setting off.")]
    public float hoverRise = 1.5f;
    [Tooltip("Seconds to fly the whole path.")]
    public float travelDuration = 14f;
    [Tooltip("Seconds after the player leaves before it flies home.")]
    public float returnDelay = 4f;
    [Tooltip("Seconds to fly home.")]
    public float returnDuration = 12f;

    [Header("Flight feel (the tipping)")]
    [Tooltip("Max nose-down tip while cruising, in degrees. A real helicopter pitches forward to move forward.")]
    public float maxForwardTip = 14f;
    [Tooltip("Max bank (roll) into a turn, in degrees.")]
    public float maxBank = 18f;
    [Tooltip("How strongly turn rate translates into bank.")]
    public float bankPerTurnRate = 2.2f;
    [Tooltip("How quickly the tip/bank eases in and out. Higher = snappier.")]
    public float tiltSmooth = 3f;
    [Tooltip("How quickly the nose swings to face the direction of travel. Higher = snappier.")]
    public float yawSmooth = 3f;
    [Tooltip("Flip this if it banks the wrong way through turns.")]
    public bool invertBank = false;

    [Header("Hover bob")]
    public float bobAmplitude = 0.18f;
    public float bobSpeed = 1.7f;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Carry the player along with the helicopter (recommended).")]
    public bool carryPlayer = true;
    [Tooltip("Horizontal slack for stepping onto the deck.")]
    public float mountMargin = 0.35f;
    [Tooltip("Horizontal slack before the player counts as having left. Larger = harder to fall off.")]
    public float releaseMargin = 0.9f;
    [Tooltip("How far below the deck top the player may sink before being re-seated.")]
    public float reseatDepth = 1.2f;

    [Header("References (auto-found)")]
    [Tooltip("Child that receives the pitch/roll. Auto-found: 'HeliTilt'.")]
    public Transform tiltNode;
    [Tooltip("Animator driving the rotor spin. Auto-found in children.")]
    public Animator rotorAnimator;
    [Tooltip("The level collider the player stands on. Auto-found: 'HeliDeck'.")]
    public Collider deck;

    // ====== path data ======
    readonly List<Vector3> _pts = new List<Vector3>();
    Vector3 _homePos;
    float _homeYaw;

    // precomputed samples along the path, for even speed
    Vector3[] _samples;
    float[] _cumLen;
    float _totalLen;

    // ====== runtime state ======
    // p == TourT: 0 = at the start, 1 = at the end of the path.
    float _p;
    // How lifted off the ground it is (0..1); gates forward motion during takeoff.
    float _lift;
    float _rotor;       // 0..1 rotor speed
    bool _goingOut;
    bool _riding;
    float _onTimer;
    float _offTimer;
    float _bobPhase;

    // orientation
    float _yaw;
    float _tip;
    float _bank;

    Vector3 _prevPathPos;

    PlayerController _player;
    Collider _playerCol;
    KinematicCharacterController.PhysicsMover _mover;

    // ====== engagement ======
    // True while the helicopter is worth tracking: it has the player aboard, or
    // it is lifted or somewhere along its path.
    public bool IsEngaged
    {
        // Uses the player-aboard flag rather than the going-out flag, so it also stays true during
        // the return-delay wait.
        get { return _riding || _p > 0.001f || _lift > 0.001f; }
    }

    // True while the player is standing on the deck.
    public bool IsPlayerAboard
    {
        get { return _riding; }
    }

    // ====================================================================
    void Awake()
    {
        _mover = GetComponent<KinematicCharacterController.PhysicsMover>();
        // Registering here means the mover calls UpdateMovement every physics step; without it the
        // PhysicsMover never moves the assembly.
        _mover.MoverController = this;

        // Home pose is captured once in Awake, so BuildPath and EvaluatePath keep returning here
        // even after the transform has flown away.
        _homePos = transform.position;
        _homeYaw = transform.eulerAngles.y;
        _yaw = _homeYaw;

        if (tiltNode == null)
        {
            Transform t = transform.Find("HeliTilt");
            if (t != null) tiltNode = t;
        }
        if (deck == null)
        {
            Transform d = transform.Find("HeliDeck");
            if (d != null) deck = d.GetComponent<Collider>();
        }
        if (rotorAnimator == null)
            rotorAnimator = GetComponentInChildren<Animator>(true);

        if (rotorAnimator != null)
        {
            rotorAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            rotorAnimator.speed = 0f;
        }

        BuildPath();
        _prevPathPos = EvaluatePath(0f);
    }

    // Gather waypoints and precompute an even-speed curve.
    // The helicopter's own start position is always path point 0.
    void BuildPath()
    {
        _pts.Clear();
        // Use the stored home position once playing; while editing, follow the transform.
        Vector3 start = Application.isPlaying ? _homePos : transform.position;
        _pts.Add(start);

        if (pathRoot != null)
        {
            for (int i = 0; i < pathRoot.childCount; i++)
                _pts.Add(pathRoot.GetChild(i).position);
        }

        // With no waypoints under Path Root there is only the start point, so sampling is skipped
        // and EvaluatePath falls back to the home position.
        if (_pts.Count < 2)
        {
            _samples = null;
            _cumLen = null;
            _totalLen = 0f;
            return;
        }

        // Steps scale with the number of segments so short paths stay accurate
        // and long winding ones don't cut corners.
        int steps = Mathf.Clamp(_pts.Count * 40, 60, 600);
        _samples = new Vector3[steps + 1];
        _cumLen = new float[steps + 1];
        for (int i = 0; i <= steps; i++)
        {
            float u = (float)i / steps;
            _samples[i] = RawEvaluate(u);
            // Cumulative chord length; _cumLen[0] stays 0 from array initialisation, which the
            // binary search relies on.
            if (i > 0) _cumLen[i] = _cumLen[i - 1] + Vector3.Distance(_samples[i], _samples[i - 1]);
        }
        _totalLen = _cumLen[steps];
    }

    // Raw point along the chosen path at parameter 0..1 (pre arc-length remap).
    Vector3 RawEvaluate(float t)
    {
        int count = _pts.Count;
        if (count == 0) return transform.position;
        if (count == 1) return _pts[0];

        t = Mathf.Clamp01(t);
        // Parameter is split evenly per segment, so speed varies with segment length;
        // EvaluatePath's arc-length table undoes that.
        float f = t * (count - 1);
        // Clamping to count - 2 keeps t = 1 inside the last segment with u = 1 instead of indexing
        // past the end.
        int i = Mathf.Min(Mathf.FloorToInt(f), count - 2);
        float u = f - i;

        if (!smoothPath)
            return Vector3.Lerp(_pts[i], _pts[i + 1], u);

        // Catmull-Rom spline through the waypoints, clamped at the ends.
        Vector3 p0 = _pts[Mathf.Max(i - 1, 0)];
        Vector3 p1 = _pts[i];
        Vector3 p2 = _pts[i + 1];
        Vector3 p3 = _pts[Mathf.Min(i + 2, count - 1)];
        return CatmullRom(p0, p1, p2, p3, u);
    }

    static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        float u2 = u * u;
        float u3 = u2 * u;
        Vector3 a = 2f * p1;
        Vector3 b = (-p0 + p2) * u;
        Vector3 c = (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2;
        Vector3 d = (-p0 + 3f * p1 - 3f * p2 + p3) * u3;
        return 0.5f * (a + b + c + d);
    }

    // Evenly-spaced point along the path. input 0..1 -> distance along the curve.
    public Vector3 EvaluatePath(float t)
    {
        if (_samples == null || _samples.Length == 0)
            return Application.isPlaying
                ? _homePos
                : transform.position;
        // A path whose points all coincide has no length; dividing by it would give NaN.
        if (_totalLen <= 0.0001f) return _samples[0];

        float dist = Mathf.Clamp01(t) * _totalLen;

        // binary search for the segment containing this distance
        int lo = 0, hi = _cumLen.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_cumLen[mid] < dist) lo = mid + 1;
            else hi = mid;
        }
        // Only dist 0 lands on index 0, since _cumLen[0] is 0.
        if (lo == 0) return _samples[0];

        float segLen = _cumLen[lo] - _cumLen[lo - 1];
        float local = segLen > 0.0001f ? (dist - _cumLen[lo - 1]) / segLen : 0f;
        return Vector3.Lerp(_samples[lo - 1], _samples[lo], local);
    }

    // ====================================================================
    // KCC mover callback - this drives the helicopter
    // ====================================================================
    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        goalPosition = _mover.TransientPosition;
        goalRotation = _mover.TransientRotation;
        float dt = deltaTime;
        // A zero step would divide by zero in the velocity and yaw-rate calculations below.
        if (dt <= 0f) return;

        // find the player late (they may spawn after us)
        if (_player == null)
        {
            GameObject pg = GameObject.FindGameObjectWithTag(playerTag);
            if (pg != null)
            {
                _player = pg.GetComponent<PlayerController>();
                _playerCol = pg.GetComponent<Collider>();
            }
        }

        // ---------------- player detection & timers ----------------
        bool onDeck = IsPlayerOnDeck();
        _riding = onDeck;

        if (onDeck)
        {
            _onTimer += dt;
            _offTimer = 0f;
            // Once set, going out stays latched even if the player steps off briefly, until
            // returnDelay passes off the deck.
            if (_onTimer >= activationDelay) _goingOut = true;
        }
        else
        {
            _offTimer += dt;
            _onTimer = 0f;
            if (_offTimer >= returnDelay) _goingOut = false;
        }

        // Stays engaged while still lifted or away from home, so the rotors keep spinning all the
        // way back.
        bool engaged = _goingOut || _p > 0.001f || _lift > 0.001f;

        // ---------------- rotors ----------------
        float rotorRate = engaged
            ? dt / Mathf.Max(0.01f, spinUpTime)
            : dt / Mathf.Max(0.01f, spinDownTime);
        _rotor = Mathf.MoveTowards(_rotor, engaged ? 1f : 0f, rotorRate);
        if (rotorAnimator != null)
            rotorAnimator.speed = _rotor;

        // ---------------- lift off ----------------
        // Lift is what raises it off the ground; it lags behind the rotors
        // speeding up, so there's a visible "spin up, then lift off" beat.
        float liftTarget = _goingOut
            ? 1f
            : (_p > 0.001f ? 1f : 0f);
        // Don't start climbing until the rotors have mostly spun up (going out).
        float rotorReadyForLift = _goingOut ? Mathf.Clamp01(_rotor / 0.6f) : 1f;
        _lift = Mathf.MoveTowards(_lift, liftTarget * rotorReadyForLift, dt / Mathf.Max(0.01f, takeoffTime));
        // Forward travel only begins once it has actually lifted clear of the deck.
        bool airborne = _lift > 0.98f;

        // ---------------- travel ----------------
        // _p is TourT: 0 at the helicopter's start, 1 at the end of its path.
        float travelTime = _goingOut ? travelDuration : returnDuration;
        // On the way home _p may decrease even before airborne, so landing and travel never
        // deadlock.
        if (airborne || !_goingOut)
        {
            _p = Mathf.MoveTowards(_p, _goingOut ? 1f : 0f, dt / Mathf.Max(0.01f, travelTime));
        }

        // Smootherstep -> gentle acceleration and gentle arrival.
        float eased = _p * _p * _p * (_p * (_p * 6f - 15f) + 10f);
        Vector3 pathPoint = EvaluatePath(eased);

        // ---------------- hover bob ----------------
        _bobPhase += dt * bobSpeed * Mathf.Max(0.15f, _rotor);
        float bob = Mathf.Sin(_bobPhase) * bobAmplitude * _lift;
        Vector3 targetPos = pathPoint + Vector3.up * (_lift * hoverRise + bob);

        // ---------------- orientation ----------------
        Vector3 vel = (pathPoint - _prevPathPos) / dt;
        _prevPathPos = pathPoint;

        // Velocity with the vertical (hover/lift) part removed, so the nose
        // tracks the actual travel direction instead of pitching up and down.
        Vector3 planar = new Vector3(vel.x, 0f, vel.z);
        float speed = planar.magnitude;

        // Target yaw follows the direction of travel; if standing still, hold.
        float desiredYaw = _yaw;
        // Below this speed the direction is noise, so the last yaw is held instead of snapping.
        if (speed > 0.05f)
            desiredYaw = Quaternion.LookRotation(planar.normalized, Vector3.up).eulerAngles.y;

        float prevYaw = _yaw;
        float yawRate = 0f;
        // Exponential smoothing factor makes the response independent of frame rate.
        _yaw = Mathf.LerpAngle(_yaw, desiredYaw, 1f - Mathf.Exp(-yawSmooth * dt));
        yawRate = Mathf.DeltaAngle(prevYaw, _yaw) / dt; // signed deg/sec, used for banking

        // Tip (pitch, nose-down positive) while cruising; fades to level at each end.
        float cruiseSpeed = _totalLen / Mathf.Max(0.01f, travelTime);
        float cruise = cruiseSpeed > 0.01f ? Mathf.Clamp01(speed / cruiseSpeed) : 0f;
        float targetTip = maxForwardTip * cruise * _lift;

        // Bank (roll) opposes the turn rate - lean the direction you're going.
        float targetBank = Mathf.Clamp(-yawRate * bankPerTurnRate, -maxBank, maxBank) * _lift;
        if (invertBank) targetBank = -targetBank;

        float k = 1f - Mathf.Exp(-tiltSmooth * dt);
        _tip = Mathf.Lerp(_tip, targetTip, k);
        _bank = Mathf.Lerp(_bank, targetBank, k);

        goalPosition = targetPos;
        // The root only yaws; pitch and roll go on the tilt node so the deck under the player
        // stays level.
        goalRotation = Quaternion.Euler(0f, _yaw, 0f);

        if (tiltNode != null)
            tiltNode.localRotation = Quaternion.Euler(_tip, 0f, _bank);
    }

    // ====================================================================
    bool IsPlayerOnDeck()
    {
        if (_player == null || _playerCol == null || deck == null) return false;

        BoxCollider deckBox = deck as BoxCollider;
        float deckTop = deck.bounds.max.y;
        Vector3 plCenter = _playerCol.bounds.center;
        float plFeet = _playerCol.bounds.min.y;

        // Horizontal footprint: a touch more generous while mounted so the
        // player isn't dropped the instant they brush an edge.
        float slack = _riding ? releaseMargin : mountMargin;
        bool inside;
        if (deckBox != null)
        {
            // Testing in deck-local space follows the deck's yaw, unlike the world-aligned bounds
            // used for other collider types.
            Vector3 local = deck.transform.InverseTransformPoint(plCenter);
            Vector3 half = deckBox.size * 0.5f;
            inside = Mathf.Abs(local.x - deckBox.center.x) <= (half.x + slack)
                  && Mathf.Abs(local.z - deckBox.center.z) <= (half.z + slack);
        }
        else
        {
            Bounds db = deck.bounds;
            inside = plCenter.x >= db.min.x - slack && plCenter.x <= db.max.x + slack
                  && plCenter.z >= db.min.z - slack && plCenter.z <= db.max.z + slack;
        }

        // Height check. While mounted, the player's feet may dip well below the
        // deck top so they don't get ejected mid-flight. While unmounted, the
        // player must be genuinely standing on top of the deck - within a small
        // band around the deck top - so driving past does not count.
        float belowSlack = _riding ? 2.5f : 0.6f;              // how far below deck top is still attached
        float aboveSlack = _riding ? 6f : 1.5f;                // generous above so step-ons register
        bool heightOk = plFeet >= deckTop - belowSlack && plFeet <= deckTop + aboveSlack;

        return inside && heightOk;
    }

    void OnDrawGizmos()
    {
        // Rebuilt every gizmo draw in edit mode so dragging waypoints updates the preview; in play
        // mode the path built in Awake is kept.
        if (!Application.isPlaying) BuildPath();
        if (_pts.Count < 2) return;

        Gizmos.color = new Color(0.2f, 0.9f, 1f, 0.9f);
        int steps = 120;
        Vector3 prev = RawEvaluate(0f);
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = RawEvaluate(i / (float)steps);
            Gizmos.DrawLine(prev, p);
            prev = p;
        }

        // Waypoints as markers: green = start, yellow = stops, red = end.
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(_pts[0], 1.2f);
        Gizmos.color = Color.yellow;
        for (int i = 1; i < _pts.Count - 1; i++)
            Gizmos.DrawWireSphere(_pts[i], 1f);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(_pts[_pts.Count - 1], 1.3f);
    }
}
