/*
 * Scales this object's own transform through the UITweenBase play cycle. Entrance grows from
 * fromScale to the localScale captured on Awake, and ToTarget eases from the current scale to
 * targetScale. There are no null checks because the transform is always present.
 */
using PrimeTween;
using UnityEngine;

/// <summary>Eases transform.localScale. The pop-in for a sticker or a panel that should land with weight.</summary>
public class UIScaleTween : UITweenBase
{
    [Header("Motion")]
    [SerializeField]
    private UITweenMode mode;

    [Tooltip("Entrance only: the scale it grows FROM. Zero is the usual pop-in.")]
    [SerializeField]
    private Vector3 fromScale = Vector3.zero;

    [Tooltip("ToTarget only: the localScale to reach.")]
    [SerializeField]
    private Vector3 targetScale = Vector3.one;

    [Tooltip("OutBack overshoots slightly and settles. InBack suits a shrink-away.")]
    [SerializeField]
    private Ease ease = Ease.OutBack;

    private Vector3 _baseScale;

    protected override void CaptureBaseline() => _baseScale = transform.localScale;

    protected override void RestoreBaseline() => transform.localScale = _baseScale;

    protected override void ApplyStartValue()
    {
        // ToTarget leaves the current scale as the tween's start, so a second ToTarget play begins
        // from where the last one ended.
        if (mode != UITweenMode.Entrance) return;
        transform.localScale = fromScale;
    }

    protected override Tween StartTween()
    {
        return mode == UITweenMode.Entrance
            ? Tween.Scale(transform, fromScale, _baseScale, duration, ease,
                startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime)
            : Tween.Scale(transform, targetScale, duration, ease,
                startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime);
    }
}
