/*
 * Draws a glow along each edge of the element that fades from opaque at the edge to transparent
 * inward. Four strips are drawn as quads, and the GPU blends the vertex tints across each one.
 * Setting either attribute schedules a repaint, which reruns Draw through generateVisualContent.
 */
using UnityEngine;
using UnityEngine.UIElements;

[UxmlElement]
public partial class EdgeGlow : VisualElement
{
    [UxmlAttribute]
    public Color GlowColor
    {
        get => _glowColor;
        set { _glowColor = value; MarkDirtyRepaint(); }
    }

    [UxmlAttribute]
    public float Depth
    {
        get => _depth;
        // A negative depth becomes zero, and Draw then draws nothing.
        set { _depth = Mathf.Max(0f, value); MarkDirtyRepaint(); }
    }

    private Color _glowColor = new Color(0.95f, 0.38f, 0.16f, 0.7f);
    private float _depth = 120f;

    public EdgeGlow()
    {
        // The element never takes pointer hits, so it can overlay other elements without blocking
        // their input.
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
    }

    private void Draw(MeshGenerationContext ctx)
    {
        var w = contentRect.width;
        var h = contentRect.height;
        if (w < 1f || h < 1f || _depth <= 0f) return;

        // Depth is capped at half the shorter side so opposite strips stop at the center; e.g.
        // 300×100 with depth 120 gives d = 50.
        var d = Mathf.Min(_depth, Mathf.Min(w, h) * 0.5f);

        Color32 opaque = _glowColor;
        // The same RGB with zero alpha makes the blend fade only opacity and not hue.
        Color32 clear = new Color(_glowColor.r, _glowColor.g, _glowColor.b, 0f);

        // Four quads need 4 vertices and 6 indices each, so 16 and 24.
        var mesh = ctx.Allocate(16, 24);
        ushort next = 0;

        // top strip
        Quad(mesh, ref next,
            new Vector2(0, 0), new Vector2(w, 0), new Vector2(w, d), new Vector2(0, d),
            opaque, opaque, clear, clear);

        // bottom strip
        Quad(mesh, ref next,
            new Vector2(0, h - d), new Vector2(w, h - d), new Vector2(w, h), new Vector2(0, h),
            clear, clear, opaque, opaque);

        // left strip
        Quad(mesh, ref next,
            new Vector2(0, 0), new Vector2(d, 0), new Vector2(d, h), new Vector2(0, h),
            opaque, clear, clear, opaque);

        // right strip
        Quad(mesh, ref next,
            new Vector2(w - d, 0), new Vector2(w, 0), new Vector2(w, h), new Vector2(w - d, h),
            clear, opaque, opaque, clear);
    }

    /// <summary>
    /// Triangles (0,1,2) and (0,2,3) are offset by next, and next advances by 4 so each later quad
    /// indexes its own vertices.
    /// </summary>
    private static void Quad(MeshWriteData mesh, ref ushort next,
        Vector2 topLeft, Vector2 topRight, Vector2 bottomRight, Vector2 bottomLeft,
        Color32 topLeftColor, Color32 topRightColor, Color32 bottomRightColor, Color32 bottomLeftColor)
    {
        mesh.SetNextVertex(new Vertex { position = new Vector3(topLeft.x, topLeft.y, Vertex.nearZ), tint = topLeftColor });
        mesh.SetNextVertex(new Vertex { position = new Vector3(topRight.x, topRight.y, Vertex.nearZ), tint = topRightColor });
        mesh.SetNextVertex(new Vertex { position = new Vector3(bottomRight.x, bottomRight.y, Vertex.nearZ), tint = bottomRightColor });
        mesh.SetNextVertex(new Vertex { position = new Vector3(bottomLeft.x, bottomLeft.y, Vertex.nearZ), tint = bottomLeftColor });

        mesh.SetNextIndex(next); mesh.SetNextIndex((ushort)(next + 1)); mesh.SetNextIndex((ushort)(next + 2));
        mesh.SetNextIndex(next); mesh.SetNextIndex((ushort)(next + 2)); mesh.SetNextIndex((ushort)(next + 3));
        next = (ushort)(next + 4);
    }
}
