// Stand-in for the Unity engine (not Unity's code): UnityEngine.MeshCollider. The stand-in's physics uses the mesh's bounds.
namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null)
            {
                return new Bounds(transform.position, Vector3.zero);
            }

            var local = sharedMesh.bounds;
            return LocalBoxToWorld(transform, local.center, local.size);
        }

        internal override void HandleAttached()
        {
            base.HandleAttached();
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter != null)
            {
                sharedMesh = filter.sharedMesh;
            }
        }
    }
}
