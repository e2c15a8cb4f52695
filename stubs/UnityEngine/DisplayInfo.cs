// Stand-in for the Unity engine (not Unity's code): UnityEngine.DisplayInfo.
namespace UnityEngine
{
    public struct DisplayInfo
    {
        public int width;
        public int height;
        public string name;
    }
}
