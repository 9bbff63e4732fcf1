/*
 * Runs a popup's own show and hide animation on unscaled time: an optional dim overlay fades in
 * while the panel either scales up from zero or slides in from one side, and Hide plays the
 * reverse before disabling the object. UIPopupData carries an optional OnClose callback, invoked
 * once in Finish after the popup is deactivated. Router is assigned by UIPopupRouter, and Finish
 * reports back to it, so a popup closed by its own button or overlay tap clears the router's
 * Current. Awake records the panel's home position and the overlay's authored alpha, and
 * RestoreVisualState puts both back whenever a hide finishes or the object is disabled, so every
 * Show starts from the same state.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UniRx;
using UniRx.Triggers;

/// <summary>What a popup is handed when shown.</summary>
public class UIPopupData
{
    /// <summary>
    /// Finish takes the stored data and clears it before invoking this, so one show leads to at
    /// most one OnClose call.
    /// </summary>
    public Action OnClose;

    public UIPopupData() { }
    public UIPopupData(Action onClose) { OnClose = onClose; }
}

/// <summary>
/// A transient overlay above the current screen. The screens stay mounted underneath - this
/// class handles its own little animation rather than going through the screen router.
/// Only one popup is shown at a time (see UIPopupRouter).
/// </summary>
public class UIPopup : MonoBehaviour
{
    public enum Animation { Scale, SlideVertical, SlideHorizontal }

    [SerializeField] private Animation animation = Animation.Scale;
    [Tooltip("The dialog itself - what scales or slides. The kit's 'Dialog' group.")]
    [SerializeField] private RectTransform panel;
    [Tooltip("Full-screen dim behind the panel. The kit's '[Image] Dim'.")]
    [SerializeField] private Image overlay;
    [Tooltip("Optional explicit close button.")]
    [SerializeField] private Button closeButton;
    [SerializeField] private bool closeOnOverlayTap = true;
    /// <summary>
    /// Shared by the overlay fade and the panel tween, in unscaled seconds.
    /// </summary>
    [SerializeField] private float duration = 0.3f;

    private UIPopupData _data;
    private Vector2 _panelHome;
    private Tween _panelTween;
    private Tween _overlayTween;
    /// <summary>
    /// Fallback only; Awake replaces it with the overlay's alpha as authored.
    /// </summary>
    private float _overlayAlpha = 0.7f;

    public UIPopupRouter Router { get; internal set; }
    public bool IsShown { get; private set; }

    private void Awake()
    {
        if (panel != null)
        {
            // The pivot is centred before the home position is read, so _panelHome is recorded for
            // the pivot the scale tween grows around.
            UIRectUtil.CentrePivot(panel);
            _panelHome = panel.anchoredPosition;
        }
        if (overlay != null) _overlayAlpha = overlay.color.a;
    }

    private void Start()
    {
        if (closeButton != null)
            closeButton.OnClickAsObservable().Subscribe(_ => Hide()).AddTo(this);

        if (closeOnOverlayTap && overlay != null)
            overlay.OnPointerClickAsObservable().Subscribe(_ => Hide()).AddTo(this);
    }

    /// <summary>Shows the popup and plays its entrance animation.</summary>
    public void Show(UIPopupData data, float delay = 0.15f)
    {
        // Null becomes an empty data object, so Finish always has something to read OnClose from.
        _data = data ?? new UIPopupData();
        // Stopping the tweens lets a Show interrupt a running Hide; the stopped hide tween's
        // completion callback does not run, so Finish never disables the reshown popup.
        StopTweens();

        gameObject.SetActive(true);
        IsShown = true;

        if (overlay != null)
        {
            // The overlay is zeroed first, so the fade always starts from transparent, even
            // mid-hide.
            SetOverlayAlpha(0f);
            _overlayTween = Tween.Alpha(overlay, 0f, _overlayAlpha, duration, useUnscaledTime: true);
        }

        if (panel != null)
        {
            switch (animation)
            {
                case Animation.Scale:
                    panel.anchoredPosition = _panelHome;
                    panel.localScale = Vector3.zero;
                    // OutBack gives the classic pop-in overshoot
                    _panelTween = Tween.Scale(panel, 0f, 1f, duration, Ease.OutBack, startDelay: delay, useUnscaledTime: true);
                    break;
                case Animation.SlideVertical:
                    panel.localScale = Vector3.one;
                    // The panel starts one height below home: with home y 0 and height 400 it
                    // eases from -400 to 0.
                    _panelTween = Tween.UIAnchoredPositionY(panel, _panelHome.y - panel.rect.height, _panelHome.y,
                        duration, Ease.OutCubic, startDelay: delay, useUnscaledTime: true);
                    break;
                case Animation.SlideHorizontal:
                    panel.localScale = Vector3.one;
                    _panelTween = Tween.UIAnchoredPositionX(panel, _panelHome.x - panel.rect.width, _panelHome.x,
                        duration, Ease.OutCubic, startDelay: delay, useUnscaledTime: true);
                    break;
            }
        }

        OnShow(_data);
    }

    /// <summary>Plays the exit animation, then disables the popup.</summary>
    public void Hide(Action onHidden = null)
    {
        // Hiding an already hidden popup still runs onHidden, so a caller waiting on it carries
        // on.
        if (!IsShown) { onHidden?.Invoke(); return; }
        IsShown = false;
        StopTweens();

        if (overlay != null)
            _overlayTween = Tween.Alpha(overlay, overlay.color.a, 0f, duration, useUnscaledTime: true);

        var panelTween = default(Tween);
        if (panel != null)
        {
            switch (animation)
            {
                case Animation.Scale:
                    panelTween = Tween.Scale(panel, 0f, duration, Ease.InBack, useUnscaledTime: true);
                    break;
                case Animation.SlideVertical:
                    panelTween = Tween.UIAnchoredPositionY(panel, _panelHome.y - panel.rect.height, duration, Ease.InCubic, useUnscaledTime: true);
                    break;
                case Animation.SlideHorizontal:
                    panelTween = Tween.UIAnchoredPositionX(panel, _panelHome.x - panel.rect.width, duration, Ease.InCubic, useUnscaledTime: true);
                    break;
            }
            _panelTween = panelTween;
        }

        // Finish when the panel's tween completes, or straight away if there is none.
        if (panelTween.isAlive) panelTween.OnComplete(this, p => p.Finish(onHidden));
        else Finish(onHidden);
    }

    /// <summary>For content-specific setup; the animation is handled by the base class.</summary>
    public virtual void OnShow(UIPopupData data) { }

    private void Finish(Action onHidden)
    {
        // Deactivating runs OnDisable, which also stops the tweens and restores the visual state.
        gameObject.SetActive(false);
        RestoreVisualState();
        if (Router != null) Router.NotifyHidden(this);

        var data = _data;
        _data = null;
        data?.OnClose?.Invoke();
        onHidden?.Invoke();
    }

    /// <summary>
    /// If the object is disabled from outside mid-animation, the panel is still left at full scale
    /// and home position, and the overlay at its authored alpha.
    /// </summary>
    private void OnDisable()
    {
        StopTweens();
        RestoreVisualState();
    }

    private void StopTweens()
    {
        _panelTween.Stop();
        _overlayTween.Stop();
    }

    private void RestoreVisualState()
    {
        if (panel != null)
        {
            panel.localScale = Vector3.one;
            panel.anchoredPosition = _panelHome;
        }
        if (overlay != null) SetOverlayAlpha(_overlayAlpha);
    }

    private void SetOverlayAlpha(float a)
    {
        var c = overlay.color;
        c.a = a;
        overlay.color = c;
    }
}
