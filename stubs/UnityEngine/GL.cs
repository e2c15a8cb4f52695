// Stand-in for the Unity engine (not Unity's code): UnityEngine.GL. Render state only; nothing is drawn.
namespace UnityEngine
{
    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }
}
