// Stand-in for the Unity engine (not Unity's code): UnityEngine.SceneManagement.SceneManager. The active scene has the name the
// host sets (StandInPlayerLoop.ActiveSceneName); LoadScene takes effect at the end of the frame (StandInPlayerLoop.EndOfFrame):
// in Single mode the scene's objects are destroyed and the name changes, then StandInPlayerLoop.SceneBuilder builds the
// scene's objects (the stand-in has no scene files).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene(StandInPlayerLoop.ActiveSceneName);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            StandInPlayerLoop.RequestSceneLoad(sceneName, mode);
        }
    }
}
