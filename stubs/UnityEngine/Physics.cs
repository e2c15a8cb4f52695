// Stand-in for the Unity engine (not Unity's code): UnityEngine.Physics in its plainest working form. Rays, sphere casts and
// overlaps test each enabled collider's world bounds (axis-aligned boxes; spheres as spheres). As in Unity, a cast does not
// hit a collider it starts inside. Trigger enter/exit messages from CharacterController.Move are sent at the next fixed step
// (StandInPlayerLoop.Tick).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        private static readonly List<Collider> colliders = new List<Collider>();
        private static readonly HashSet<long> ignoredPairs = new HashSet<long>();
        private static readonly List<KeyValuePair<Collider, KeyValuePair<Collider, bool>>> triggerMessages = new List<KeyValuePair<Collider, KeyValuePair<Collider, bool>>>();

        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// Empty in this stub, unlike Unity, which copies pending Transform changes into its
        /// physics scene here. Queries in this stub call WorldBounds on each collider while they
        /// run, so there is nothing to copy.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Nearest(CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return OverlapSegment(position, position, radius, layerMask, queryTriggerInteraction).ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(OverlapSegment(position, position, radius, layerMask, queryTriggerInteraction), results);
        }

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return CopyInto(OverlapSegment(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = PairKey(collider1, collider2);
            if (ignore)
            {
                ignoredPairs.Add(key);
            }
            else
            {
                ignoredPairs.Remove(key);
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
        {
            return ignoredPairs.Contains(PairKey(collider1, collider2));
        }

        /// <summary>
        /// Always false in this stub: no layer pair is ever ignored, and there is no
        /// IgnoreLayerCollision. Unity answers from its layer collision matrix.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return false;
        }

        // ---- stand-in internals ----

        internal static void Register(Collider collider)
        {
            colliders.Add(collider);
        }

        internal static void Unregister(Collider collider)
        {
            colliders.Remove(collider);
        }

        internal static List<Collider> QueryableColliders()
        {
            var found = new List<Collider>();
            foreach (var collider in colliders)
            {
                if (collider.IsQueryable)
                {
                    found.Add(collider);
                }
            }

            return found;
        }

        internal static void QueueTriggerMessage(Collider receiver, Collider other, bool enter)
        {
            triggerMessages.Add(new KeyValuePair<Collider, KeyValuePair<Collider, bool>>(receiver, new KeyValuePair<Collider, bool>(other, enter)));
        }

        // OnTriggerEnter/OnTriggerExit(Collider other) to every MonoBehaviour on the receiving collider's GameObject.
        internal static void DispatchTriggerMessages()
        {
            var pending = triggerMessages.ToArray();
            triggerMessages.Clear();
            foreach (var message in pending)
            {
                var receiver = message.Key;
                if (receiver.isDestroyed || receiver.gameObject == null)
                {
                    continue;
                }

                var messageName = message.Value.Value ? "OnTriggerEnter" : "OnTriggerExit";
                foreach (var behaviour in receiver.GetComponents<MonoBehaviour>())
                {
                    if (!behaviour.isDestroyed)
                    {
                        StandInPlayerLoop.SendUnityMessage(behaviour, messageName, message.Value.Key);
                    }
                }
            }
        }

        internal static void ResetState()
        {
            colliders.Clear();
            ignoredPairs.Clear();
            triggerMessages.Clear();
        }

        internal static bool PassesFilter(Collider collider, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            if (((1 << collider.gameObject.layer) & layerMask) == 0)
            {
                return false;
            }

            if (collider.isTrigger)
            {
                return queryTriggerInteraction == QueryTriggerInteraction.Collide
                    || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            }

            return true;
        }

        // Sweeps a sphere of the given radius (0: a ray) along a normalized direction against one collider.
        internal static bool CastAgainst(Collider collider, Vector3 origin, Vector3 direction, float radius, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float distance;
            Vector3 normal;
            if (collider is SphereCollider sphere)
            {
                var center = sphere.WorldCenter();
                float reach = sphere.WorldRadius() + radius;
                var offset = origin - center;
                float b = Vector3.Dot(offset, direction);
                float c = offset.sqrMagnitude - reach * reach;
                if (c <= 0f)
                {
                    return false;
                }

                float discriminant = b * b - c;
                if (discriminant < 0f)
                {
                    return false;
                }

                distance = -b - Mathf.Sqrt(discriminant);
                if (distance < 0f)
                {
                    return false;
                }

                normal = (origin + direction * distance - center).normalized;
            }
            else
            {
                var box = collider.WorldBounds();
                // A sphere sweep against a box is a ray against the box grown by the radius on
                // every side. With radius 1 and a box from 0 to 2, the ray meets a box from -1 to
                // 3. This square-cornered box also gives hits near edges and corners where Unity's
                // rounded sweep would miss. The hit point is then moved back by the radius along
                // the face normal.
                box.Expand(radius * 2f);
                if (!RayBox(origin, direction, box, out distance, out normal))
                {
                    return false;
                }
            }

            if (distance > maxDistance)
            {
                return false;
            }

            hit.hitCollider = collider;
            hit.hitDistance = distance;
            hit.hitNormal = normal;
            hit.hitPoint = origin + direction * distance - normal * radius;
            return true;
        }

        private static bool RayBox(Vector3 origin, Vector3 direction, Bounds box, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            var min = box.min;
            var max = box.max;
            float enter = float.NegativeInfinity;
            float exit = float.PositiveInfinity;
            int enterAxis = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Component3(origin, axis), d = Component3(direction, axis);
                float lo = Component3(min, axis), hi = Component3(max, axis);
                if (Mathf.Abs(d) < 1e-12f)
                {
                    if (o < lo || o > hi)
                    {
                        return false;
                    }

                    continue;
                }

                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }

                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                }

                exit = Mathf.Min(exit, t2);
                if (enter > exit)
                {
                    return false;
                }
            }

            if (enterAxis < 0 || enter < 0f)
            {
                return false;
            }

            distance = enter;
            var n = Vector3.zero;
            float sign = Component3(direction, enterAxis) > 0f ? -1f : 1f;
            if (enterAxis == 0)
            {
                n.x = sign;
            }
            else if (enterAxis == 1)
            {
                n.y = sign;
            }
            else
            {
                n.z = sign;
            }

            normal = n;
            return true;
        }

        internal static float Component3(Vector3 value, int axis)
        {
            return axis == 0 ? value.x : axis == 1 ? value.y : value.z;
        }

        private static List<RaycastHit> CastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            var normalized = direction.normalized;
            if (normalized.sqrMagnitude == 0f)
            {
                return hits;
            }

            foreach (var collider in QueryableColliders())
            {
                if (PassesFilter(collider, layerMask, queryTriggerInteraction)
                    && CastAgainst(collider, origin, normalized, radius, maxDistance, out var hit))
                {
                    hits.Add(hit);
                }
            }

            // Hits are sorted nearest first, which Nearest relies on. RaycastAll and SphereCastAll
            // therefore return this order too, though Unity gives no order for them.
            hits.Sort((left, right) => left.distance.CompareTo(right.distance));
            return hits;
        }

        private static bool Nearest(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        // Colliders within radius of the segment point0..point1 (a sphere when both points are the same).
        private static List<Collider> OverlapSegment(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var found = new List<Collider>();
            foreach (var collider in QueryableColliders())
            {
                if (PassesFilter(collider, layerMask, queryTriggerInteraction) && SegmentDistance(collider, point0, point1) <= radius)
                {
                    found.Add(collider);
                }
            }

            return found;
        }

        /// <summary>
        /// Approximate, where Unity is exact: a ternary search on the segment runs 40 steps. Each
        /// step keeps two thirds of the interval, so the final range is about 1e-7 of the segment's
        /// length. For a capsule this assumes the distance along the segment has a single minimum.
        /// When point0 equals point1, the loop is skipped and the single point's distance is
        /// returned.
        /// </summary>
        internal static float SegmentDistance(Collider collider, Vector3 point0, Vector3 point1)
        {
            float low = 0f, high = 1f;
            for (int i = 0; i < 40 && (point1 - point0).sqrMagnitude > 0f; i++)
            {
                float a = low + (high - low) / 3f, b = high - (high - low) / 3f;
                if (PointDistance(collider, Vector3.Lerp(point0, point1, a)) <= PointDistance(collider, Vector3.Lerp(point0, point1, b)))
                {
                    high = b;
                }
                else
                {
                    low = a;
                }
            }

            return PointDistance(collider, Vector3.Lerp(point0, point1, (low + high) * 0.5f));
        }

        private static float PointDistance(Collider collider, Vector3 point)
        {
            if (collider is SphereCollider sphere)
            {
                return Mathf.Max(0f, Vector3.Distance(point, sphere.WorldCenter()) - sphere.WorldRadius());
            }

            return Mathf.Sqrt(collider.WorldBounds().SqrDistance(point));
        }

        private static int CopyInto(List<Collider> found, Collider[] results)
        {
            int count = Math.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = found[i];
            }

            return count;
        }

        private static long PairKey(Collider first, Collider second)
        {
            long a = first.GetInstanceID(), b = second.GetInstanceID();
            return a < b ? (a << 32) | (uint)b : (b << 32) | (uint)a;
        }
    }
}
