// Stand-in for the Unity engine (not Unity's code): UnityEngine.TextureFormat. Only the format the code creates
// (RGBA32, 4 bytes a texel, Unity's numeric value).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }
}
