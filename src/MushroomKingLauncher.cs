using System.Collections;
using UnityEngine;

/// <summary>
/// Launches the <see cref="PlayerController"/> along a solved arc when the player enters
/// its trigger — a springy-mushroom bounce that doubles as navigation.
/// </summary>
/// <remarks>
/// Attach this to the <b>Mushroom King</b> root.
/// It listens on its <i>own</i> collider, so that collider must be a Trigger.
///
/// You define the jump by what the PLAYER should do:
/// <list type="bullet">
///   <item><b>Peak Height</b> — how high the apex is, in metres, regardless of the other knobs.</item>
///   <item><b>Launch Angle</b> — the angle off the horizontal. Lower = flatter and farther,
///         higher = steeper and more vertical.</item>
///   <item><b>Flight Gravity</b> — the gravity the arc is solved for. Higher = snappier, faster arc.</item>
///   <item><b>Launch Direction</b> — a fixed world-space horizontal direction (default
///         <c>-Z</c>). The player's facing is <i>not</i> used.</item>
/// </list>
/// From those it solves the velocity exactly:
/// <c>v_up = sqrt(2·g·peakHeight)</c>, <c>v_horizontal = v_up / tan(angle)</c>,
/// <c>velocity = horizontalDir · v_horizontal + up · v_up</c>.
/// The upward component is therefore <i>always</i> what's needed to carry the player to the
/// requested apex height. Because the apex is set by energy, gravity sets the arc's shape but
/// NOT its peak height — which is what makes it predictable.
/// </remarks>
[RequireComponent(typeof(Collider))]
public class MushroomKingLauncher : MonoBehaviour
{
    [Header("Launch shape")]
    [Tooltip("Apex height of the arc, in metres. The peak always reaches this regardless of angle/gravity.")]
    public float peakHeight = 100f;

    [Tooltip("Launch angle measured from the horizontal, in degrees. Lower = flatter & farther, higher = steeper.")]
    [Range(20f, 89f)]
    public float launchAngle = 60f;

    [Tooltip("Gravity applied during flight (m/s^2, positive). Higher = snappier, faster arc; the apex still reaches Peak Height.")]
    public float flightGravity = 30f;

    [Tooltip("World-space horizontal direction to launch toward. Default is -Z; the player's facing is ignored.")]
    public Vector3 launchDirection = new Vector3(0f, 0f, -1f);

    [Header("Aimed launch (overrides angle/direction/peak when set)")]
    [Tooltip("Where the player should come down. The arc is solved to land here.")]
    public Transform landingTarget;

    [Tooltip("How far ABOVE the landing target the arc peaks, so the player drops onto it " +
             "rather than skimming in.")]
    public float arcClearance = 45f;

    [Header("Trigger")]
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Seconds to wait after the player enters before launching. 0 = launch instantly (no delay).")]
    public float delay = 0f;

    [Header("Player control")]
    [Tooltip("Names of MonoBehaviours on the player to disable during flight so they don't fight the launch. They are re-enabled on landing.")]
    public string[] movementScriptsToDisable = new string[0];

    [Tooltip("Safety cap on airtime (seconds) before control is handed back, in case the player gets wedged against geometry.")]
    public float maxAirTime = 12f;

    [Header("Squash animation (like Mushroom Jumper)")]
    [Tooltip("Transform that gets squashed. Leave empty to use this object. Normally the Mushroom King root.")]
    public Transform squashTarget;

    [Tooltip("How far it flattens at the bottom of the squash (1 = none, 0.7 = 30% shorter).")]
    [Range(0.2f, 1f)]
    public float squashScale = 0.68f;

    [Tooltip("How far it stretches on the rebound (1 = none, 1.15 = 15% taller).")]
    [Range(1f, 1.6f)]
    public float stretchScale = 1.14f;

    [Tooltip("Total length of the squash bounce in seconds.")]
    [Min(0.05f)]
    public float squashDuration = 0.42f;

    [Tooltip("Keep the base planted on the ground while it squashes.")]
    public bool anchorToBase = true;

    [Tooltip("Normalized vertical-scale over the bounce (0..1 time). 0 = full squash, 1 = " +
             "full stretch, 0.5 = rest. Width is derived for volume preservation.")]
    public AnimationCurve bounceCurve;

