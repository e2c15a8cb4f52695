// Stand-in for the Unity engine (not Unity's code): UnityEngine.ColorSpace. Unity's names and numeric values.
namespace UnityEngine
{
    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }
}
