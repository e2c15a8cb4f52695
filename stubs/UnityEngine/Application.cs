// Stand-in for the Unity engine (not Unity's code): UnityEngine.Application. Paths and flags come from the host's
// StandInPlayerLoop settings; Quit records the request there.
namespace UnityEngine
{
    /// <summary>
    /// Serves Unity's Application members from settings that the host's Main fills before the first
    /// scene; Quit only sets the flag whose check ends the host's frame loop.
    /// </summary>
    public static class Application
    {
        public static bool isPlaying
        {
            get { return StandInPlayerLoop.IsPlaying; }
        }

        public static bool isEditor
        {
            get { return StandInPlayerLoop.IsEditor; }
        }

        public static bool isBatchMode
        {
            get { return StandInPlayerLoop.IsBatchMode; }
        }

        public static bool isFocused
        {
            get { return StandInPlayerLoop.IsFocused; }
        }

        public static string dataPath
        {
            get { return StandInPlayerLoop.DataPath; }
        }

        public static string streamingAssetsPath
        {
            get { return StandInPlayerLoop.StreamingAssetsPath; }
        }

        public static string persistentDataPath
        {
            get { return StandInPlayerLoop.PersistentDataPath; }
        }

        public static string temporaryCachePath
        {
            get { return StandInPlayerLoop.TemporaryCachePath; }
        }

        public static RuntimePlatform platform
        {
            get { return StandInPlayerLoop.Platform; }
        }

        public static int targetFrameRate { get; set; } = -1;

        public static void Quit()
        {
            StandInPlayerLoop.QuitRequested = true;
        }
    }
}
