using UnityEngine;
using System.Collections;

/// <summary>
/// Squashes and stretches a mushroom when the player enters its trigger, like a springy
/// mushroom being landed on — it squashes down, then snaps back and settles at rest.
/// </summary>
/// <remarks>
/// Attach this to the MushroomJumper root. It listens on its OWN collider, so that collider
/// must be a Trigger. It does NOT launch the player — it only animates.
///
/// The whole squash-and-stretch is driven by one <see cref="bounceCurve"/>
/// (0 = full squash, 1 = full stretch, 0.5 = rest), and the horizontal compensation is
/// derived from the vertical value for volume preservation (1 / sqrt(scale)).
/// </remarks>
[DisallowMultipleComponent]
public class MushroomJumperBounce : MonoBehaviour
{
    [Header("What to squash")]
    [Tooltip("Transform that gets scaled. Leave empty to use this object. Normally the MushroomJumper root.")]
    public Transform squashTarget;

    [Header("Squash shape")]
    [Tooltip("How far the mushroom flattens at the bottom of the squash (1 = none, 0.7 = 30% shorter).")]
    [Range(0.2f, 1f)]
    public float squashScale = 0.68f;

    [Tooltip("How far the mushroom stretches on the rebound (1 = none, 1.15 = 15% taller).")]
    [Range(1f, 1.6f)]
    public float stretchScale = 1.14f;

    [Tooltip("Total length of the bounce in seconds.")]
    [Min(0.05f)]
    public float duration = 0.42f;

    [Tooltip("Keep the base of the mushroom planted on the ground while it squashes.")]
    public bool anchorToBase = true;

    [Tooltip("Normalized vertical-scale over the bounce (0..1 time). 0 = full squash, 1 = " +
             "full stretch, 0.5 = rest. Width is derived automatically for volume preservation.")]
    public AnimationCurve bounceCurve = BuildDefaultCurve();

    [Header("Triggering")]
    [Tooltip("Require the Player Tag below. Off = anything with a PlayerController bounces it (matches JumpPad's default).")]
    public bool requirePlayerTag = false;

    public string playerTag = "Player";

    [Tooltip("Seconds before the same mushroom can bounce again.")]
    [Min(0f)]
    public float retriggerCooldown = 0.25f;

    /// <summary>Fires on a bounce with (this, playerCollider), for the showcase nav.</summary>
    public static System.Action<MushroomJumperBounce, Collider> OnBounced;

    private float _nextAllowedTime;
    private bool _animating;
    private Vector3 _restScale;
    private Vector3 _restWorldPos;
    private Vector3 _upAxis;
    private float _baseDrop;   // distance from the transform origin down to the mushroom's base, along up

    /// <summary>
    /// Build a sensible default bounce: start at rest, dip to full squash, rebound up
    /// past rest to full stretch, settle back. Flat rest at both ends, so it fits
    /// whatever authored scale the mushroom is placed at and doesn't snap at the seams.
    /// </summary>
    private static AnimationCurve BuildDefaultCurve()
    {
        // Both ends sit at 0.5, which is rest, so the first and last frames match the authored
        // scale.
        AnimationCurve c = new AnimationCurve(
            new Keyframe(0f, 0.5f),
            new Keyframe(0.18f, 0f),
            new Keyframe(0.48f, 1f),
            new Keyframe(0.72f, 0.4f),
            new Keyframe(1f, 0.5f)
        );
        for (int i = 0; i < c.length; i++)
            c.SmoothTangents(i, 0.4f);
        return c;
    }

    private void Reset()
    {
        if (squashTarget == null) squashTarget = transform;
        bounceCurve = BuildDefaultCurve();
    }

    private void Awake()
    {
        // This covers components added by script, where Reset never ran.
        if (squashTarget == null) squashTarget = transform;
        if (bounceCurve == null || bounceCurve.length == 0)
            bounceCurve = BuildDefaultCurve();
        CacheRestState();
    }