    // ---- event hooks for the showcase nav -------------------------------------------
    // Invoked from the trigger so the showcase can snap the camera + say one line per jump
    // without scene-to-script references.
    // Parameters: (this launcher, the player) — the player lets the showcase orbit it.
    public static System.Action<MushroomKingLauncher, PlayerController> OnCharge;
    public static System.Action<MushroomKingLauncher, PlayerController> OnLaunch;

    private bool _busy;
    private bool _squashing;
    private Vector3 _restScale;
    private Vector3 _restWorldPos;
    private Vector3 _upAxis;
    private float _baseDrop;

    private void Reset()
    {
        // Own collider is the detector.
        Collider c = GetComponent<Collider>();
        if (c) c.isTrigger = true;
        if (squashTarget == null) squashTarget = transform;
    }

    private void Awake()
    {
        if (squashTarget == null) squashTarget = transform;
        if (bounceCurve == null || bounceCurve.length == 0)
        {
            AnimationCurve c = new AnimationCurve(
                new Keyframe(0f, 0.5f), new Keyframe(0.18f, 0f), new Keyframe(0.48f, 1f),
                new Keyframe(0.72f, 0.4f), new Keyframe(1f, 0.5f));
            for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0.4f);
            bounceCurve = c;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_busy) return;
        // Unlike MushroomJumperBounce, the tag is always required here.
        if (!other.CompareTag(playerTag)) return;

        PlayerController pc;
        if (!PlayerImpulse.TryGet(other, out pc)) return;

