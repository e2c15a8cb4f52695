// Stand-in for the Unity engine (not Unity's code): UnityEngine.FindObjectsInactive.
namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }
}
