// Stand-in for the Unity engine (not Unity's code): UnityEngine.AudioSettings. The audio clock follows the stand-in's
// real-time clock (Time.realtimeSinceStartupAsDouble).
namespace UnityEngine
{
    public static class AudioSettings
    {
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }
}
