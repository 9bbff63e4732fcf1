using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Insets the UITK documents from the parts of the screen outside
/// <see cref="Screen.safeArea"/> (notches, rounded corners, system bars).
///
/// A document's safe-area element gets padding for the cut on each side, and elements
/// carrying one of the <c>safe-*</c> classes are moved or grown by it.
/// </summary>
public static class UITKSafeArea
{
    /// <summary>Name of the element to pad, searched for from the document root.</summary>
    public const string ElementName = "SafeArea";

    // --- classes -------------------------------------------------------------------

    /// <summary>Offsets the element from its parent's edge by the cut on that side.</summary>
    public const string InsetLeftClass   = "safe-inset-left";
    public const string InsetRightClass  = "safe-inset-right";
    public const string InsetBottomClass = "safe-inset-bottom";

    /// <summary>
    /// Grows an element's width by the cut on that side.
    /// </summary>
    public const string GrowLeftClass  = "safe-grow-left";
    public const string GrowRightClass = "safe-grow-right";

    /// <summary>
    /// Pushes an element inward only as far as needed for its content to clear the cut
    /// (see <see cref="Clearance"/>), leaving it where it was authored otherwise.
    /// </summary>
    public const string ClearLeftClass   = "safe-clear-left";
    public const string ClearRightClass  = "safe-clear-right";

    /// <summary>As the pair above, pushing an element in from the top edge.</summary>
    public const string ClearTopClass    = "safe-clear-top";

    /// <summary>As the three above, pushing an element up off the bottom edge.</summary>
    public const string ClearBottomClass = "safe-clear-bottom";

    /// <summary>
    /// How much room an element's own content needs past its border box, on each edge.
    /// Set as <c>--safe-content-left/right/top/bottom</c> in px.
    /// </summary>
    private static readonly CustomStyleProperty<float> ContentLeft   =
        new CustomStyleProperty<float>("--safe-content-left");
    private static readonly CustomStyleProperty<float> ContentRight  =
        new CustomStyleProperty<float>("--safe-content-right");
    private static readonly CustomStyleProperty<float> ContentTop    =
        new CustomStyleProperty<float>("--safe-content-top");
    private static readonly CustomStyleProperty<float> ContentBottom =
        new CustomStyleProperty<float>("--safe-content-bottom");

    /// <summary>Extra room kept between the cut and an element's content, in px.</summary>
    public const float ClearGap = 16f;

    // --- API -----------------------------------------------------------------------

    /// <summary>
    /// Applies on every layout change of the document's safe-area element (or its root
    /// where there is none). Registers once per element.
    /// </summary>
    public static void Track(VisualElement root)
    {
        if (root == null) return;

        var safe = Resolve(root);
        // With no named safe-area element, the root is watched for layout changes, but only the
        // safe-* classes are applied.
        var tracked = safe ?? root;

        // The weak table keys on the element, so binding the same document again registers no
        // second callback.
        if (s_Tracked.TryGetValue(tracked, out _)) return;
        s_Tracked.Add(tracked, Tracked);

        // Every layout change applies again, so a rotation or a new safe area updates the insets.
        tracked.RegisterCallback<GeometryChangedEvent>(_ => Apply(root, safe));
    }

    /// <summary>
    /// Measures the cut (in UI pixels) and applies it: padding on the safe-area element,
    /// offsets to the elements with <c>safe-*</c> classes. Idempotent.
    /// </summary>
    public static void Apply(VisualElement root, VisualElement safe)
    {
        if (root == null) return;

        var edges = Measure(root);

        if (safe != null)
        {
            // The authored padding is saved once on first apply; later passes add the cut to it
            // rather than to padding already grown.
            if (safe.userData is not Gutter gutter)
            {
                gutter = new Gutter
                {
                    Left   = safe.resolvedStyle.paddingLeft,
                    Right  = safe.resolvedStyle.paddingRight,
                    Top    = safe.resolvedStyle.paddingTop,
                    Bottom = safe.resolvedStyle.paddingBottom
                };
                safe.userData = gutter;
            }

            // Added to the authored padding, per side.
            safe.style.paddingLeft   = gutter.Left   + edges.Left;
            safe.style.paddingRight  = gutter.Right  + edges.Right;
            safe.style.paddingTop    = gutter.Top    + edges.Top;
            safe.style.paddingBottom = gutter.Bottom + edges.Bottom;
        }

        Shift(root, edges);
    }

    /// <summary>
    /// The cut in the element's own pixels: how far the safe area's edges sit inside the
    /// screen on each side, scaled by the ratio of the screen's width to the element's.
    /// </summary>
    public static Edges Measure(VisualElement element)
    {
        var width = element != null ? element.resolvedStyle.width : 0f;
        // Screen pixels per UI pixel. A 1080 px screen showing a 540 px wide root gives 2, so a 60
        // px notch becomes 30 UI px.
        var scale = width > 0f ? Screen.width / width : 1f;
        // Guards against NaN before the layout has a width.
        if (scale <= 0f || float.IsNaN(scale)) scale = 1f;

        var safe = SafeArea;
        return new Edges
        {
            Left   = safe.xMin / scale,
            Right  = (Screen.width  - safe.xMax) / scale,
            Top    = (Screen.height - safe.yMax) / scale,
            Bottom = safe.yMin / scale
        };
    }

