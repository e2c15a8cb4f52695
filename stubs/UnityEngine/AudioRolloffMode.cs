// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioRolloffMode. Unity's names and numeric values.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }
}
