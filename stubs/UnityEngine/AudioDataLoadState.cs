// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioDataLoadState. Unity's names and numeric values.
namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3,
    }
}
