/*
 * Sweeps an Image's fillAmount through the UITweenBase play cycle. Entrance mode grows from
 * fromFill up to the captured fill, and ToTarget mode sweeps from the current fill to targetFill.
 * FillTo and SetFill let code drive it at runtime by rewriting the baseline, so a later Stop
 * restores the last value set rather than the authored one.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Eases an Image's fillAmount.
/// </summary>
public class UIFillTween : UITweenBase
{
    [Header("Target")]
    [Tooltip("Optional: defaults to an Image on this object. Its Image Type must be Filled.")]
    [SerializeField]
    private Image image;

    [Header("Motion")]
    [SerializeField]
    private UITweenMode mode;

    [Tooltip("ToTarget only: the fill to reach, 0 to 1.")]
    [SerializeField]
    private float targetFill = 1f;

    [Tooltip("Entrance only: the fill it grows FROM, on the way to the authored value.")]
    [SerializeField]
    private float fromFill;

    [SerializeField]
    private Ease ease = Ease.InOutSine;

    private float _baseFill = 1f;

    private void Reset() => image = GetComponent<Image>();

    protected override void Awake()
    {
        if (image == null) image = GetComponent<Image>();
        base.Awake();
    }

    protected override void CaptureBaseline()
    {
        if (image != null) _baseFill = image.fillAmount;
    }

    protected override void RestoreBaseline()
    {
        if (image != null) image.fillAmount = _baseFill;
    }

    protected override void ApplyStartValue()
    {
        if (image == null || mode != UITweenMode.Entrance) return;
        image.fillAmount = Mathf.Clamp01(fromFill);
    }

    /// <summary>
    /// Rewinds and replays the fill to a new value.
    /// </summary>
    public void FillTo(float value)
    {
        value = Mathf.Clamp01(value);
        // Moving the baseline means a Stop mid-sweep snaps to the new value. For example,
        // FillTo(1.4) clamps to 1 and sweeps from the current fill to 1, and an interrupted sweep
        // lands at 1.
        _baseFill = value;
        targetFill = value;
        mode = UITweenMode.ToTarget;
        Play();
    }

    /// <summary>
    /// Sets the fill without playing: stops any sweep and holds the value.
    /// </summary>
    public void SetFill(float value)
    {
        // Stop comes first so the running tween no longer writes fillAmount; if it restores the
        // old baseline, the lines below overwrite it.
        Stop();
        value = Mathf.Clamp01(value);
        _baseFill = value;
        if (image != null) image.fillAmount = value;
    }

    protected override Tween StartTween()
    {
        // Without an Image a default tween is returned, which leaves IsPlaying false.
        if (image == null) return default;
        return mode == UITweenMode.Entrance
            ? Tween.UIFillAmount(image, Mathf.Clamp01(fromFill), Mathf.Clamp01(_baseFill), duration, ease,
                startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime)
            : Tween.UIFillAmount(image, Mathf.Clamp01(targetFill), duration, ease,
                startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime);
    }
}
