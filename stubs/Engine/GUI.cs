// Stand-in for the game engine's immediate-mode GUI, written from the mod's calls; not the real thing.
// Styles and the tint keep their values; drawing draws nothing.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public partial class GUIStyle
    {
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        /// <summary>A copy of another style (its state copied too).</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static partial class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void DrawTexture(Rect position, Texture2D image) { }
    }
}
