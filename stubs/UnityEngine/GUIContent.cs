// Stand-in for the Unity engine (not Unity's code): UnityEngine.GUIContent. The text of a control.
namespace UnityEngine
{
    public class GUIContent
    {
        private static readonly GUIContent s_None = new GUIContent(string.Empty);

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public static GUIContent none => s_None;

        public string text { get; set; } = string.Empty;
    }
}
