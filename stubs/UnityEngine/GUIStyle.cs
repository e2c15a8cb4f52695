// Stand-in for the Unity engine (not Unity's code): UnityEngine.GUIStyle. Style values are stored; nothing is painted.
namespace UnityEngine
{
    public sealed class GUIStyle
    {
        private static GUIStyle s_None;

        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only the name, font size and style, alignment, word wrap and the normal and hover
        /// text colours, whereas Unity's copy constructor copies the whole style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            hover = new GUIStyleState { textColor = other.hover.textColor };
        }

        public static GUIStyle none => s_None ??= new GUIStyle { name = "none" };

        public string name { get; set; } = string.Empty;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
    }
}
