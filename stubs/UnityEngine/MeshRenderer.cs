// Stand-in for the Unity engine (not Unity's code): UnityEngine.MeshRenderer (draws nothing).
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
