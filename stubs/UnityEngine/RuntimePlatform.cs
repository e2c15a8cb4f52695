// Stand-in for the Unity engine (not Unity's code): UnityEngine.RuntimePlatform (desktop values, as Unity numbers them).
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }
}
