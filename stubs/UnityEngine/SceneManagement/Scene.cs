// Stand-in for the Unity engine (not Unity's code): UnityEngine.SceneManagement.Scene; the stand-in has one scene at a time,
// known by its name.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly string sceneName;

        internal Scene(string name)
        {
            sceneName = name;
        }

        public string name
        {
            get { return sceneName; }
        }
    }
}
