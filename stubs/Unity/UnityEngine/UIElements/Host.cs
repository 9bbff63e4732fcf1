// Stand-in helper, not a Unity API: the host's and tests' hand on UI Toolkit (find an element by name, click it, type into it, list the texts shown, send pointer events).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public static class UIToolkitHost
    {
        /// <summary>
        /// Classes the host treats as display: none. The game's style sheets hide elements with classes like these;
        /// there is no USS here, so the host names them (empty unless set).
        /// </summary>
        public static readonly HashSet<string> HiddenClasses = new HashSet<string>();

        /// <summary>
        /// What else the game's style sheets hide, as the host says it (e.g. a page until it is the current one):
        /// an element for which this returns true counts as display: none. Nothing unless set.
        /// </summary>
        public static System.Func<VisualElement, bool> HiddenByStyle;

        /// <summary>The root of every live panel, top-most first (higher sortingOrder, then the later one).</summary>
        public static IEnumerable<VisualElement> Roots =>
            RuntimePanel.Live.Select((p, i) => (p, i)).OrderByDescending(t => t.p.sortingOrder()).ThenByDescending(t => t.i).Select(t => t.p.visualTree).ToArray();

        /// <summary>An element of that name in the live panels: shown and enabled ones first, then the top-most panel's.</summary>
        public static VisualElement Find(string name) => Find<VisualElement>(name);

        public static T Find<T>(string name) where T : VisualElement
        {
            var found = new List<T>();
            foreach (var root in Roots) found.AddRange(root.Query<T>(name).ToList());
            return found.Select((e, i) => (e, i)).OrderBy(t => IsShown(t.e) ? t.e.enabledInHierarchy ? 0 : 1 : 2).ThenBy(t => t.i).Select(t => t.e).FirstOrDefault();
        }

        /// <summary>The shown elements of that name, or of that class given as ".class": the top-most panel's first, each panel's in document order.</summary>
        public static List<T> FindShown<T>(string nameOrClass) where T : VisualElement
        {
            bool byClass = nameOrClass.StartsWith(".");
            var found = new List<T>();
            foreach (var root in Roots)
                found.AddRange(byClass ? root.Query<T>(className: nameOrClass.Substring(1)).ToList() : root.Query<T>(nameOrClass).ToList());
            return found.Where(IsShown).ToList();
        }

        /// <summary>In a live panel, and neither it nor an ancestor is display: none, hidden, fully transparent or carries a hidden class.</summary>
        public static bool IsShown(VisualElement e)
        {
            if (e == null || e.panel == null || e.resolvedStyle.visibility != Visibility.Visible) return false;
            for (var a = e; a != null; a = a.hierarchy.parent)
                if (!ShownSelf(a)) return false;
            return true;
        }

        private static bool ShownSelf(VisualElement e)
            => e.resolvedStyle.display != DisplayStyle.None && e.resolvedStyle.opacity > 0f && !HiddenClasses.Any(e.ClassListContains)
               && !(HiddenByStyle?.Invoke(e) ?? false);

        /// <summary>
        /// Clicks as a mouse does: PointerDown, PointerUp and ClickEvent on the element (pointer events go to the
        /// element holding the pointer's capture, if any). Nothing happens, and false is returned, on an element
        /// that is not shown, is disabled or ignores picking.
        /// </summary>
        public static bool Click(VisualElement e)
        {
            if (e == null || !IsShown(e) || !e.enabledInHierarchy || e.pickingMode == PickingMode.Ignore) return false;
            var at = e.worldBound.center;
            Send(new PointerDownEvent { button = 0, pressedButtons = 1, clickCount = 1, pressure = 0.5f }, e, at, PointerId.mousePointerId, PointerType.mouse);
            Send(new PointerUpEvent { button = 0, clickCount = 1 }, e, at, PointerId.mousePointerId, PointerType.mouse);
            Send(new ClickEvent { button = 0, clickCount = 1 }, e, at, PointerId.mousePointerId, PointerType.mouse, toCapture: false);
            return true;
        }

        /// <summary>
        /// Types into a TextField (focus, then the value, cut to maxLength, with its ChangeEvent), or sets a Slider
        /// (a number) or a Toggle (true/false). False when the element is not shown, is disabled or is none of these.
        /// </summary>
        public static bool Type(VisualElement e, string text)
        {
            if (e == null || !IsShown(e) || !e.enabledInHierarchy) return false;
            text ??= string.Empty;
            switch (e)
            {
                case TextField field when !field.isReadOnly:
                    field.Focus();
                    field.value = field.maxLength >= 0 && text.Length > field.maxLength ? text.Substring(0, field.maxLength) : text;
                    return true;
                case Slider slider when float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f):
                    slider.value = f;
                    return true;
                case Toggle toggle when bool.TryParse(text, out var b):
                    toggle.value = b;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The texts shown in a subtree, one a line in document order: labels' texts, buttons as "[name] text",
        /// fields as "label: value" (passwords masked, an empty field's placeholder in angle brackets).
        /// </summary>
        public static List<string> Texts(VisualElement root)
        {
            var lines = new List<string>();
            if (IsShown(root)) Collect(root, lines);
            return lines;
        }

        private static void Collect(VisualElement e, List<string> lines)
        {
            if (!ShownSelf(e) || e.resolvedStyle.visibility != Visibility.Visible) return;
            string Title(string label) => string.IsNullOrEmpty(label) ? e.name : label;
            switch (e)
            {
                case Scroller _:
                    return;
                case TextField f:
                    var shown = f.isPasswordField ? new string(f.maskChar, f.value.Length) : f.value;
                    lines.Add($"{Title(f.label)}: {(shown.Length == 0 && f.placeholderText.Length > 0 ? "<" + f.placeholderText + ">" : shown)}");
                    return;
                case Slider s:
                    lines.Add($"{Title(s.label)}: {s.value.ToString("0.##", CultureInfo.InvariantCulture)}");
                    return;
                case Toggle t:
                    lines.Add($"{Title(string.IsNullOrEmpty(t.text) ? t.label : t.text)}: {(t.value ? "on" : "off")}");
                    return;
                case Button b:
                    lines.Add(string.IsNullOrEmpty(b.name) ? $"[{Plain(b.text)}]" : $"[{b.name}] {Plain(b.text)}".TrimEnd());
                    break;
                case TextElement t when !string.IsNullOrWhiteSpace(t.text):
                    lines.Add(Plain(t.text));
                    break;
            }
            foreach (var c in e.hierarchy.Children()) Collect(c, lines);
        }

        private static string Plain(string richText) => Regex.Replace(richText ?? string.Empty, "<[^>]*>", string.Empty);

        // ── Pointer events, for what a click does not cover (drags, sticks, touches) ──

        public static void PointerDown(VisualElement e, Vector2 position, int pointerId = 0, string pointerType = null)
            => Send(new PointerDownEvent { pressedButtons = 1, clickCount = 1, pressure = 0.5f }, e, position, pointerId, pointerType ?? TypeOf(pointerId));

        public static void PointerMove(VisualElement e, Vector2 position, Vector2 delta, int pointerId = 0, string pointerType = null)
            => Send(new PointerMoveEvent { pressedButtons = 1, deltaPosition = delta, pressure = 0.5f }, e, position, pointerId, pointerType ?? TypeOf(pointerId));

        public static void PointerUp(VisualElement e, Vector2 position, int pointerId = 0, string pointerType = null)
            => Send(new PointerUpEvent(), e, position, pointerId, pointerType ?? TypeOf(pointerId));

        /// <summary>
        /// A mouse drag by <paramref name="delta"/> from the element's centre, one step a frame: the press on the deepest shown
        /// element there, <paramref name="moves"/> moves, the release. Null when the element is not shown or is disabled.
        /// </summary>
        public static IEnumerator<bool> Drag(VisualElement e, Vector2 delta, int moves)
        {
            if (e == null || !IsShown(e) || !e.enabledInHierarchy) return null;
            return DragSteps(Pick(e, e.worldBound.center) ?? e, e.worldBound.center, delta, moves);
        }

        private static IEnumerator<bool> DragSteps(VisualElement under, Vector2 from, Vector2 delta, int moves)
        {
            int id = PointerId.mousePointerId;
            PointerDown(under, from, id);
            for (int i = 1; i <= moves; i++)
            {
                yield return true;
                PointerMove(under, from + delta * i / moves, delta / moves, id);
            }
            yield return true;
            PointerUp(under, from + delta, id);
        }

        /// <summary>The deepest shown element at or under <paramref name="e"/> that takes the pointer at that panel point (the last child first, as it is drawn on top).</summary>
        private static VisualElement Pick(VisualElement e, Vector2 point)
        {
            foreach (var c in e.hierarchy.Children().Reverse())
                if (ShownSelf(c) && c.worldBound.Contains(point) && Pick(c, point) is VisualElement hit) return hit;
            return e.pickingMode == PickingMode.Ignore ? null : e;
        }

        private static string TypeOf(int pointerId) => pointerId == PointerId.mousePointerId ? PointerType.mouse : PointerType.touch;

        private static void Send<T>(T evt, VisualElement under, Vector2 position, int pointerId, string pointerType, bool toCapture = true) where T : PointerEventBase<T>, new()
        {
            if (under == null || under.panel == null) return;
            evt.pointerId = pointerId;
            evt.pointerType = pointerType;
            evt.isPrimary = pointerId == PointerId.mousePointerId || pointerId == PointerId.touchPointerIdBase;
            evt.position = position;
            evt.elementUnderPointer = under;
            var panel = under.runtimePanel;
            var target = toCapture ? panel.GetCapture(pointerId) ?? under : under;
            EventDispatch.Dispatch(evt, target);
            // Touch and pen lose their capture when lifted, as in Unity.
            if ((evt is PointerUpEvent || evt is PointerCancelEvent) && pointerType != PointerType.mouse) panel.Capture(null, pointerId);
        }
    }
}
