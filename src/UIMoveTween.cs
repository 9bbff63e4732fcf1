/*
 * Slides a RectTransform's anchoredPosition through the UITweenBase play cycle. Entrance starts
 * from the captured position plus fromOffset and eases back to the captured position. ToTarget
 * eases from wherever the rect currently sits to targetPosition, which is an absolute
 * anchoredPosition rather than an offset.
 */
using PrimeTween;
using UnityEngine;

/// <summary>Eases anchoredPosition from an offset to the authored position (entrance) or the other way (exit).</summary>
[RequireComponent(typeof(RectTransform))]
public class UIMoveTween : UITweenBase
{
    [Header("Target")]
    [Tooltip("Optional: defaults to this object's own RectTransform.")]
    [SerializeField]
    private RectTransform target;

    [Header("Motion")]
    [SerializeField]
    private UITweenMode mode;

    [Tooltip("Entrance only: where it comes FROM, relative to its authored position. e.g. (0, -200) slides up into place, (-600, 0) slides in from the left.")]
    [SerializeField]
    private Vector2 fromOffset = new(0f, -200f);

    [Tooltip("ToTarget only: the anchoredPosition to move to.")]
    [SerializeField]
    private Vector2 targetPosition;

    [Tooltip("OutBack gives the settle. InBack suits exits.")]
    [SerializeField]
    private Ease ease = Ease.OutBack;

    private Vector2 _basePosition;

    private void Reset() => target = GetComponent<RectTransform>();

    protected override void Awake()
    {
        // Resolved before base.Awake, which captures the baseline from this target.
        if (target == null) target = GetComponent<RectTransform>();
        base.Awake();
    }

    protected override void CaptureBaseline()
    {
        // The authored position is the whole point: RestoreBaseline puts the panel back
        // where the designer put it, so a re-entry never starts from the offset.
        if (target != null) _basePosition = target.anchoredPosition;
    }

    protected override void RestoreBaseline()
    {
        if (target != null) target.anchoredPosition = _basePosition;
    }

    protected override void ApplyStartValue()
    {
        if (target == null || mode != UITweenMode.Entrance) return;
        // Example: a captured (100, 0) with fromOffset (-600, 0) snaps to (-500, 0) here, so even
        // with a start delay the rect waits off to the left instead of showing at rest.
        target.anchoredPosition = _basePosition + fromOffset;
    }

    protected override Tween StartTween()
    {
        // Without a target a default tween is returned, so IsPlaying stays false.
        if (target == null) return default;
        return mode == UITweenMode.Entrance
            ? Tween.UIAnchoredPosition(target, _basePosition + fromOffset, _basePosition, duration, ease,
                startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime)
            : Tween.UIAnchoredPosition(target, targetPosition, duration, ease,
                startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime);
    }
}
