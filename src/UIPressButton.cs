using PrimeTween;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A <see cref="Button"/> with a press-down effect: scales to <see cref="PressScale"/> while held,
/// back to its rest scale on release.
///
/// Scales the <b>transform</b> only, so it never fights the button's own transition.
/// Any kit pressable can swap <see cref="Button"/> for this.
/// </summary>
public class UIPressButton : Button
{
    public const float PressScale = 0.92f;
    public const float PressDuration = 0.08f;

    private Vector3 _rest = Vector3.one;
    private bool _pressed;
    private Tween _tween;

    protected override void Awake()
    {
        base.Awake();
        // The authored scale is captured as rest, so press and release scale relative to it rather
        // than to one.
        _rest = transform.localScale;
    }

    protected override void OnDisable()
    {
        _tween.Stop();
        // Snaps back without animating, since a disabled object's tween is stopped.
        transform.localScale = _rest;
        _pressed = false;
        base.OnDisable();
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        // Only the left button presses; the base handler still runs for every button first.
        if (eventData.button != PointerEventData.InputButton.Left) return;
        // A disabled or non-interactable button gets no press effect, and _pressed stays false so
        // release does nothing.
        if (!IsActive() || !IsInteractable()) return;

        _pressed = true;
        _tween.Stop();
        _tween = Tween.Scale(transform, _rest * PressScale, PressDuration, Ease.OutQuad, useUnscaledTime: true);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        Release();
    }

    // Cursor may slide off before release - spring back too, so the button never sticks pressed.
    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        Release();
    }

    private void Release()
    {
        // Without a matching press there is nothing to undo, so exits while hovering don't
        // animate.
        if (!_pressed) return;
        _pressed = false;
        _tween.Stop();
        _tween = Tween.Scale(transform, _rest, PressDuration, Ease.OutQuad, useUnscaledTime: true);
    }
}
