// Stand-in for UI Toolkit's style values (UnityEngine.UIElements): IStyle with the Style* wrappers, Length, Translate/Scale/Rotate, Background, IResolvedStyle and custom style properties.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    public struct Length : IEquatable<Length>
    {
        private enum Mode : byte { Value, Auto, None }

        private readonly float m_Value;
        private readonly LengthUnit m_Unit;
        private readonly Mode m_Mode;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { m_Value = value; m_Unit = unit; m_Mode = Mode.Value; }
        private Length(Mode mode) { m_Value = 0f; m_Unit = LengthUnit.Pixel; m_Mode = mode; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length(Mode.Auto);
        public static Length None() => new Length(Mode.None);

        /// <summary>Pixels, or a percentage of <paramref name="reference"/>; auto and none resolve to 0 (no layout is computed).</summary>
        internal float Resolve(float reference)
        {
            if (m_Mode != Mode.Value) return 0f;
            if (m_Unit == LengthUnit.Pixel) return m_Value;
            return float.IsNaN(reference) ? 0f : reference * m_Value / 100f;
        }

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => m_Value == o.m_Value && m_Unit == o.m_Unit && m_Mode == o.m_Mode;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Unit, m_Mode);
        public override string ToString() => m_Mode == Mode.Auto ? "auto" : m_Mode == Mode.None ? "none"
            : m_Value.ToString(CultureInfo.InvariantCulture) + (m_Unit == LengthUnit.Percent ? "%" : "px");
    }

    public struct Angle : IEquatable<Angle>
    {
        private readonly float m_Value;
        private readonly AngleUnit m_Unit;

        public Angle(float value, AngleUnit unit) { m_Value = value; m_Unit = unit; }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);

        public float ToDegrees() => m_Unit switch
        {
            AngleUnit.Gradian => m_Value * 360f / 400f,
            AngleUnit.Radian => m_Value * Mathf.Rad2Deg,
            AngleUnit.Turn => m_Value * 360f,
            _ => m_Value,
        };

        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle o) => m_Value == o.m_Value && m_Unit == o.m_Unit;
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Unit);
        /// <summary>
        /// Any unit is printed converted to degrees here, so new Angle(1, AngleUnit.Turn) prints
        /// "360deg", unlike Unity, which prints the value in the unit it was given.
        /// </summary>
        public override string ToString() => ToDegrees().ToString(CultureInfo.InvariantCulture) + "deg";
    }

    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y) : this(x, y, 0f) { }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }

        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public bool Equals(Translate o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Translate t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"{x} {y} {z.ToString(CultureInfo.InvariantCulture)}";
    }

    public struct Scale : IEquatable<Scale>
    {
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }

        public Vector3 value { get; set; }

        public bool Equals(Scale o) => value == o.value;
        public override bool Equals(object o) => o is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle) : this(angle, Vector3.forward) { }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }

        public Angle angle { get; set; }
        public Vector3 axis { get; set; }

        public bool Equals(Rotate o) => angle == o.angle && axis == o.axis;
        public override bool Equals(object o) => o is Rotate r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(angle, axis);
        public override string ToString() => angle.ToString();
    }

    public partial struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }

        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public RenderTexture renderTexture { get; set; }
        public static Background FromRenderTexture(RenderTexture t) => new Background { renderTexture = t };

        /// <summary>
        /// Two backgrounds that differ only in renderTexture compare equal and hash alike here,
        /// unlike Unity, whose Background equality also compares the render texture.
        /// </summary>
        public bool Equals(Background o) => texture == o.texture && sprite == o.sprite;
        public override bool Equals(object o) => o is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, sprite);
        public override string ToString() => sprite != null ? sprite.name : texture != null ? texture.name : "none";
    }

    // ── The Style* wrappers: a value, or a keyword (Undefined when nothing is set inline) ──

    public struct StyleLength : IEquatable<StyleLength>
    {
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; }
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object o) => o is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString(CultureInfo.InvariantCulture) : keyword.ToString();
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object o) => o is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public bool Equals(StyleBackground o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleBackground s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public bool Equals(StyleTranslate o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleTranslate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleScale : IEquatable<StyleScale>
    {
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public bool Equals(StyleScale o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleScale s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleRotate : IEquatable<StyleRotate>
    {
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public bool Equals(StyleRotate o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object o) => o is StyleRotate s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>The element's inline style: what code (or a UXML style attribute) sets on it.</summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    /// <summary>Unset properties read as StyleKeyword.Null, as Unity's inline style does.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private const StyleKeyword Unset = StyleKeyword.Null;
        private readonly VisualElement _owner;
        private StyleLength _width = Unset, _height = Unset, _left = Unset, _top = Unset, _right = Unset, _bottom = Unset, _pl = Unset, _pr = Unset, _pt = Unset, _pb = Unset;
        private StyleFloat _opacity = Unset;
        private StyleEnum<DisplayStyle> _display = Unset;
        private StyleEnum<Visibility> _visibility = Unset;
        private StyleTranslate _translate = Unset;
        private StyleScale _scale = Unset;
        private StyleRotate _rotate = Unset;
        private StyleBackground _background = Unset;

        internal InlineStyle(VisualElement owner) { _owner = owner; }

        private T Set<T>(T value) { _owner.MarkDirtyRepaint(); return value; }

        public StyleLength width { get => _width; set => _width = Set(value); }
        public StyleLength height { get => _height; set => _height = Set(value); }
        public StyleLength left { get => _left; set => _left = Set(value); }
        public StyleLength top { get => _top; set => _top = Set(value); }
        public StyleLength right { get => _right; set => _right = Set(value); }
        public StyleLength bottom { get => _bottom; set => _bottom = Set(value); }
        public StyleLength paddingLeft { get => _pl; set => _pl = Set(value); }
        public StyleLength paddingRight { get => _pr; set => _pr = Set(value); }
        public StyleLength paddingTop { get => _pt; set => _pt = Set(value); }
        public StyleLength paddingBottom { get => _pb; set => _pb = Set(value); }
        public StyleFloat opacity { get => _opacity; set => _opacity = Set(value); }
        public StyleEnum<DisplayStyle> display { get => _display; set => _display = Set(value); }
        public StyleEnum<Visibility> visibility { get => _visibility; set => _visibility = Set(value); }
        public StyleTranslate translate { get => _translate; set => _translate = Set(value); }
        public StyleScale scale { get => _scale; set => _scale = Set(value); }
        public StyleRotate rotate { get => _rotate; set => _rotate = Set(value); }
        public StyleBackground backgroundImage { get => _background; set => _background = Set(value); }

        /// <summary>A value is set (Undefined is "the value field holds it"); Null, Initial, Auto and None are not pixel values.</summary>
        internal static bool IsSet(StyleKeyword k) => k == StyleKeyword.Undefined;
    }

    /// <summary>The element's final values: inline style where set, else the initial values (layout sizes are 0 unless style sets them).</summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float opacity { get; }
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        float paddingBottom { get; }
        Vector3 translate { get; }
    }

    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }

        private IStyle S => _e.style;
        private float Pad(StyleLength l) => InlineStyle.IsSet(l.keyword) ? l.value.Resolve(_e.ParentWidth()) : 0f;

        public float width => _e.layout.width;
        public float opacity => InlineStyle.IsSet(S.opacity.keyword) ? Mathf.Clamp01(S.opacity.value) : 1f;
        public DisplayStyle display => InlineStyle.IsSet(S.display.keyword) ? S.display.value : DisplayStyle.Flex;

        // Visibility is inherited, as in USS.
        public Visibility visibility
        {
            get
            {
                for (var e = _e; e != null; e = e.hierarchy.parent)
                    if (InlineStyle.IsSet(e.style.visibility.keyword)) return e.style.visibility.value;
                return Visibility.Visible;
            }
        }

        public float paddingLeft => Pad(S.paddingLeft);
        public float paddingRight => Pad(S.paddingRight);
        public float paddingTop => Pad(S.paddingTop);
        public float paddingBottom => Pad(S.paddingBottom);

        public Vector3 translate
        {
            get
            {
                if (!InlineStyle.IsSet(S.translate.keyword)) return Vector3.zero;
                var t = S.translate.value;
                var l = _e.layout;
                return new Vector3(t.x.Resolve(l.width), t.y.Resolve(l.height), t.z);
            }
        }
    }

    // ── Custom style properties (--name in USS). There is no USS here: nothing resolves unless something sets a value. ──

    public struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>>
    {
        public CustomStyleProperty(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName) || !propertyName.StartsWith("--"))
                throw new ArgumentException($"Custom style property \"{propertyName}\" must start with \"--\" prefix.");
            name = propertyName;
        }

        public string name { get; }
        public bool Equals(CustomStyleProperty<T> o) => name == o.name;
        public override bool Equals(object o) => o is CustomStyleProperty<T> p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<Texture2D> property, out Texture2D value);
        bool TryGetValue(CustomStyleProperty<Sprite> property, out Sprite value);
    }

    internal sealed class CustomStyleData : ICustomStyle
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        private bool Get<T>(string name, out T value)
        {
            if (name != null && Values.TryGetValue(name, out var v) && v is T t) { value = t; return true; }
            value = default;
            return false;
        }

        public bool TryGetValue(CustomStyleProperty<float> p, out float value) => Get(p.name, out value);
        public bool TryGetValue(CustomStyleProperty<Color> p, out Color value) => Get(p.name, out value);
        public bool TryGetValue(CustomStyleProperty<Texture2D> p, out Texture2D value) => Get(p.name, out value);
        public bool TryGetValue(CustomStyleProperty<Sprite> p, out Sprite value) => Get(p.name, out value);
    }

    /// <summary>A style sheet asset: kept by name on the elements it is added to; its rules are not applied (there is no USS here).</summary>
    public partial class StyleSheet : ScriptableObject { }

    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement _e;
        internal VisualElementStyleSheetSet(VisualElement e) { _e = e; }

        private List<StyleSheet> List => _e.styleSheetList ??= new List<StyleSheet>();
        public int count => _e.styleSheetList?.Count ?? 0;
        public StyleSheet this[int index] => List[index];
        public void Add(StyleSheet styleSheet) { if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet)); if (!List.Contains(styleSheet)) List.Add(styleSheet); }
    }
}
