// Stand-in for the Unity engine (not Unity's code): UnityEngine.Space.
namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }
}
