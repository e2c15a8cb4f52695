// Stand-in for the Unity engine (not Unity's code): UnityEngine.FilterMode.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }
}
