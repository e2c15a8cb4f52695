// Stand-in for the Unity engine (not Unity's code): UnityEngine.Rendering.IndexFormat.
namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}
