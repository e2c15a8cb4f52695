// Stand-in for the Unity engine (not Unity's code): UnityEngine.FogMode. Unity's names and numeric values.
namespace UnityEngine
{
    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3,
    }
}
