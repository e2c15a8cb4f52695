// Stand-in for the Unity engine (not Unity's code): UnityEngine.LightType.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Rectangle = 3,
        Disc = 4
    }
}
