// Stand-in for the Unity engine (not Unity's code): UnityEngine.Rendering.RenderQueue. Unity's queue numbers.
namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Background = 1000,
        Geometry = 2000,
        AlphaTest = 2450,
        GeometryLast = 2500,
        Transparent = 3000,
        Overlay = 4000,
    }
}
