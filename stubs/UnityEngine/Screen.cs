// Stand-in for the Unity engine (not Unity's code): UnityEngine.Screen. The size is the host's StandInPlayerLoop.ScreenWidth/Height;
// SetResolution changes it.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width
        {
            get { return StandInPlayerLoop.ScreenWidth; }
        }

        public static int height
        {
            get { return StandInPlayerLoop.ScreenHeight; }
        }

        public static DisplayInfo mainWindowDisplayInfo
        {
            get { return new DisplayInfo { width = StandInPlayerLoop.DisplayWidth, height = StandInPlayerLoop.DisplayHeight }; }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            StandInPlayerLoop.ScreenWidth = width;
            StandInPlayerLoop.ScreenHeight = height;
        }
    }
}
