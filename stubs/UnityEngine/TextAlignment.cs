// Stand-in for the Unity engine (not Unity's code): UnityEngine.TextAlignment. Unity's names and numeric values.
namespace UnityEngine
{
    public enum TextAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2,
    }
}
