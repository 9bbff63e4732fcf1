// Stand-in for uGUI's canvas pieces: Canvas, CanvasGroup (UnityEngine), CanvasScaler and GraphicRaycaster (UnityEngine.UI). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    /// <summary>Keeps its render mode and sort order; a root canvas that is not world-space spans the screen.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
        [SerializeField] private float m_ScaleFactor = 1f;

        /// <summary>The root canvas's: from its enabled CanvasScaler when it has one, else the value set.</summary>
        public float scaleFactor
        {
            get
            {
                var root = rootCanvas;
                if (root != this) return root.scaleFactor;
                var scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled && renderMode != RenderMode.WorldSpace ? scaler.ScaleFactorFor(Screen.width, Screen.height) : m_ScaleFactor;
            }
            set => m_ScaleFactor = value;
        }

        /// <summary>True when no GameObject above holds a Canvas.</summary>
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c) root = c;
                return root;
            }
        }

        /// <summary>Unity rebuilds pending layouts here; layout is not computed by this stand-in, so there is nothing to do.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>Keeps alpha, interactable, blocksRaycasts and ignoreParentGroups; selectables and raycasts under it obey them.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha { get => m_Alpha; set => m_Alpha = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
        public bool ignoreParentGroups { get => m_IgnoreParentGroups; set => m_IgnoreParentGroups = value; }

        /// <summary>Selectable's rule: false when an enabled group on the object or above is not interactable, up to a group that ignores its parents.</summary>
        internal static bool AllowInteraction(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }

        /// <summary>Graphic.Raycast's rule: false when an enabled group on the object or above does not block raycasts, up to a group that ignores its parents.</summary>
        internal static bool AllowRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    if (!g.blocksRaycasts) return false;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Gives its canvas a scale factor: constant, from the screen size against a reference resolution, or from the screen's dpi.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public float scaleFactor = 1f;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;

        internal float ScaleFactorFor(float width, float height)
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    if (referenceResolution.x <= 0 || referenceResolution.y <= 0 || width <= 0 || height <= 0) return 1f;
                    double logW = Math.Log2(width / referenceResolution.x), logH = Math.Log2(height / referenceResolution.y);
                    return (float)Math.Pow(2, logW + (logH - logW) * Mathf.Clamp01(matchWidthOrHeight));
                case ScaleMode.ConstantPhysicalSize:
                    return Screen.dpi > 0 ? Screen.dpi / 96f : 1f;
                default:
                    return scaleFactor;
            }
        }
    }

    /// <summary>
    /// Finds the graphics of its canvas under a screen point: raycast targets that are active, under enabled canvases and not
    /// behind a group that lets raycasts through, by their rect. Only screen-space-overlay canvases are placed on the screen here
    /// (camera and world-space canvases need a camera), so those report nothing.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            for (var t = transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Canvas>() is Canvas above && !above.enabled) return;
            var root = canvas.rootCanvas;
            var graphics = canvas.GetComponentsInChildren<Graphic>();
            for (int depth = 0; depth < graphics.Length; depth++)
            {
                var g = graphics[depth];
                if (!g.raycastTarget || !g.IsActive() || g.canvas != canvas) continue;
                if (!g.rectTransform.TryScreenRect(out var r) || !r.Contains(eventData.position)) continue;
                if (!CanvasGroup.AllowRaycasts(g.transform)) continue;
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, depth = depth,
                    sortingOrder = root.sortingOrder,
                });
            }
        }
    }
}
