/*
 * Fades the alpha of one UI element through the UITweenBase play cycle: Awake resolves the target,
 * the base captures the authored alpha, and each Play snaps to the start value and then starts a
 * PrimeTween alpha tween. When both a CanvasGroup and a Graphic are set, the CanvasGroup wins in
 * capture, restore, start value and the tween alike. Entrance fades from fromAlpha up to the
 * captured alpha, and ToTarget fades from whatever alpha is current to targetAlpha.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Eases alpha on a CanvasGroup (preferred) or a Graphic. The on-ramp for "this should dissolve in".</summary>
public class UIFadeTween : UITweenBase
{
    [Header("Target")]
    [Tooltip("Optional: falls back to a CanvasGroup on this object, then to a Graphic.")]
    [SerializeField]
    private CanvasGroup canvasGroup;

    [Tooltip("Optional: used only when there is no CanvasGroup.")]
    [SerializeField]
    private Graphic graphic;

    [Header("Motion")]
    [SerializeField]
    private UITweenMode mode;

    [Tooltip("Entrance only: the alpha it fades FROM, on the way to the authored alpha.")]
    [SerializeField]
    private float fromAlpha;

    [Tooltip("ToTarget only: the alpha to reach. 0 for a fade-out.")]
    [SerializeField]
    private float targetAlpha;

    [SerializeField]
    private Ease ease = Ease.Linear;

    /// <summary>
    /// Stays 1 when neither target is found, because CaptureBaseline then writes nothing.
    /// </summary>
    private float _baseAlpha = 1f;

    private void Reset()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        graphic = GetComponent<Graphic>();
    }

    protected override void Awake()
    {
        // Lookup must finish before base.Awake, which captures the baseline from whichever target
        // is set. A Graphic is only looked up when there is no CanvasGroup, so a CanvasGroup on
        // this object takes over.
        if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
        if (canvasGroup == null && graphic == null) graphic = GetComponent<Graphic>();
        base.Awake();
    }

    protected override void CaptureBaseline()
    {
        if (canvasGroup != null)
            _baseAlpha = canvasGroup.alpha;
        else if (graphic != null)
            _baseAlpha = graphic.color.a;
    }

    protected override void RestoreBaseline() => SetAlpha(_baseAlpha);

    protected override void ApplyStartValue()
    {
        if (mode != UITweenMode.Entrance) return;
        SetAlpha(fromAlpha);
    }

    protected override Tween StartTween()
    {
        // Example: Entrance with fromAlpha 0 and an authored alpha of 0.8 fades from 0 to 0.8.
        // ToTarget uses only `to` and starts from the current alpha.
        var from = mode == UITweenMode.Entrance ? fromAlpha : 0f;
        var to = mode == UITweenMode.Entrance ? _baseAlpha : targetAlpha;

        if (canvasGroup != null)
            return mode == UITweenMode.Entrance
                ? Tween.Alpha(canvasGroup, from, to, duration, ease, startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime)
                : Tween.Alpha(canvasGroup, to, duration, ease, startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime);

        if (graphic != null)
            return mode == UITweenMode.Entrance
                ? Tween.Alpha(graphic, from, to, duration, ease, startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime)
                : Tween.Alpha(graphic, to, duration, ease, startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime);

        // With no target, a default tween is returned, so IsPlaying stays false and Stop restores
        // nothing.
        return default;
    }

    private void SetAlpha(float alpha)
    {
        if (canvasGroup != null)
        {
            canvasGroup.alpha = alpha;
            return;
        }
        if (graphic == null) return;
        var c = graphic.color;
        c.a = alpha;
        graphic.color = c;
    }
}