    /// <summary>The safe area in screen pixels.</summary>
    private static Rect SafeArea => Screen.safeArea;

    /// <summary>Moves or grows every element carrying one of the <c>safe-*</c> classes.</summary>
    private static void Shift(VisualElement root, Edges edges)
    {
        // Each element's authored geometry is read once (Read caches it), so a shift is not
        // fed back into the next layout pass.
        root.Query(null, InsetLeftClass).ForEach(e =>
        {
            if (Read(e, out var a)) e.style.left = a.Left + edges.Left;
        });

        root.Query(null, InsetRightClass).ForEach(e =>
        {
            if (Read(e, out var a)) e.style.right = a.Right + edges.Right;
        });

        root.Query(null, InsetBottomClass).ForEach(e =>
        {
            if (Read(e, out var a)) e.style.bottom = a.Bottom + edges.Bottom;
        });

        root.Query(null, GrowLeftClass).ForEach(e =>
        {
            if (Read(e, out var a)) e.style.width = a.Width + edges.Left;
        });

        root.Query(null, GrowRightClass).ForEach(e =>
        {
            if (Read(e, out var a)) e.style.width = a.Width + edges.Right;
        });

        // Clear-cutout push (see ClearLeftClass).
        root.Query(null, ClearLeftClass).ForEach(e =>
        {
            if (Read(e, out var a))
                e.style.left = a.Left + Clearance(edges.Left, a.Left,
                    Content(e, ContentLeft));
        });

        root.Query(null, ClearRightClass).ForEach(e =>
        {
            if (Read(e, out var a))
                e.style.right = a.Right + Clearance(edges.Right, a.Right,
                    Content(e, ContentRight));
        });

        root.Query(null, ClearTopClass).ForEach(e =>
        {
            if (Read(e, out var a))
                e.style.top = a.Top + Clearance(edges.Top, a.Top,
                    Content(e, ContentTop));
        });

        root.Query(null, ClearBottomClass).ForEach(e =>
        {
            if (Read(e, out var a))
                e.style.bottom = a.Bottom + Clearance(edges.Bottom, a.Bottom,
                    Content(e, ContentBottom));
        });
    }

    /// <summary>
    /// How far an element must move away from its edge for its content to clear the cut
    /// by <see cref="ClearGap"/>. Zero where there is no cut or where the element already
    /// clears on this edge.
    /// </summary>
    private static float Clearance(float cutout, float authored, float content)
        => cutout > 0f ? Mathf.Max(0f, cutout + ClearGap - (authored + content)) : 0f;

    /// <summary>An element's content reach, from its custom style properties (0 if unset).</summary>
    private static float Content(VisualElement element, CustomStyleProperty<float> property)
        => element.customStyle.TryGetValue(property, out var value) ? value : 0f;

    /// <summary>
    /// The element's authored inset from its parent's edges.
    /// </summary>
    /// <remarks>
    /// Measured once and cached: the shift writes the same style properties this reads,
    /// so measuring on every pass would feed the shift back into itself. Returns
    /// <c>false</c> while the element has no parent or no size yet.
    /// </remarks>
    private static bool Read(VisualElement element, out Authored authored)
    {
        if (s_Authored.TryGetValue(element, out authored)) return true;

        var self = element.layout;
        var parent = element.hierarchy.parent;
        // An element with no parent or no size yet is skipped, and nothing is cached, so a later
        // pass can still measure it.
        if (parent == null || (self.width <= 0f && self.height <= 0f)) return false;

        authored = new Authored
        {
            Left   = self.x,
            Right  = parent.layout.width  - self.xMax,
            Top    = self.y,
            Bottom = parent.layout.height - self.yMax,
            Width  = self.width
        };
        s_Authored.Add(element, authored);
        return true;
    }

    /// <summary>
    /// The element to pad: the root itself if it is named <see cref="ElementName"/>,
    /// else the first descendant with that name, else <c>null</c>.
    /// </summary>
    private static VisualElement Resolve(VisualElement root)
    {
        if (root == null) return null;
        return root.name == ElementName ? root : root.Q<VisualElement>(ElementName);
    }

    /// <summary>The safe-area element's authored padding, to add the inset to.</summary>
    private class Gutter
    {
        public float Left, Right, Top, Bottom;
    }

    /// <summary>An element's authored offset from its parent's edges, in pixels.</summary>
    private class Authored
    {
        public float Left, Right, Top, Bottom, Width;
    }

    /// <summary>The cut as pixels per side.</summary>
    public struct Edges
    {
        public float Left, Right, Top, Bottom;
    }

    private static readonly object Tracked = new object();

    /// <summary>
    /// One record per element, kept off the element in weak tables so it goes with the
    /// element.
    /// </summary>
    private static readonly ConditionalWeakTable<VisualElement, Authored> s_Authored = new();
    private static readonly ConditionalWeakTable<VisualElement, object>   s_Tracked  = new();
}
