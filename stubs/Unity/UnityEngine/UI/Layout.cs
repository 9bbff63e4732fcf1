// Stand-in for uGUI's layout and scrolling: LayoutElement keeps its sizes; HorizontalLayoutGroup lays its children in a row;
// ScrollRect moves its content by normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Keeps the sizes a layout group would read; -1 means unset, as in Unity.</summary>
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private float m_MinHeight = -1, m_PreferredHeight = -1, m_FlexibleWidth = -1;

        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
    }

    /// <summary>
    /// Lays its active children in a row from its left edge, each at its own width, <see cref="spacing"/> apart, once a frame
    /// (in LateUpdate, as Unity rebuilds layout before drawing). Padding, alignment and child sizes are not computed.
    /// </summary>
    public class HorizontalLayoutGroup : UIBehaviour
    {
        [SerializeField] private float m_Spacing;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }

        private void LateUpdate()
        {
            var area = ((RectTransform)transform).rect;
            float x = area.xMin;
            foreach (Transform child in transform)
            {
                if (!(child is RectTransform c) || !c.gameObject.activeSelf) continue;
                float width = c.rect.width;
                c.anchoredPosition = new Vector2(x + width * c.pivot.x - (area.xMin + c.anchorMin.x * area.width), c.anchoredPosition.y);
                x += width + m_Spacing;
            }
        }
    }

    /// <summary>
    /// The normalized positions relate the content's rect to the viewport's (0 = content's bottom/left edge at the viewport's,
    /// 1 = its top/right edge at the viewport's); setting one moves content.anchoredPosition and raises onValueChanged.
    /// There is no dragging or inertia.
    /// </summary>
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        public float horizontalNormalizedPosition { get => GetNormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalizedPosition(1); set => SetNormalizedPosition(value, 1); }

        private bool TryBounds(out Rect view, out Rect content)
        {
            view = content = default;
            if (m_Content == null || ViewRect == null) return false;
            view = ViewRect.RootRect();
            content = m_Content.RootRect();
            return true;
        }

        private float GetNormalizedPosition(int axis)
        {
            if (!TryBounds(out var view, out var content)) return 0f;
            float hidden = content.size[axis] - view.size[axis];
            if (hidden <= 0f || Mathf.Approximately(content.size[axis], view.size[axis]))
                return view.min[axis] > content.min[axis] ? 1f : 0f;
            return (view.min[axis] - content.min[axis]) / hidden;
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (!TryBounds(out var view, out var content)) return;
            float hidden = content.size[axis] - view.size[axis];
            float delta = view.min[axis] - value * hidden - content.min[axis];
            var parentScale = Vector2.one;
            if (m_Content.parent is RectTransform p) p.RootFrame(out _, out parentScale);
            float move = delta / (Mathf.Abs(parentScale[axis]) < 1e-9f ? 1f : parentScale[axis]);
            if (Mathf.Abs(move) <= 0.01f) return;
            var ap = m_Content.anchoredPosition;
            ap[axis] += move;
            m_Content.anchoredPosition = ap;
            m_OnValueChanged.Invoke(normalizedPosition);
        }
    }
}
