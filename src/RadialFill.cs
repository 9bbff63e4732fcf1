/*
 * A UI Toolkit element that draws a segmented ring whose filled part follows a 0–1 value. Each
 * property setter clamps its input where needed and asks for a repaint. The Draw callback,
 * registered in the constructor, splits the sweep into equal segments. It strokes each segment in
 * the track colour, then overlays the fill colour up to the value's angle.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A ring of segments that fills along an arc, drawn with <see cref="Painter2D"/>.
///
/// Angles are in degrees: <see cref="StartAngle"/> is where the fill begins and
/// <see cref="Sweep"/> how far it runs. A negative sweep runs the other way.
/// </summary>
[UxmlElement]
public partial class RadialFill : VisualElement
{
    [UxmlAttribute]
    public float Value
    {
        get => _value;
        set
        {
            // Out-of-range values are clamped, and the approximate comparison skips a repaint when
            // the change is negligible.
            value = Mathf.Clamp01(value);
            if (Mathf.Approximately(_value, value)) return;
            _value = value;
            MarkDirtyRepaint();
        }
    }

    [UxmlAttribute]
    public float StartAngle
    {
        get => _startAngle;
        set { _startAngle = value; MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public float Sweep
    {
        get => _sweep;
        set { _sweep = value; MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public float Thickness
    {
        get => _thickness;
        set { _thickness = Mathf.Max(0f, value); MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public int Segments
    {
        get => _segments;
        set { _segments = Mathf.Max(1, value); MarkDirtyRepaint(); }
    }

    /// <summary>Gap between segments, in degrees.</summary>
    [UxmlAttribute]
    public float GapDegrees
    {
        get => _gapDegrees;
        set { _gapDegrees = Mathf.Max(0f, value); MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public Color FillColor
    {
        get => _fillColor;
        set { if (_fillColor == value) return; _fillColor = value; MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public Color TrackColor
    {
        get => _trackColor;
        set { _trackColor = value; MarkDirtyRepaint(); }
    }

    private float _value = 1f;
    private float _startAngle = 90f;
    private float _sweep = -135f;
    private float _thickness = 12f;
    private int _segments = 7;
    private float _gapDegrees = 3f;
    private Color _fillColor = new Color(0.35f, 0.78f, 0.93f);
    private Color _trackColor = new Color(0.1f, 0.1f, 0.13f, 0.8f);

    public RadialFill()
    {
        // Ignores picking, so touches reach what is behind it.
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    private void Draw(MeshGenerationContext ctx)
    {
        float width = contentRect.width, height = contentRect.height;
        if (width < 1f || height < 1f) return;

        // The radius is pulled in by half the thickness because the stroke is centred on the path
        // and would otherwise spill outside the content box. For example, 100×80 with thickness 12
        // gives 40 − 6 = 34.
        float radius = Mathf.Min(width, height) * 0.5f - _thickness * 0.5f;
        if (radius <= 0f || _thickness <= 0f) return;

        Painter2D painter = ctx.painter2D;
        Vector2 centre = new Vector2(width * 0.5f, height * 0.5f);

        painter.lineWidth = _thickness;
        painter.lineCap = LineCap.Butt;

        // With the defaults, a sweep of −135 over 7 segments gives about −19.29° each. The gap
        // takes the sweep's sign so the inset always points into the segment. A lone segment gets
        // no gap.
        float segmentSweep = _sweep / _segments;
        // Each segment is inset by half the gap at both ends.
        float gap = _segments > 1 ? Mathf.Sign(_sweep) * _gapDegrees * 0.5f : 0f;

        // With the defaults and a value of 0.5, the fill ends at 90 + (−135 × 0.5) = 22.5°.
        float fillEnd = _startAngle + _sweep * _value;
        bool clockwise = _sweep >= 0f;

        for (int i = 0; i < _segments; i++)
        {
            float from = _startAngle + segmentSweep * i + gap;
            float to = _startAngle + segmentSweep * (i + 1) - gap;

            Arc(painter, centre, radius, from, to, _trackColor);

            // The fill is cut at the segment's end, using min or max by direction. When the fill
            // stops before this segment begins, any is false and only the track shows.
            float end = clockwise ? Mathf.Min(to, fillEnd) : Mathf.Max(to, fillEnd);
            bool any = clockwise ? end > from : end < from;
            if (any) Arc(painter, centre, radius, from, end, _fillColor);
        }
    }

    private static void Arc(Painter2D painter, Vector2 centre, float radius,
                            float from, float to, Color color)
    {
        if (color.a <= 0f || Mathf.Approximately(from, to)) return;

        painter.strokeColor = color;
        painter.BeginPath();
        // The direction follows the order of the two angles, so a negative sweep is drawn
        // counterclockwise.
        painter.Arc(centre, radius,
                    Angle.Degrees(from), Angle.Degrees(to),
                    to > from ? ArcDirection.Clockwise : ArcDirection.CounterClockwise);
        painter.Stroke();
    }
}