    /// <summary>
    /// Cache the mushroom's at-rest scale, world position and base frame. Done at rest only,
    /// never mid-animation.
    /// </summary>
    private void CacheRestState()
    {
        _restScale = squashTarget.localScale;
        _restWorldPos = squashTarget.position;
        _upAxis = squashTarget.up;

        // Only the first renderer found is measured. If it does not reach the mushroom's lowest
        // point, the anchor keeps a point above the real base planted.
        Renderer r = squashTarget.GetComponentInChildren<Renderer>();
        if (r != null)
            _baseDrop = Vector3.Dot(_restWorldPos - r.bounds.min, _upAxis);
        else
            _baseDrop = 0f;

        // A renderer lying wholly above the origin gives a negative drop. Clamping to zero turns
        // anchoring off instead of lifting the mushroom.
        if (_baseDrop < 0f) _baseDrop = 0f;
    }

    private void OnTriggerEnter(Collider other)
    {
        TryBounce(other);
    }

    // OnTriggerStay also fires while the player stays on the mushroom; the running animation
    // and the cooldown rate-limit that.
    private void OnTriggerStay(Collider other)
    {
        TryBounce(other);
    }

    // Disabling the object stops the coroutine, so put the mushroom back at rest and clear the flag.
    private void OnDisable()
    {
        if (!_animating) return;
        squashTarget.localScale = _restScale;
        if (anchorToBase) squashTarget.position = _restWorldPos;
        _animating = false;
    }

    private void TryBounce(Collider other)
    {
        // Blocking while animating keeps a second coroutine from caching a squashed pose as rest.
        if (_animating) return;
        if (Time.time < _nextAllowedTime) return;

        if (requirePlayerTag && !other.CompareTag(playerTag)) return;
        // This check applies even when the tag check is off. Anything PlayerImpulse does not
        // accept never bounces.
        if (!PlayerImpulse.IsPlayer(other)) return;

        // The cooldown starts when the bounce starts, not when it ends. A cooldown shorter than
        // the duration is therefore covered by the _animating check.
        _nextAllowedTime = Time.time + retriggerCooldown;
        OnBounced?.Invoke(this, other);
        StartCoroutine(BounceRoutine());
    }

    private IEnumerator BounceRoutine()
    {
        _animating = true;
        // This is re-cached on every bounce so a mushroom moved or rescaled between bounces
        // anchors to its current rest pose. It only runs when _animating is false, so no squashed
        // scale is ever captured as rest.
        CacheRestState();

        float t = 0f;
        while (t < duration)
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / duration);

            float k = bounceCurve.Evaluate(p);
            // Vertical scale straight off the curve; horizontal for volume preservation.
            float yScale = k >= 0.5f
                ? Mathf.Lerp(1f, stretchScale, (k - 0.5f) * 2f)
                : Mathf.Lerp(squashScale, 1f, k * 2f);

            ApplyScale(yScale);
            yield return null;
        }

        // Snap exactly back to rest, because the last frame's p may land on a curve value slightly
        // off 0.5.
        squashTarget.localScale = _restScale;
        if (anchorToBase) squashTarget.position = _restWorldPos;
        _animating = false;
    }

    /// <summary>
    /// Squash/stretch from a single vertical value, with horizontal compensation for volume
    /// preservation and a true world translation that keeps the base planted.
    /// </summary>
    private void ApplyScale(float yScale)
    {
        // Width is 1/sqrt(yScale), so x·y·z volume stays at rest. yScale 0.68 gives width about
        // 1.21. The 0.0001 floor keeps a curve that goes to zero from dividing by zero.
        float horizontal = 1f / Mathf.Sqrt(Mathf.Max(0.0001f, yScale));
        squashTarget.localScale = new Vector3(
            _restScale.x * horizontal,
            _restScale.y * yScale,
            _restScale.z * horizontal
        );

        // The base sits _baseDrop below the origin. Scaling by yScale moves it to
        // _baseDrop·yScale, so the origin is lowered by the difference. With a drop of 2 m and
        // yScale 0.68, that is 0.64 m down.
        if (anchorToBase && _baseDrop > 0f)
            squashTarget.position = _restWorldPos - _upAxis * (_baseDrop * (1f - yScale));
    }
}
