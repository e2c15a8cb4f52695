// Stand-in for the Unity engine (not Unity's code): UnityEngine.FullScreenMode. Unity's names and numeric values.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }
}
