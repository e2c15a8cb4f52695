// Stand-in for the Unity engine (not Unity's code): UnityEngine.CameraClearFlags. Unity's names and numeric values.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }
}
