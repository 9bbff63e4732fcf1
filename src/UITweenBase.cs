using PrimeTween;
using UnityEngine;

/// <summary>
/// Shared states + playback for kit UI tweens. Subclasses each animate exactly one
/// channel - they are meant to be STACKED on one object (a card can fade in AND slide AND
/// settle at once), so this base deliberately knows nothing about rects, groups or scale.
///
/// <para>
/// Every tween here captures its baseline once and restores it before each play, so re-entry
/// always replays the full motion from a known start.
/// </para>
/// </summary>
public abstract class UITweenBase : MonoBehaviour
{
    [Tooltip("Seconds the tween takes.")]
    [SerializeField]
    protected float duration = 0.3f;

    [Tooltip("Seconds to wait before moving. The start value is applied immediately, so a delayed entrance stays offset instead of flashing in place first.")]
    [SerializeField]
    protected float startDelay;

    [Header("Playback")]
    [Tooltip("Play automatically whenever this object is enabled. Untick when a UITweenStagger or your own code owns the timing.")]
    [SerializeField]
    protected bool playOnEnable = true;

    [Tooltip("Keep animating while the game is paused (Time.timeScale = 0). Leave on for menus and overlays; untick for HUD pieces that should freeze with play.")]
    [SerializeField]
    protected bool useUnscaledTime = true;

    private Tween _tween;
    private bool _baselineCaptured;
    private float _extraStartDelay;

    /// <summary>True while the tween is still animating.</summary>
    public bool IsPlaying => _tween.isAlive;

    /// <summary>Reads the authored (end) value the tween animates toward. Runs once, on Awake or the first Play.</summary>
    protected abstract void CaptureBaseline();

    /// <summary>Puts the property back to the captured baseline after an interrupted play.</summary>
    protected abstract void RestoreBaseline();

    /// <summary>Builds the tween from the current property value to the channel's end state.</summary>
    protected abstract Tween StartTween();

    /// <summary><see cref="startDelay"/> plus any extra delay passed to <see cref="Play(float)"/> - how UITweenStagger cascades without reaching into the tween.</summary>
    protected float TotalStartDelay => startDelay + _extraStartDelay;

    /// <summary>
    /// Captured in Awake, before OnEnable can apply a start value, so the baseline is the authored
    /// state and not an offset one.
    /// </summary>
    protected virtual void Awake() => EnsureBaseline();

    protected virtual void OnEnable()
    {
        if (playOnEnable) Play();
    }

    /// <summary>
    /// Disabling rewinds any half-played motion, so re-enabling always replays from the start.
    /// </summary>
    protected virtual void OnDisable() => Stop();

    /// <summary>Rewinds to the start value and plays. Safe to call repeatedly.</summary>
    public void Play() => Play(0f);

    /// <summary>
    /// Same as <see cref="Play()"/> with a one-shot extra start delay added on top of
    /// <see cref="startDelay"/>, without touching the inspector field.
    /// </summary>
    public void Play(float extraStartDelay)
    {
        EnsureBaseline();
        // Negative extras are clamped; the extra delay is stored per play and cleared by Stop.
        _extraStartDelay = Mathf.Max(0f, extraStartDelay);
        // The previous tween is stopped without restoring, since ApplyStartValue overwrites the
        // property next.
        _tween.Stop();
        _tween = default;
        // Start value before StartTween: tweens that read the live value begin from this snapped
        // state.
        ApplyStartValue();
        _tween = StartTween();
    }

    /// <summary>Stops the tween and restores the baseline, so a half-played motion never freezes mid-air.</summary>
    public void Stop()
    {
        var wasPlaying = _tween.isAlive;
        _tween.Stop();
        _tween = default;
        _extraStartDelay = 0f;
        // Restores only if something was running, so Stop on an idle tween leaves hand-set values
        // alone, such as SetFill.
        if (wasPlaying && _baselineCaptured) RestoreBaseline();
    }

    /// <summary>Snaps the property to the channel's start value before <see cref="StartTween"/> reads it.</summary>
    protected virtual void ApplyStartValue()
    {
    }

    private void EnsureBaseline()
    {
        if (_baselineCaptured) return;
        CaptureBaseline();
        _baselineCaptured = true;
    }
}
