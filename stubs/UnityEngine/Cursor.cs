// Stand-in for the Unity engine (not Unity's code): UnityEngine.Cursor, state only.
namespace UnityEngine
{
    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
