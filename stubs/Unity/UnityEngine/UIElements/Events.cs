// Stand-in for UI Toolkit's events (UnityEngine.UIElements): the event types the game registers, their dispatch (trickle-down, target, bubble-up, stop) and pointer capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 3 }

    public abstract class EventBase
    {
        protected EventBase() { timestamp = (long)(Time.realtimeSinceStartupAsDouble * 1000.0); }

        public long timestamp { get; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        /// <summary>
        /// Unlike Unity's EventBase, there is no StopImmediatePropagation here, and nothing can set
        /// isImmediatePropagationStopped, so it always stays false.
        /// </summary>
        public void StopPropagation() => isPropagationStopped = true;

        /// <summary>Input events are not delivered to disabled elements.</summary>
        internal virtual bool skipDisabledElements => false;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    internal static class EventDispatch
    {
        /// <summary>
        /// Sends <paramref name="evt"/> to <paramref name="target"/>: trickle-down callbacks of its ancestors (root
        /// first), the target's own callbacks, then bubble-up callbacks of its ancestors, as the event's propagation
        /// allows. StopPropagation ends it after the current element; StopImmediatePropagation at once.
        /// </summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            if (evt == null || target == null) return;
            evt.target = target;
            var path = new List<VisualElement>();
            for (var e = target.hierarchy.parent; e != null; e = e.hierarchy.parent) path.Add(e);

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) Invoke(path[i], evt, true);
            }
            if (!evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                Invoke(target, evt, true);
                if (!evt.isImmediatePropagationStopped) Invoke(target, evt, false);
            }
            if (evt.bubbles)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !evt.isPropagationStopped; i++) Invoke(path[i], evt, false);
            }
            evt.propagationPhase = PropagationPhase.None;
            evt.currentTarget = null;
        }

        private static void Invoke(VisualElement e, EventBase evt, bool trickle)
        {
            if (evt.skipDisabledElements && !e.enabledInHierarchy) return;
            evt.currentTarget = e;
            e.InvokeCallbacks(evt, trickle);
        }
    }

    // ── Pointer events ──

    public static class PointerType
    {
        /// <summary>
        /// Unity also defines a pen pointer type; this stub has only mouse and touch.
        /// </summary>
        public static readonly string mouse = "mouse";
        public static readonly string touch = "touch";
    }

    public static class PointerId
    {
        public static readonly int mousePointerId = 0;
        public static readonly int touchPointerIdBase = 1;
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = true; tricklesDown = true; }

        public int pointerId { get; internal set; }
        public string pointerType { get; internal set; } = PointerType.mouse;
        public bool isPrimary { get; internal set; } = true;
        public int button { get; internal set; }
        public int pressedButtons { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 deltaPosition { get; internal set; }
        public int clickCount { get; internal set; }
        public float pressure { get; internal set; }

        /// <summary>The element under the pointer when the host sent it (the target may be a capturing element instead).</summary>
        internal VisualElement elementUnderPointer;

        internal override bool skipDisabledElements => true;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public interface IPointerCaptureEvent { }

    public abstract class PointerCaptureEventBase<T> : EventBase<T>, IPointerCaptureEvent where T : PointerCaptureEventBase<T>, new()
    {
        protected PointerCaptureEventBase() { bubbles = true; tricklesDown = true; }
        public IEventHandler relatedTarget { get; internal set; }
        public int pointerId { get; internal set; }
    }

    public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
    public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

    /// <summary>Pointer capture: while an element holds a pointer, that pointer's events are sent to it.</summary>
    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
            => handler is VisualElement ve && ve.runtimePanel != null && ve.runtimePanel.GetCapture(pointerId) == ve;

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement ve) ve.runtimePanel?.Capture(ve, pointerId);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement ve && ve.runtimePanel != null && ve.runtimePanel.GetCapture(pointerId) == ve)
                ve.runtimePanel.Capture(null, pointerId);
        }
    }

    // ── Other events ──

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() { bubbles = true; tricklesDown = true; }
        internal ChangeEvent(T previousValue, T newValue) : this() { this.previousValue = previousValue; this.newValue = newValue; }
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public IPanel originPanel { get; internal set; }
        public IPanel destinationPanel { get; internal set; }
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; internal set; }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { public FocusInEvent() { bubbles = true; tricklesDown = true; } }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { public FocusOutEvent() { bubbles = true; tricklesDown = true; } }
    public sealed class FocusEvent : FocusEventBase<FocusEvent> { public FocusEvent() { tricklesDown = true; } }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { public BlurEvent() { tricklesDown = true; } }

    public abstract partial class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        protected KeyboardEventBase() { bubbles = true; tricklesDown = true; }
        internal override bool skipDisabledElements => true;
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
        public NavigationSubmitEvent() { bubbles = true; tricklesDown = true; }
        internal override bool skipDisabledElements => true;
    }
}
