// Stand-in for the Unity engine (not Unity's code): UnityEngine.PrimitiveType. Unity's names and numeric values.
namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5,
    }
}
