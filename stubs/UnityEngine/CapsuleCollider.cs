// Stand-in for the Unity engine (not Unity's code): UnityEngine.CapsuleCollider (what CreatePrimitive gives a cylinder).
// The stand-in's physics uses its bounds.
namespace UnityEngine
{
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        // 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;

        internal override Bounds WorldBounds()
        {
            float along = Mathf.Max(height, radius * 2f);
            var size = new Vector3(radius * 2f, radius * 2f, radius * 2f);
            if (direction == 0)
            {
                size.x = along;
            }
            else if (direction == 2)
            {
                size.z = along;
            }
            else
            {
                size.y = along;
            }

            return LocalBoxToWorld(transform, center, size);
        }
    }
}
