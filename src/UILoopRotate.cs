using PrimeTween;
using UnityEngine;

/// <summary>
/// Continuous z-spin. For a wheel that is meant to LOOK like it is turning, until someone
/// disables it.
/// </summary>
public class UILoopRotate : UITweenBase
{
    [Header("Rotation")]
    [Tooltip("Spin clockwise. Unticked spins the other way.")]
    [SerializeField]
    private bool clockwise = true;

    private Vector3 _baseEuler;

    protected override void CaptureBaseline() => _baseEuler = transform.localEulerAngles;

    protected override void RestoreBaseline() => transform.localEulerAngles = _baseEuler;

    protected override void ApplyStartValue() => transform.localEulerAngles = _baseEuler;

    protected override Tween StartTween()
    {
        // A zero or negative duration would give no usable speed for an endless loop, so no spin
        // starts.
        if (duration <= 0f) return default;
        // One full Z turn per cycle, restarted forever.
        var end = _baseEuler + new Vector3(0f, 0f, clockwise ? -360f : 360f);
        return Tween.LocalEulerAngles(transform, _baseEuler, end, duration,
            Ease.Linear, cycles: -1, cycleMode: CycleMode.Restart,
            startDelay: TotalStartDelay, useUnscaledTime: useUnscaledTime);
    }
}
