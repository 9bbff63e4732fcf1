// Stand-in for RectTransform's rect math (rect from sizeDelta and anchors in the parent rect) and RectTransformUtility's overlay-canvas math.
namespace UnityEngine
{
    public sealed partial class RectTransform
    {
        /// <summary>
        /// The rectangle in local space around the pivot: sizeDelta plus the anchors' span of the parent rect.
        /// A canvas at the top of a RectTransform chain that is not world-space spans the screen (divided by its scale factor),
        /// as Unity drives it.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                var canvas = GetComponent<Canvas>();
                if (!(parentTransform is RectTransform) && canvas != null && canvas.renderMode != RenderMode.WorldSpace)
                    size = new Vector2(Screen.width, Screen.height) / Mathf.Max(canvas.scaleFactor, 1e-6f);
                else
                    size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentTransform is RectTransform p ? p.rect.size : Vector2.zero);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// Where this rect's pivot lies, and how many root units one local unit spans, in the local space of the topmost
        /// RectTransform above it: anchoredPosition is measured from the anchor point inside the parent rect. Rotation is
        /// not taken into account.
        /// </summary>
        internal void RootFrame(out Vector2 pivotPosition, out Vector2 unitScale)
        {
            if (!(parentTransform is RectTransform p))
            {
                pivotPosition = Vector2.zero;
                unitScale = Vector2.one;
                return;
            }
            p.RootFrame(out var pp, out var ps);
            var pr = p.rect;
            var anchorPoint = pr.min + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), pr.size);
            pivotPosition = pp + Vector2.Scale(anchorPoint + anchoredPosition, ps);
            unitScale = Vector2.Scale(ps, localScale);
        }

        /// <summary>The topmost RectTransform of the chain of RectTransform parents (where a canvas hierarchy starts).</summary>
        internal RectTransform TopRect
        {
            get
            {
                var t = this;
                while (t.parentTransform is RectTransform p) t = p;
                return t;
            }
        }

        /// <summary>This rect in the local space of the topmost RectTransform above it.</summary>
        internal Rect RootRect()
        {
            RootFrame(out var p, out var s);
            var r = rect;
            Vector2 a = p + Vector2.Scale(r.min, s), b = p + Vector2.Scale(r.max, s);
            return new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
        }

        /// <summary>
        /// This rect in screen pixels when its root is a screen-space-overlay canvas (the root rect covers the screen);
        /// false for world-space and camera canvases, whose placement needs a camera.
        /// </summary>
        internal bool TryScreenRect(out Rect screenRect)
        {
            screenRect = default;
            var root = TopRect;
            var canvas = root.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return false;
            float s = canvas.scaleFactor;
            var rootMin = root.rect.min;
            var r = RootRect();
            screenRect = new Rect((r.x - rootMin.x) * s, (r.y - rootMin.y) * s, r.width * s, r.height * s);
            return true;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The canvases are screen-covering here, so a camera canvas maps points as an overlay one does.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
            => ScreenPointToLocalPointOverlay(rect, screenPoint, out localPoint);

        /// <summary>
        /// ScreenPointToLocalPointInRectangle for a rect under a screen-space-overlay canvas (Unity's null-camera case):
        /// the screen point in the rect's local space, measured from its pivot.
        /// </summary>
        internal static bool ScreenPointToLocalPointOverlay(RectTransform rect, Vector2 screenPoint, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            var root = rect.TopRect;
            var canvas = root.GetComponent<Canvas>();
            if (canvas == null || canvas.renderMode != RenderMode.ScreenSpaceOverlay) return false;
            rect.RootFrame(out var pivot, out var unit);
            var inRoot = screenPoint / Mathf.Max(canvas.scaleFactor, 1e-6f) + root.rect.min;
            localPoint = new Vector2((inRoot.x - pivot.x) / (Mathf.Abs(unit.x) < 1e-9f ? 1f : unit.x), (inRoot.y - pivot.y) / (Mathf.Abs(unit.y) < 1e-9f ? 1f : unit.y));
            return true;
        }
    }
}
