using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Makes a UI Toolkit <see cref="ScrollView"/> draggable with the mouse. The
/// wheel and touch already work; UI Toolkit ships no mouse drag-to-scroll.
/// </summary>
public static class UITKDragScroll
{
    const string AttachedClass = "drag-scroll";
    /// <summary>
    /// Pointer travel in panel units before a mouse press turns into a drag; smaller moves still
    /// reach the content as clicks.
    /// </summary>
    const float Threshold = 12f;

    // How long a release keeps moving once it stops tracking the pointer.
    const float GlideSeconds = 0.5f;

    public static void AttachAll(VisualElement root)
    {
        if (root == null) return;
        // ToList takes a snapshot before Attach edits class lists during the walk.
        foreach (ScrollView view in root.Query<ScrollView>().ToList())
            Attach(view);
    }

    public static void Attach(ScrollView view)
    {
        // The class marks a view as attached, so attaching twice never doubles the handlers.
        if (view == null || view.ClassListContains(AttachedClass)) return;
        view.AddToClassList(AttachedClass);

        VisualElement content = view.contentViewport;

        bool dragging = false, swiping = false;
        int pointerId = -1;
        Vector2 startPointer = Vector2.zero, startOffset = Vector2.zero;
        Vector2 lastPointer = Vector2.zero, velocity = Vector2.zero;
        float lastTime = 0f;

        content.RegisterCallback<PointerDownEvent>(evt =>
        {
            // Touch and pen keep the native swipe.
            if (evt.pointerType != PointerType.mouse) return;
            // A new press halts any glide still running from the previous throw.
            Tween.StopAll(onTarget: view);
            dragging = true;
            swiping = false;
            pointerId = evt.pointerId;
            startPointer = evt.position;
            lastPointer = evt.position;
            startOffset = view.scrollOffset;
            velocity = Vector2.zero;
            lastTime = Time.unscaledTime;
        });

        content.RegisterCallback<PointerMoveEvent>(evt =>
        {
            if (!dragging || evt.pointerId != pointerId) return;

            Vector2 total = (Vector2)evt.position - startPointer;
            if (!swiping)
            {
                // Capture starts only once past the threshold, so a plain click is never captured
                // away from its target.
                if (total.magnitude < Threshold) return;
                swiping = true;
                content.CapturePointer(pointerId);
            }

            float now = Time.unscaledTime;
            Vector2 step = (Vector2)evt.position - lastPointer;
            // Floored so two events in the same frame never divide by zero.
            float dt = Mathf.Max(0.0001f, now - lastTime);
            velocity = step / dt;
            lastPointer = evt.position;
            lastTime = now;

            // Offset is measured from the press position, not summed per step, so rounding never
            // drifts.
            view.scrollOffset = startOffset - total;
            evt.StopPropagation(); // a live drag keeps the move to itself
        });

        void Release(IPointerEvent evt)
        {
            if (!dragging || evt.pointerId != pointerId) return;

            dragging = false;
            pointerId = -1;
            // A press that never passed the threshold ends here with no capture to release and no
            // throw.
            if (!swiping) return;
            swiping = false;

            content.ReleasePointer(evt.pointerId);

            // Throw the list along the release velocity, easing out.
            Vector2 throwStep = -velocity * GlideSeconds * 0.5f;
            // Throws under one unit are skipped.
            if (throwStep.sqrMagnitude < 1f) return;
            Vector2 from = view.scrollOffset;
            Vector2 to = from + throwStep;
            // The tween is keyed on the view and uses unscaled time, so it keeps running while the
            // game is paused.
            Tween.Custom(view, 0f, 1f, GlideSeconds, (target, t) => target.scrollOffset = Vector2.LerpUnclamped(from, to, t),
                ease: Ease.OutCubic, useUnscaledTime: true);
        }

        content.RegisterCallback<PointerUpEvent>(Release);
        content.RegisterCallback<PointerCancelEvent>(Release);

        // A capture can be yanked mid-drag; do not leave dragging stuck on.
        content.RegisterCallback<PointerCaptureOutEvent>(_ =>
        {
            dragging = false;
            swiping = false;
            pointerId = -1;
        });
    }
}
