// Stand-in for Unity's IMGUI styling types (UnityEngine.GUIStyle, GUIStyleState, GUISkin, FontStyle,
// TextAnchor, TextClipping): plain holders of the values the plug-in sets; nothing is drawn with them.
namespace UnityEngine
{
    /// <summary>
    /// Plain holders: the recorder reads only a window style's background and whether it is
    /// GUIStyle.none (then no padding or title strip); the enums keep part of Unity's members,
    /// FontStyle lacking BoldAndItalic.
    /// </summary>
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleCenter = 4 }

    public enum TextClipping { Overflow = 0, Clip = 1 }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { textColor = textColor, background = background };
        }
    }

    public sealed class GUIStyle
    {
        private static readonly GUIStyle s_None = new GUIStyle();

        /// <summary>
        /// Unity's parameterless GUIStyle constructor is public; here it is internal.
        /// </summary>
        internal GUIStyle()
        {
            normal = new GUIStyleState { textColor = Color.white };
            onNormal = new GUIStyleState { textColor = Color.white };
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            clipping = other.clipping;
            normal = other.normal.Copy();
            onNormal = other.onNormal.Copy();
        }

        public static GUIStyle none => s_None;

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; }
        public GUIStyleState onNormal { get; }

        // A style named by a string (e.g. BeginVertical("box")) is the skin's style of that name.
        public static implicit operator GUIStyle(string str)
        {
            switch (str)
            {
                case "box": return GUI.skin.box;
                case "button": return GUI.skin.button;
                case "label": return GUI.skin.label;
                case "window": return GUI.skin.window;
                default: return none;
            }
        }
    }

    public sealed class GUISkin
    {
        internal GUISkin()
        {
        }

        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle window { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
    }
}
