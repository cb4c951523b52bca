// Stand-in for the game engine's text package, written from the mod's calls; not the real thing.
// Text keeps what is set on it; preferred sizes come from the text's visible length and the font size.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right, Top }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public partial class TMP_FontAsset : UnityEngine.Object { }

    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        /// <summary>Average glyph advance and line height, as fractions of the font size.</summary>
        private const float GlyphWidth = 0.5f, LineHeight = 1.2f;
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public bool enableWordWrapping { get; set; } = true;

        /// <summary>Width and height the given text takes unwrapped: the widest line's visible
        /// characters (rich-text tags dropped) times half the font size, by 1.2 font sizes a line.</summary>
        public Vector2 GetPreferredValues(string text)
        {
            var lines = Tags.Replace(text ?? "", "").Split('\n');
            int widest = 0;
            foreach (var l in lines) widest = Math.Max(widest, l.Length);
            float bold = (fontStyle & FontStyles.Bold) != 0 ? 1.1f : 1f;
            return new Vector2(widest * fontSize * GlyphWidth * bold, lines.Length * fontSize * LineHeight);
        }
        public Vector2 GetPreferredValues() => GetPreferredValues(text);
        public float preferredWidth => GetPreferredValues().x;
    }
}
