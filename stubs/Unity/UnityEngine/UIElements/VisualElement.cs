// Stand-in for UI Toolkit's VisualElement (UnityEngine.UIElements): the element tree, class list, inline style, enabled state, picking, focus, panel attachment and callback registration.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    /// <summary>Holds the callbacks registered on an element, per event type and phase.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type type;
            public Delegate callback;
            public bool trickle;
            public Action<EventBase> invoke;
        }

        private List<Registration> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            _callbacks ??= new List<Registration>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var r in _callbacks)
                if (r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback)) return;
            _callbacks.Add(new Registration { type = typeof(TEventType), callback = callback, trickle = trickle, invoke = e => callback((TEventType)e) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            _callbacks?.RemoveAll(r => r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback));
        }

        public bool HasTrickleDownHandlers() => _callbacks != null && _callbacks.Exists(r => r.trickle);
        public bool HasBubbleUpHandlers() => _callbacks != null && _callbacks.Exists(r => !r.trickle);

        /// <summary>Dispatches the event at once, with this element as its target.</summary>
        public void SendEvent(EventBase e)
        {
            if (e != null && this is VisualElement ve) EventDispatch.Dispatch(e, ve);
        }

        /// <summary>Runs this element's callbacks for one phase; a throwing callback is logged and the others still run.</summary>
        internal void InvokeCallbacks(EventBase evt, bool trickle)
        {
            if (_callbacks == null) return;
            var type = evt.GetType();
            foreach (var r in _callbacks.ToArray())
            {
                if (r.type != type || r.trickle != trickle || !_callbacks.Contains(r)) continue;
                try { r.invoke(evt); }
                catch (Exception e) { Debug.LogException(e); }
                if (evt.isImmediatePropagationStopped) return;
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        /// <summary>
        /// The base method does nothing in this stub, and only VisualElement's override moves the
        /// focus; Unity's Focusable.Focus itself asks the focus controller for the focus.
        /// </summary>
        public virtual void Focus() { }
    }

    public partial class VisualElement : Focusable
    {
        private string _name = string.Empty;
        private readonly List<string> _classes = new List<string>();
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private VisualElement _parent, _logicalParent;
        private RuntimePanel _panel;
        private bool _enabledSelf = true;
        private InlineStyle _style;
        private ResolvedStyle _resolved;
        private CustomStyleData _customStyle;
        private Action<MeshGenerationContext> _generateVisualContent;
        internal List<StyleSheet> styleSheetList;

        /// <summary>Set by MarkDirtyRepaint and on attach; the repaint pass calls generateVisualContent and clears it.</summary>
        internal bool repaintDirty = true;
        /// <summary>The layout last reported with a GeometryChangedEvent, and whether one was sent since the element was attached.</summary>
        internal Rect reportedLayout;
        internal bool geometryReported;

        public VisualElement() { }

        public string name { get => _name; set => _name = value ?? string.Empty; }
        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        public override string ToString() => string.IsNullOrEmpty(_name) ? GetType().Name : $"{GetType().Name} {_name}";

        // ── Class list ──

        public bool ClassListContains(string cls) => cls != null && _classes.Contains(cls);
        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className); }
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public void ToggleInClassList(string className) { if (ClassListContains(className)) RemoveFromClassList(className); else AddToClassList(className); }
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }

        // ── Style ──

        public IStyle style => _style ??= new InlineStyle(this);
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public ICustomStyle customStyle => customStyleData;
        internal CustomStyleData customStyleData => _customStyle ??= new CustomStyleData();
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        // ── Enabled, visible, focus ──

        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);
        /// <summary>
        /// Only the flag changes in this stub; Unity also sets the disabled pseudo-state and
        /// toggles the unity-disabled class in the class list, so USS rules that depend on them
        /// never match here.
        /// </summary>
        public void SetEnabled(bool value) => _enabledSelf = value;

        public override void Focus()
        {
            if (focusable && _panel != null && enabledInHierarchy) _panel.focusController.SwitchFocus(this);
        }

        // ── Hierarchy (physical) ──

        public struct Hierarchy
        {
            private readonly VisualElement _owner;
            internal Hierarchy(VisualElement owner) { _owner = owner; }

            public VisualElement parent => _owner._parent;
            public int childCount => _owner._children.Count;
            public int IndexOf(VisualElement element) => _owner._children.IndexOf(element);
            public IEnumerable<VisualElement> Children() => _owner._children.ToArray();
            public void Add(VisualElement child) => Insert(childCount, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null child");
                if (index < 0 || index > childCount) throw new ArgumentOutOfRangeException(nameof(index));
                for (var a = _owner; a != null; a = a._parent)
                    if (a == child) throw new ArgumentException("Cannot insert element as its own descendant");
                if (child._parent == _owner)
                {
                    int old = _owner._children.IndexOf(child);
                    _owner._children.RemoveAt(old);
                    if (old < index) index--;
                    _owner._children.Insert(Mathf.Clamp(index, 0, _owner._children.Count), child);
                    child._logicalParent = _owner;
                    return;
                }
                child.RemoveFromHierarchy();
                _owner._children.Insert(index, child);
                child._parent = _owner;
                child._logicalParent = _owner;
                if (_owner._panel != null) child.SetPanel(_owner._panel);
            }

            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot remove null child");
                if (child._parent != _owner) throw new ArgumentException("This VisualElement is not my child");
                RemoveAt(IndexOf(child));
            }

            public void RemoveAt(int index)
            {
                var child = _owner._children[index];
                if (child._panel != null) child.SetPanel(null);
                _owner._children.RemoveAt(index);
                child._parent = null;
                child._logicalParent = null;
            }

            public void Clear()
            {
                for (int i = _owner._children.Count - 1; i >= 0; i--) RemoveAt(i);
            }

            internal void Move(VisualElement child, bool toFront)
            {
                _owner._children.Remove(child);
                if (toFront) _owner._children.Add(child); else _owner._children.Insert(0, child);
            }
        }

        public Hierarchy hierarchy => new Hierarchy(this);

        // ── Logical children (through contentContainer) ──

        public virtual VisualElement contentContainer => this;

        /// <summary>The logical parent: for an element added to a ScrollView, the ScrollView rather than its content container.</summary>
        public VisualElement parent => _logicalParent;

        public int childCount => contentContainer == this ? _children.Count : contentContainer?.childCount ?? 0;
        public VisualElement this[int key] => contentContainer == this ? _children[key] : contentContainer[key];

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentException("Cannot insert null element");
            var cc = contentContainer;
            if (cc == this) hierarchy.Insert(index, element);
            else cc?.Insert(index, element);
            element._logicalParent = this;
        }

        public void Clear()
        {
            var cc = contentContainer;
            if (cc == this) hierarchy.Clear(); else cc?.Clear();
        }

        public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);
        public void BringToFront() => _parent?.hierarchy.Move(this, true);

        /// <summary>True when <paramref name="child"/> is a descendant of this element.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?._parent; e != null; e = e._parent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = _parent; e != null; e = e._parent)
                if (e is T t) return t;
            return null;
        }

        // ── Panel ──

        public IPanel panel => _panel;
        internal RuntimePanel runtimePanel => _panel;

        /// <summary>
        /// Attaches the subtree to a panel (AttachToPanelEvent on each element, parents first) or detaches it
        /// (DetachFromPanelEvent while the panel is still set; focus and pointer captures inside are dropped).
        /// </summary>
        internal void SetPanel(RuntimePanel p)
        {
            if (_panel == p) return;
            var all = new List<VisualElement>();
            Collect(this, all);
            var old = _panel;
            if (old != null)
            {
                foreach (var e in all)
                {
                    if (e._panel == null) continue;
                    EventDispatch.Dispatch(new DetachFromPanelEvent { originPanel = old, destinationPanel = p }, e);
                    old.ElementDetached(e);
                }
            }
            foreach (var e in all)
            {
                e._panel = p;
                e.geometryReported = false;
                e.repaintDirty = true;
            }
            if (p != null)
                foreach (var e in all)
                    if (e._panel == p) EventDispatch.Dispatch(new AttachToPanelEvent { originPanel = old, destinationPanel = p }, e);
        }

        internal static void Collect(VisualElement root, List<VisualElement> into)
        {
            into.Add(root);
            foreach (var c in root._children) Collect(c, into);
        }

        // ── Layout (not computed: what the inline style sets, else the parent's size within the insets set, as a stretched
        //    or absolute child has it; a panel's root is the screen) ──

        internal float ParentWidth() => _parent != null ? _parent.layout.width : 0f;

        public Rect layout
        {
            get
            {
                if (_panel != null && _panel.visualTree == this && !InlineStyle.IsSet(style.width.keyword))
                    return new Rect(0f, 0f, Screen.width, Screen.height);
                var s = style;
                var pr = _parent != null ? _parent.layout : Rect.zero;
                float w = Len(s.width, s.left, s.right, pr.width), h = Len(s.height, s.top, s.bottom, pr.height);
                float x = InlineStyle.IsSet(s.left.keyword) ? s.left.value.Resolve(pr.width)
                    : InlineStyle.IsSet(s.right.keyword) ? pr.width - s.right.value.Resolve(pr.width) - w : 0f;
                float y = InlineStyle.IsSet(s.top.keyword) ? s.top.value.Resolve(pr.height)
                    : InlineStyle.IsSet(s.bottom.keyword) ? pr.height - s.bottom.value.Resolve(pr.height) - h : 0f;
                return new Rect(x, y, w, h);
            }
        }

        private static float Len(StyleLength l, StyleLength start, StyleLength end, float reference) => Mathf.Max(0f, InlineStyle.IsSet(l.keyword)
            ? l.value.Resolve(reference) : reference - Inset(start, reference) - Inset(end, reference));

        private static float Inset(StyleLength l, float reference) => InlineStyle.IsSet(l.keyword) ? l.value.Resolve(reference) : 0f;

        public Rect contentRect
        {
            get
            {
                var l = layout;
                var r = resolvedStyle;
                return new Rect(0f, 0f, Mathf.Max(0f, l.width - r.paddingLeft - r.paddingRight), Mathf.Max(0f, l.height - r.paddingTop - r.paddingBottom));
            }
        }

        /// <summary>The layout rectangle in panel space: the element's and its ancestors' positions plus their translations.</summary>
        public Rect worldBound
        {
            // Scale and rotation play no part in this stub, unlike Unity's worldBound, which maps
            // the layout through the element's full world transform.
            get
            {
                var l = layout;
                Vector2 p = Vector2.zero;
                for (var e = this; e != null; e = e._parent)
                {
                    var el = e == this ? l : e.layout;
                    var t = e.resolvedStyle.translate;
                    p += new Vector2(el.x + t.x, el.y + t.y);
                }
                return new Rect(p, l.size);
            }
        }

        public Vector2 WorldToLocal(Vector2 p) => p - worldBound.position;
        public virtual bool ContainsPoint(Vector2 localPoint) => new Rect(0f, 0f, layout.width, layout.height).Contains(localPoint);

        // ── Drawing (nothing is drawn: the repaint pass only calls generateVisualContent) ──

        public Action<MeshGenerationContext> generateVisualContent
        {
            get => _generateVisualContent;
            set { _generateVisualContent = value; repaintDirty = true; }
        }

        public void MarkDirtyRepaint() => repaintDirty = true;
    }

    /// <summary>Which element of a panel has the keyboard focus.</summary>
    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var old = focusedElement;
            if (old == next) return;
            focusedElement = next;
            if (old is VisualElement o)
            {
                EventDispatch.Dispatch(new FocusOutEvent { relatedTarget = next }, o);
                EventDispatch.Dispatch(new BlurEvent { relatedTarget = next }, o);
            }
            if (next is VisualElement n)
            {
                EventDispatch.Dispatch(new FocusInEvent { relatedTarget = old }, n);
                EventDispatch.Dispatch(new FocusEvent { relatedTarget = old }, n);
            }
        }

        internal void Forget(VisualElement e) { if (focusedElement == e) focusedElement = null; }
    }
}
