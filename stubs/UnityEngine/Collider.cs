// Stand-in for the Unity engine (not Unity's code): UnityEngine.Collider. The stand-in's physics treats a collider as its
// world-space axis-aligned bounds (spheres as spheres); see Physics.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>
        /// Computed even when the collider is disabled or its GameObject is inactive, whereas Unity
        /// gives an empty box then.
        /// </summary>
        public Bounds bounds
        {
            get { return WorldBounds(); }
        }

        public Vector3 ClosestPoint(Vector3 position)
        {
            if (this is SphereCollider sphere)
            {
                var center = sphere.WorldCenter();
                var offset = position - center;
                float radius = sphere.WorldRadius();
                return offset.sqrMagnitude <= radius * radius ? position : center + offset.normalized * radius;
            }

            return WorldBounds().ClosestPoint(position);
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!IsQueryable)
            {
                return false;
            }

            return Physics.CastAgainst(this, ray.origin, ray.direction.normalized, 0f, maxDistance, out hitInfo);
        }

        // ---- stand-in internals ----

        internal bool IsQueryable
        {
            get { return enabled && !isDestroyed && gameObject != null && gameObject.activeInHierarchy; }
        }

        // World-space bounds; the subclasses give their shapes.
        internal virtual Bounds WorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        internal override void HandleAttached()
        {
            Physics.Register(this);
        }

        internal override void HandleDestroying()
        {
            Physics.Unregister(this);
        }

        // The world axis-aligned box around a local box of the transform.
        internal static Bounds LocalBoxToWorld(Transform transform, Vector3 center, Vector3 size)
        {
            var half = size * 0.5f;
            var world = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                var local = new Vector3(
                    center.x + ((corner & 1) == 0 ? -half.x : half.x),
                    center.y + ((corner & 2) == 0 ? -half.y : half.y),
                    center.z + ((corner & 4) == 0 ? -half.z : half.z));
                world.Encapsulate(transform.TransformPoint(local));
            }

            return world;
        }

        internal static float MaxAbs(Vector3 scale)
        {
            return Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        }
    }
}
