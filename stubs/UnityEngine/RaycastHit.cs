// Stand-in for the Unity engine (not Unity's code): UnityEngine.RaycastHit.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider hitCollider;
        internal Vector3 hitPoint;
        internal Vector3 hitNormal;
        internal float hitDistance;

        public Collider collider
        {
            get { return hitCollider; }
        }

        /// <summary>
        /// This is always the collider's own transform here; Unity gives the attached Rigidbody's
        /// transform when there is one.
        /// </summary>
        public Transform transform
        {
            get { return hitCollider != null ? hitCollider.transform : null; }
        }

        public Vector3 point
        {
            get { return hitPoint; }
        }

        public Vector3 normal
        {
            get { return hitNormal; }
        }

        public float distance
        {
            get { return hitDistance; }
        }
    }
}
