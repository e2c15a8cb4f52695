// Stand-in for the Unity engine (not Unity's code): UnityEngine.GUISkin. The styles GUI controls default to.
namespace UnityEngine
{
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
    }
}
