// Stand-in for the Unity engine (not Unity's code): UnityEngine.MeshFilter, the mesh a renderer would draw.
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
