// Stand-in for the Unity engine (not Unity's code): UnityEngine.ScaleMode. Unity's names and numeric values.
namespace UnityEngine
{
    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }
}
