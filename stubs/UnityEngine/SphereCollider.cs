// Stand-in for the Unity engine (not Unity's code): UnityEngine.SphereCollider.
namespace UnityEngine
{
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        internal Vector3 WorldCenter()
        {
            return transform.TransformPoint(center);
        }

        internal float WorldRadius()
        {
            return radius * MaxAbs(transform.lossyScale);
        }

        internal override Bounds WorldBounds()
        {
            float worldRadius = WorldRadius();
            return new Bounds(WorldCenter(), Vector3.one * (worldRadius * 2f));
        }

        internal override void HandleAttached()
        {
            base.HandleAttached();
            var filter = gameObject.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                var meshBounds = filter.sharedMesh.bounds;
                center = meshBounds.center;
                radius = MaxAbs(meshBounds.extents);
            }
        }
    }
}
