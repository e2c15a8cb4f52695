// Stand-in for the Unity engine (not Unity's code): UnityEngine.GUIUtility. A process-local copy buffer (the system clipboard is not used).
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