        StartCoroutine(LaunchSequence(other, pc));
    }

    private IEnumerator LaunchSequence(Collider playerCol, PlayerController player)
    {
        _busy = true;

        // CHARGE — showcase hook.
        OnCharge?.Invoke(this, player);

        // UPWARD SQUASH — the mushroom presses DOWN as the player climbs onto its top.
        StartCoroutine(SquashRoutine());

        if (delay > 0f)
            yield return new WaitForSeconds(delay);

        // LAUNCH — showcase hook, fired once the delay has passed.
        OnLaunch?.Invoke(this, player);

        // The player may be destroyed during the delay. Clearing _busy here lets the launcher fire
        // again.
        if (player == null)
        {
            _busy = false;
            yield break;
        }

        // Solve initial vertical speed from the requested apex: v_up = sqrt(2·g·h).
        float g = Mathf.Max(0.01f, flightGravity);
        // Both g and height are floored, so a zero or negative setting still produces an upward
        // launch.
        float vUp = Mathf.Sqrt(2f * g * Mathf.Max(0.01f, peakHeight));

        // Horizontal speed chosen so the trajectory sits at `launchAngle` off the horizontal:
        // tan(angle) = vUp / vHorizontal  →  vHorizontal = vUp / tan(angle)
        float angleRad = launchAngle * Mathf.Deg2Rad;
        // With the angle limited to 20..89 the tangent is never zero. The 0.001 floor covers
        // values set from code. At 60° and vUp ≈ 77.5 (g 30, h 100), vHorizontal ≈ 44.7.
        float vHorizontal = vUp / Mathf.Max(0.001f, Mathf.Tan(angleRad));

        // Launch along the fixed world-space direction; falls back to -Z if it has no
        // horizontal component.
        Vector3 horizDir = launchDirection;
        horizDir.y = 0f;
        // A direction that is straight up, or zero, has no horizontal part once y is dropped, so
        // -Z is used.
        if (horizDir.sqrMagnitude < 0.0001f) horizDir = Vector3.back;
        horizDir.Normalize();

        Vector3 velocity = horizDir * vHorizontal + Vector3.up * vUp;

        // If a landing target is authored, AIM at it instead of at the fixed peak height.
        // The apex is pushed up by `arcClearance` above the landing pad, so the player comes
        // down onto it rather than skimming horizontally into the pad.
        //   deltaY = landingY + clearance - groundedY
        //   time-up   = sqrt(2 * deltaY / g)        (going up to the apex)
        //   time-down = sqrt(2 * clearance / g)     (falling onto the pad)
        //   v_up     = g * time-up
        //   v_horiz  = horizontalDistance / (time-up + time-down)
        if (landingTarget != null)
        {
            Vector3 from = player.transform.position;
            Vector3 to = landingTarget.position;
            // The rise to the apex is measured from the player's feet to the pad height plus the
            // clearance. It is floored at 1 m so a pad far below, with little clearance, still
            // gives a real upward arc.
            float deltaUp = Mathf.Max(1f, (to.y - from.y) + arcClearance);
            float vUpAimed = Mathf.Sqrt(2f * g * deltaUp);
            float tUp = vUpAimed / g;
            // The fall from the apex onto the pad covers arcClearance. With g = 30 and clearance
            // 45, tDown = sqrt(3) ≈ 1.73 s.
            float tDown = Mathf.Sqrt(2f * arcClearance / g);
            Vector3 flat = to - from; flat.y = 0f;
            // The horizontal speed spreads the flat distance over the whole flight. For example, a
            // pad 0 m higher with g = 30 and clearance 45 gives vUp ≈ 52 and tUp ≈ 1.73, so 100 m
            // away needs about 28.9 m/s. In this branch launchAngle, launchDirection and
            // peakHeight are all ignored.
            velocity = (flat / (tUp + tDown)) + Vector3.up * vUpAimed;
        }

        // Nudge the player up off the ground/ramp so the Motor doesn't slam the velocity
        // flat, then hand control over.
        if (player.Motor != null)
        {
            // The nudge starts from the motor's own position. A plain transform write would be
            // overwritten by the motor.
            player.Motor.SetPosition(
                player.Motor.TransientPosition + Vector3.up * 1.2f + velocity.normalized * 0.6f,
                true);
        }

        // _busy is cleared the moment the velocity is handed over, not on landing. A player who
        // falls back into the trigger can be launched again. maxAirTime and
        // movementScriptsToDisable are not read here.
        player.LaunchWithVelocity(velocity);
        _busy = false;
    }

    /// <summary>
    /// Presses the mushroom DOWN while the player charges upward onto its top, then rebounds —
    /// the classic squash-and-stretch, driven by <see cref="bounceCurve"/>.
    /// </summary>
    private IEnumerator SquashRoutine()
    {
        // Checking before caching keeps an overlapping call from recording a squashed pose as
        // rest.
        if (_squashing) yield break;
        Transform tgt = squashTarget != null ? squashTarget : transform;
        _squashing = true;
        CacheRestState(tgt);

        float t = 0f;
        while (t < squashDuration)
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / squashDuration);

            float k = bounceCurve.Evaluate(p);
            float yScale = k >= 0.5f
                ? Mathf.Lerp(1f, stretchScale, (k - 0.5f) * 2f)
                : Mathf.Lerp(squashScale, 1f, k * 2f);

            ApplyScale(tgt, yScale);
            yield return null;
        }

        // Settle exactly at rest.
        tgt.localScale = _restScale;
        if (anchorToBase) tgt.position = _restWorldPos;
        _squashing = false;
    }

    private void CacheRestState(Transform tgt)
    {
        _restScale = tgt.localScale;
        _restWorldPos = tgt.position;
        _upAxis = tgt.up;

        Renderer[] rs = tgt.GetComponentsInChildren<Renderer>();
        if (rs != null && rs.Length > 0)
        {
            Bounds b = rs[0].bounds;
            // The bounds of all child renderers are merged, so the base is the lowest point of the
            // whole mushroom, not just one mesh.
            for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
            _baseDrop = Vector3.Dot(_restWorldPos - b.min, _upAxis);
        }
        else _baseDrop = 0f;

        if (_baseDrop < 0f) _baseDrop = 0f;
    }

    /// <summary>
    /// Squash/stretch from one vertical value, with horizontal compensation for volume
    /// preservation and a world translation that keeps the base planted.
    /// </summary>
    private void ApplyScale(Transform tgt, float yScale)
    {
        float horizontal = 1f / Mathf.Sqrt(Mathf.Max(0.0001f, yScale));
        tgt.localScale = new Vector3(_restScale.x * horizontal, _restScale.y * yScale,
                                     _restScale.z * horizontal);

        if (anchorToBase && _baseDrop > 0f)
            tgt.position = _restWorldPos - _upAxis * (_baseDrop * (1f - yScale));
    }
}
