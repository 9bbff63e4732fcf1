/*
 * Paints a microphone with Painter2D on each repaint: a filled capsule, then a stroked cradle arc
 * and stand, and, only while muted, a slash over them. The three UXML attributes set fields that
 * Draw reads, and each setter marks the element for repaint so the change shows on the next frame.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A microphone icon drawn with vectors. When muted, a diagonal slash is drawn through
/// it. Muted by default.
/// </summary>
[UxmlElement]
public partial class VoiceIcon : VisualElement
{
    [UxmlAttribute]
    public bool Muted
    {
        get => _muted;
        set
        {
            // Setting the same mute state again returns early and skips the repaint, whereas the
            // colour setters repaint on every set.
            if (_muted == value)
                return;
            _muted = value;
            MarkDirtyRepaint();
        }
    }

    [UxmlAttribute]
    public Color IconColor
    {
        get => _iconColor;
        set
        {
            _iconColor = value;
            MarkDirtyRepaint();
        }
    }

    [UxmlAttribute]
    public Color MutedColor
    {
        get => _mutedColor;
        set
        {
            _mutedColor = value;
            MarkDirtyRepaint();
        }
    }

    bool _muted = true;
    Color _iconColor = new Color(0.900f, 0.920f, 0.950f);

    Color _mutedColor = new Color(0.950f, 0.330f, 0.300f);

    public VoiceIcon()
    {
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    // The icon always fits inside the largest square the element holds, so no size is
    // baked into the markup.
    void Draw(MeshGenerationContext ctx)
    {
        float width = contentRect.width;
        float height = contentRect.height;
        // Below one pixel in either direction nothing is drawn.
        if (width < 1f || height < 1f)
            return;

        // A 100 by 60 box gives size 60, cx 50 and top 0, while a 60 by 100 box gives size 60, cx
        // 30 and top 20, which centres the square vertically.
        float size = Mathf.Min(width, height);
        float cx = width * 0.5f;
        float top = (height - size) * 0.5f;
        var painter = ctx.painter2D;

        painter.fillColor = _iconColor;
        painter.strokeColor = _iconColor;
        painter.lineWidth = size * 0.09f;
        painter.lineCap = LineCap.Round;

        float bodyWidth = size * 0.36f;
        float bodyHeight = size * 0.54f;
        float bodyRadius = bodyWidth * 0.5f;
        float bodyTop = top + size * 0.02f;
        float bodyLeft = cx - bodyRadius;

        // The capsule, as two half circles and two sides.
        painter.BeginPath();
        painter.MoveTo(new Vector2(bodyLeft, bodyTop + bodyRadius));
        // With y running down, the sweep from 180 to 360 degrees passes over the top of the
        // circle, and the later sweep from 0 to 180 passes under the bottom.
        painter.Arc(new Vector2(cx, bodyTop + bodyRadius), bodyRadius, Angle.Degrees(180f), Angle.Degrees(360f));
        painter.LineTo(new Vector2(bodyLeft + bodyWidth, bodyTop + bodyHeight - bodyRadius));
        painter.Arc(new Vector2(cx, bodyTop + bodyHeight - bodyRadius), bodyRadius, Angle.Degrees(0f), Angle.Degrees(180f));
        painter.ClosePath();
        painter.Fill();

        // The cradle and the stand under it.
        painter.BeginPath();
        // This lower half circle ends its sides at 0.42 plus 0.30, which is 0.72 of the size, and
        // that is where the stand's upright begins.
        painter.Arc(new Vector2(cx, top + size * 0.42f), size * 0.30f, Angle.Degrees(0f), Angle.Degrees(180f));
        painter.Stroke();

        painter.BeginPath();
        painter.MoveTo(new Vector2(cx, top + size * 0.72f));
        painter.LineTo(new Vector2(cx, top + size * 0.90f));
        painter.MoveTo(new Vector2(cx - size * 0.18f, top + size * 0.92f));
        painter.LineTo(new Vector2(cx + size * 0.18f, top + size * 0.92f));
        painter.Stroke();

        if (!_muted)
            return;

        // The slash is drawn last, so it lies on top of the microphone, running from near the
        // square's top left to near its bottom right with a slightly wider line.
        painter.strokeColor = _mutedColor;
        painter.lineWidth = size * 0.10f;
        painter.BeginPath();
        painter.MoveTo(new Vector2(cx - size * 0.40f, top + size * 0.06f));
        painter.LineTo(new Vector2(cx + size * 0.40f, top + size * 0.94f));
        painter.Stroke();
    }
}
