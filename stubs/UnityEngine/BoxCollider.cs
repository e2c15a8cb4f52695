// Stand-in for the Unity engine (not Unity's code): UnityEngine.BoxCollider. Added to an object with a mesh, it takes the
// mesh's bounds, as Unity does.
namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds()
        {
            return LocalBoxToWorld(transform, center, size);
        }

        internal override void HandleAttached()
        {
            base.HandleAttached();
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                var meshBounds = filter.sharedMesh.bounds;
                center = meshBounds.center;
                size = meshBounds.size;
            }
        }
    }
}
