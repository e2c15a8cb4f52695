// Stand-in for the Unity engine (not Unity's code): UnityEngine.GUIStyleState. The text colour of a style state.
namespace UnityEngine
{
    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
    }
}
