// Stand-in for the Unity engine (not Unity's code): UnityEngine.Display; its size is the host's StandInPlayerLoop.DisplayWidth/Height.
namespace UnityEngine
{
    public class Display
    {
        private static readonly Display mainDisplay = new Display();

        public static Display main
        {
            get { return mainDisplay; }
        }

        public int systemWidth
        {
            get { return StandInPlayerLoop.DisplayWidth; }
        }

        public int systemHeight
        {
            get { return StandInPlayerLoop.DisplayHeight; }
        }
    }
}
