// Stand-in for the Unity engine (not Unity's code): UnityEngine.FindObjectsSortMode.
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }
}
