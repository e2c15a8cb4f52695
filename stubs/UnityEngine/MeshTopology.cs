// Stand-in for the Unity engine (not Unity's code): UnityEngine.MeshTopology. Unity's names and numeric values.
namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5,
    }
}
