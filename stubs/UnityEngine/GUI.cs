// Stand-in for the Unity engine (not Unity's code): UnityEngine.GUI. Immediate-mode GUI with no painting. Controls return
// "not clicked"/the value passed in, except GUI.Button, which returns true for a MouseUp event inside
// its rect (a MouseDown inside it is used up and returns false), as Unity's button does. Rects are hit-tested
// in GUI coordinates (top-left origin) relative to the enclosing BeginGroup/BeginArea/Window.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_Skin;
        private static readonly Stack<Vector2> s_Offsets = new Stack<Vector2>();

        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        public static GUISkin skin
        {
            get => s_Skin == null ? s_Skin = new GUISkin() : s_Skin;
            set => s_Skin = value;
        }

        internal static Vector2 Offset => s_Offsets.Count > 0 ? s_Offsets.Peek() : Vector2.zero;

        internal static void PushOffset(Rect rect) => s_Offsets.Push(Offset + rect.position);

        internal static void PopOffset()
        {
            if (s_Offsets.Count > 0) s_Offsets.Pop();
        }

        internal static bool DoButton(Rect position)
        {
            var e = Event.current;
            if (e == null || !enabled || !position.Contains(e.mousePosition - Offset)) return false;
            if (e.type == EventType.MouseDown)
            {
                e.Use();
                return false;
            }
            if (e.type == EventType.MouseUp)
            {
                e.Use();
                return true;
            }
            return false;
        }

        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        public static void Box(Rect position, GUIContent content)
        {
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
        }

        public static bool Button(Rect position, string text) => DoButton(position);

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position);

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
        }

        public static void BeginGroup(Rect position) => PushOffset(position);

        public static void EndGroup() => PopOffset();

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;

        public static void DragWindow(Rect position)
        {
        }

        /// <summary>Runs the window function at once, inside the window's rect, and returns the rect unchanged.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            PushOffset(clientRect);
            try
            {
                func?.Invoke(id);
            }
            finally
            {
                PopOffset();
            }
            return clientRect;
        }
    }
}
