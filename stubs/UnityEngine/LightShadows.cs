// Stand-in for the Unity engine (not Unity's code): UnityEngine.LightShadows.
namespace UnityEngine
{
    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }
}
