// Host-facing uGUI input (a stand-in name, not Unity's): the player's `click NAME` / `type NAME TEXT` and tests press and type into uGUI through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// A click runs what the EventSystem does for a tap on the object: pointer enter, down, up, click and exit, each sent to
    /// the nearest object at or above the target with a handler for it (the click only when it is the object that took the
    /// press), to the handlers on active, enabled components. A click is refused (false, with a warning) when there is no
    /// enabled EventSystem, the object is inactive, a canvas above it is disabled, a CanvasGroup above lets raycasts through
    /// (blocksRaycasts off), its Selectable is not interactable (itself or through a CanvasGroup above), or other raycast
    /// graphics cover it (a tap anywhere on it would reach one of them).
    /// </summary>
    public static class UGuiHost
    {
        /// <summary>The first active GameObject of that name that can be clicked, typed into or dragged.</summary>
        public static GameObject Find(string name) => FindAll(name).FirstOrDefault();

        /// <summary>The active GameObjects of that name that can be clicked, typed into or dragged (a Selectable, a pointer-click or a drag handler).</summary>
        public static List<GameObject> FindAll(string name) => Engine.AllGameObjects().Where(go => go.name == name && go.activeInHierarchy
            && (go.GetComponent<Selectable>() != null || go.GetComponent<IPointerClickHandler>() != null || go.GetComponent<IDragHandler>() != null)).ToList();

        /// <summary>Clicks (taps) <paramref name="target"/> where a tap reaches it (see the class summary); false when the click is refused.</summary>
        public static bool Click(GameObject target)
        {
            if (!CanReceive(target, out var why)) { Debug.LogWarning($"UGuiHost: click on '{target?.name}' refused: {why}."); return false; }
            TryTapPoint(target, out var point, out _);
            var data = PointerAt(point);
            ExecuteHierarchy<IPointerEnterHandler>(target, h => h.OnPointerEnter(data), all: true);
            var pressed = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data)) ?? HandlerOf<IPointerClickHandler>(target);
            data.eligibleForClick = true;
            if (pressed != null) Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            var clickHandler = HandlerOf<IPointerClickHandler>(target);
            if (clickHandler != null && clickHandler == pressed && data.eligibleForClick) Execute<IPointerClickHandler>(clickHandler, h => h.OnPointerClick(data));
            ExecuteHierarchy<IPointerExitHandler>(target, h => h.OnPointerExit(data), all: true);
            return true;
        }

        /// <summary>
        /// A drag by <paramref name="delta"/> from where a tap reaches the target, one step a frame: pointer down, then
        /// <paramref name="moves"/> moves (BeginDrag before the first, Drag on each, to the nearest drag handler), then EndDrag
        /// and pointer up. Null when refused (as a click is).
        /// </summary>
        public static IEnumerator<bool> Drag(GameObject target, Vector2 delta, int moves)
        {
            if (!CanReceive(target, out var why)) { Debug.LogWarning($"UGuiHost: drag on '{target?.name}' refused: {why}."); return null; }
            TryTapPoint(target, out var point, out _);
            return DragSteps(target, point, delta, moves);
        }

        private static IEnumerator<bool> DragSteps(GameObject target, Vector2 from, Vector2 delta, int moves)
        {
            var data = PointerAt(from);
            var pressed = ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            var dragged = HandlerOf<IDragHandler>(target);
            for (int i = 1; i <= moves; i++)
            {
                yield return true;
                data.delta = delta / moves;
                data.position = from + delta * i / moves;
                if (dragged == null) continue;
                if (i == 1) Execute<IBeginDragHandler>(dragged, h => h.OnBeginDrag(data));
                Execute<IDragHandler>(dragged, h => h.OnDrag(data));
            }
            yield return true;
            if (dragged != null) Execute<IEndDragHandler>(dragged, h => h.OnEndDrag(data));
            if (pressed != null) Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
        }

        /// <summary>
        /// Types into <paramref name="target"/>: a TMP_InputField gets the text typed and Enter pressed; a TMP_Dropdown picks the option with that text (or index); a Slider
        /// is dragged to that number. False when refused or when the object takes no typing.
        /// </summary>
        public static bool Type(GameObject target, string text)
        {
            if (!CanReceive(target, out var why)) { Debug.LogWarning($"UGuiHost: typing into '{target?.name}' refused: {why}."); return false; }
            if (target.GetComponent<TMP_InputField>() is TMP_InputField field) return field.TypeText(text, pressEnter: true);
            if (target.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown) return dropdown.Choose(text);
            if (target.GetComponent<Slider>() is Slider slider && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                slider.value = v;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The texts shown under <paramref name="root"/>, one a line in hierarchy order: a control as "[name] its texts" (a toggle
        /// with on/off, a slider with its value), an input field as "name: text", other texts as they read. Inactive objects,
        /// disabled components and what a CanvasGroup at alpha 0 holds are left out.
        /// </summary>
        public static List<string> Texts(GameObject root)
        {
            var lines = new List<string>();
            Collect(root.transform, lines);
            return lines;
        }

        private static void Collect(Transform t, List<string> lines)
        {
            if (!t.gameObject.activeInHierarchy || t.GetComponents<CanvasGroup>().Any(g => g.enabled && g.alpha <= 0f)) return;
            if (t.GetComponent<TMP_InputField>() is TMP_InputField field && field.enabled)
            {
                bool masked = field.contentType == TMP_InputField.ContentType.Password;
                lines.Add($"{t.name}: {(masked ? new string('*', field.text.Length) : field.text)}");
                return;
            }
            if (t.GetComponent<Selectable>() is Selectable control && control.enabled)
            {
                var inner = new List<string>();
                foreach (Transform c in t) Collect(c, inner);
                string state = control is Toggle toggle ? toggle.isOn ? " on" : " off"
                    : control is Slider slider ? " " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) : "";
                lines.Add($"[{t.name}] {string.Join(" ", inner)}".TrimEnd() + state);
                return;
            }
            foreach (var g in t.GetComponents<Graphic>())
                if (g.enabled && ((g as TMP_Text)?.text ?? (g as Text)?.text) is string text && text.Trim().Length > 0)
                    lines.Add(System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", string.Empty));
            foreach (Transform c in t) Collect(c, lines);
        }

        private static bool CanReceive(GameObject target, out string why)
        {
            why = null;
            if (target == null) why = "no such object";
            else if (EventSystem.current == null) why = "no enabled EventSystem";
            else if (!target.activeInHierarchy) why = "it is not active";
            else if (target.GetComponentsInParent<Canvas>().Any(c => !c.enabled)) why = "its canvas is disabled";
            else if (!CanvasGroup.AllowRaycasts(target.transform)) why = "a CanvasGroup above does not block raycasts";
            else if (target.GetComponent<Selectable>() is Selectable s && !s.IsInteractable()) why = "it is not interactable";
            else if (!TryTapPoint(target, out _, out var cover)) why = $"'{cover.name}' is over it";
            return why == null;
        }

        /// <summary>
        /// Where a tap reaches the target: the centre of its screen rect, or else the first point of a 5x5 grid over the rect
        /// where the topmost raycast graphic is the target or inside it. When another graphic is topmost everywhere,
        /// <paramref name="cover"/> is the one over the centre. A target that is not placed on the screen, or with nothing
        /// hit at its centre (no raycaster, no graphic), is tapped at its centre.
        /// </summary>
        private static bool TryTapPoint(GameObject target, out Vector2 point, out GameObject cover)
        {
            cover = null;
            point = Vector2.zero;
            if (!(target.transform is RectTransform rt) || !rt.TryScreenRect(out var r)) return true;
            point = r.center;
            var hits = new List<RaycastResult>();
            for (int i = -1; i < 25; i++)
            {
                var p = i < 0 ? r.center : new Vector2(r.x + r.width * (i % 5 + 0.5f) / 5f, r.y + r.height * (i / 5 + 0.5f) / 5f);
                EventSystem.current.RaycastAll(PointerAt(p), hits);
                if (i < 0 && hits.Count == 0) return true;
                if (hits.Count > 0 && hits[0].gameObject.transform.IsChildOf(target.transform)) { point = p; return true; }
                if (i < 0) cover = hits[0].gameObject;
            }
            return false;
        }

        private static PointerEventData PointerAt(Vector2 position) => new PointerEventData(EventSystem.current)
        {
            button = PointerEventData.InputButton.Left, position = position,
        };

        private static IEnumerable<T> Handlers<T>(GameObject go) where T : class, IEventSystemHandler =>
            go.GetComponents<Component>().Where(c => !(c is Behaviour b) || b.isActiveAndEnabled).OfType<T>();

        /// <summary>The nearest object at or above <paramref name="go"/> with an active handler of that kind.</summary>
        private static GameObject HandlerOf<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        private static void Execute<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            foreach (var h in Handlers<T>(go).ToArray()) Engine.Guard(() => call(h));
        }

        /// <summary>Sends to the nearest handler object (or, with <paramref name="all"/>, every one up the hierarchy); returns the first.</summary>
        private static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> call, bool all = false) where T : class, IEventSystemHandler
        {
            GameObject first = null;
            for (var t = go.transform; t != null; t = t.parent)
            {
                if (!Handlers<T>(t.gameObject).Any()) continue;
                Execute(t.gameObject, call);
                first ??= t.gameObject;
                if (!all) break;
            }
            return first;
        }
    }
}
