// Stand-in for the Unity engine (not Unity's code): UnityEngine.QualitySettings, state only.
namespace UnityEngine
{
    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;

        public static ColorSpace activeColorSpace
        {
            get { return ColorSpace.Linear; }
        }
    }
}
