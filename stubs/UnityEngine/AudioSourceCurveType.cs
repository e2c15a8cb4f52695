// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioSourceCurveType. Unity's names and numeric values.
namespace UnityEngine
{
    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3,
    }
}
