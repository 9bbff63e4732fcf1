using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The ring the waypoint sits inside. It is drawn as a strip of triangles between an
/// inner and an outer circle, textured with a mask and tinted with three colours that
/// blend one into the next around the ring.
///
/// The mask, the three colours and the spin speed come from custom style properties.
/// Going through <see cref="MeshWriteData"/> rather than <see cref="Painter2D"/> lets
/// the mask be passed as the mesh's texture.
/// </summary>
public class WaypointRing : VisualElement
{
    static readonly CustomStyleProperty<Texture2D> MaskProperty =
        new CustomStyleProperty<Texture2D>("--ring-mask");

    /// <summary>
    /// Both properties share the name "--ring-mask", so the style can give the mask as either a
    /// texture or a sprite. The texture is tried first.
    /// </summary>
    static readonly CustomStyleProperty<Sprite> MaskSpriteProperty =
        new CustomStyleProperty<Sprite>("--ring-mask");

    static readonly CustomStyleProperty<Color> ColorAProperty =
        new CustomStyleProperty<Color>("--ring-color-a");

    static readonly CustomStyleProperty<Color> ColorBProperty =
        new CustomStyleProperty<Color>("--ring-color-b");

    static readonly CustomStyleProperty<Color> ColorCProperty =
        new CustomStyleProperty<Color>("--ring-color-c");

    static readonly CustomStyleProperty<float> SpeedProperty =
        new CustomStyleProperty<float>("--ring-speed");

    /// <summary>
    /// 64 segments give 130 vertices and 384 indices. Indices are ushort, so the vertex count has
    /// to stay below 65536.
    /// </summary>
    const int Segments = 64;

    // The inner edge of the band, as a fraction of the outer radius.
    const float InnerRadius = 0.8f;

    Texture2D _mask;
    Color _colorA = new Color(1f, 0.4862745f, 0.15294118f);
    Color _colorB = new Color(1f, 0.77254903f, 0.14901961f);
    Color _colorC = new Color(0f, 0.81568635f, 0.77647066f);
    float _speed = 0.5f;
    /// <summary>
    /// The ring's turn as a fraction of a full turn, kept in 0..1 so it never grows without bound.
    /// </summary>
    float _turn;

    public WaypointRing()
    {
        pickingMode = PickingMode.Ignore;

        RegisterCallback<CustomStyleResolvedEvent>(OnStylesResolved);
        generateVisualContent += Draw;
    }

    /// <summary>Turns the ring by the elapsed time times the styled speed.</summary>
    public void Spin(float seconds)
    {
        // At the default speed of 0.5, two seconds make one full turn. A negative speed turns the
        // other way.
        _turn = Mathf.Repeat(_turn + seconds * _speed, 1f);
        style.rotate = new StyleRotate(new Rotate(Angle.Degrees(_turn * 360f)));
    }

    void OnStylesResolved(CustomStyleResolvedEvent evt)
    {
        if (evt.customStyle.TryGetValue(MaskProperty, out var texture))
            _mask = texture;
        else if (evt.customStyle.TryGetValue(MaskSpriteProperty, out var sprite) && sprite != null)
            _mask = sprite.texture;

        if (evt.customStyle.TryGetValue(ColorAProperty, out var colorA)) _colorA = colorA;
        if (evt.customStyle.TryGetValue(ColorBProperty, out var colorB)) _colorB = colorB;
        if (evt.customStyle.TryGetValue(ColorCProperty, out var colorC)) _colorC = colorC;
        // Properties missing from the style keep their last value, or the defaults above.
        if (evt.customStyle.TryGetValue(SpeedProperty, out var speed)) _speed = speed;

        // The tints and the mask are baked into the mesh, so the mesh has to be drawn again to
        // show them.
        MarkDirtyRepaint();
    }

    void Draw(MeshGenerationContext context)
    {
        Vector2 size = contentRect.size;
        if (size.x < 1f || size.y < 1f)
            return;

        // Two vertices per radius, one on the inner circle and one on the outer.
        MeshWriteData mesh = context.Allocate(Segments * 2 + 2, Segments * 6, _mask);
        // Allocation can come back empty, and then no vertices may be written.
        if (mesh.vertexCount == 0)
            return;

        Vector2 half = size * 0.5f;

        // One radius more than there are segments, so the last pair closes the
        // circle on top of the first.
        for (int i = 0; i <= Segments; i++)
        {
            float angle = i * Mathf.PI * 2f / Segments;
            Vector2 unit = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            Color tint = ColourAt(angle);

            mesh.SetNextVertex(Point(unit * InnerRadius, half, tint));
            mesh.SetNextVertex(Point(unit, half, tint));
        }

        for (int i = 0; i < Segments; i++)
        {
            // Vertex 2i is inner and 2i+1 is outer. Each segment makes two triangles from its pair
            // and the next pair.
            var inner = (ushort)(i * 2);
            var outer = (ushort)(i * 2 + 1);
            var nextInner = (ushort)(i * 2 + 2);
            var nextOuter = (ushort)(i * 2 + 3);

            mesh.SetNextIndex(inner);
            mesh.SetNextIndex(outer);
            mesh.SetNextIndex(nextOuter);

            mesh.SetNextIndex(inner);
            mesh.SetNextIndex(nextOuter);
            mesh.SetNextIndex(nextInner);
        }
    }

    /// <summary>
    /// Maps a unit circle onto the element's full box, so a box that is not square draws an
    /// ellipse.
    /// </summary>
    static Vertex Point(Vector2 unit, Vector2 half, Color32 tint) => new Vertex
    {
        position = new Vector3(half.x + unit.x * half.x, half.y + unit.y * half.y, Vertex.nearZ),

        // The mask spans the element's square, flipped vertically.
        uv = new Vector2(0.5f + unit.x * 0.5f, 0.5f - unit.y * 0.5f),

        tint = tint
    };

    Color ColourAt(float angle)
    {
        // The colours run against the angle, starting half a turn on.
        float sweep = Mathf.Repeat(-angle / (Mathf.PI * 2f) + 0.5f, 1f);
        float third = sweep * 3f;

        Color colour = Color.Lerp(_colorA, _colorB, Mathf.Clamp01(third));
        colour = Color.Lerp(colour, _colorC, Mathf.Clamp01(third - 1f));
        colour = Color.Lerp(colour, _colorA, Mathf.Clamp01(third - 2f));
        // Alpha is forced to 1, so only the mask controls how see-through the ring is.
        colour.a = 1f;

        return colour;
    }
}
