// Stand-in for TextMeshPro's text components: TMP_Text and TextMeshProUGUI keep their text and settings, the font asset is a named placeholder. Nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// This stub has only the nine basic positions, while TextMeshPro's enum also has justified,
    /// flush, geometry-aligned, baseline, midline and capline values.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    /// <summary>A font asset: a blank, named placeholder (there is no glyph data here).</summary>
    public class TMP_FontAsset : ScriptableObject { }

    /// <summary>Keeps its text (as set, tags included), font, size, style, alignment, wrapping, overflow and outline.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] private TMP_FontAsset m_fontAsset;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private float m_fontSizeMin = 18f;
        [SerializeField] private float m_fontSizeMax = 72f;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private float m_outlineWidth;
        [SerializeField] private Color32 m_outlineColor = new Color32(0, 0, 0, 255);

        /// <summary>
        /// The setter in this stub only stores the string, while TextMeshPro also marks the layout
        /// and mesh dirty so the text is regenerated.
        /// </summary>
        public virtual string text
        {
            get => m_text;
            set => m_text = value;
        }

        public void SetText(string sourceText) => text = sourceText;

        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public float fontSizeMin { get => m_fontSizeMin; set => m_fontSizeMin = value; }
        public float fontSizeMax { get => m_fontSizeMax; set => m_fontSizeMax = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => m_TextWrappingMode = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public float outlineWidth { get => m_outlineWidth; set => m_outlineWidth = value; }
        public Color32 outlineColor { get => m_outlineColor; set => m_outlineColor = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
