// Stand-in for the Unity engine (not Unity's code): UnityEngine.CharacterController. Its capsule is treated as an axis-aligned
// box; Move slides it along each axis up to the bounds of the enabled non-trigger colliders it meets (colliders it already
// overlaps, its own GameObject's and ignored pairs do not block; a floor it is sunk into by up to stepOffset + skinWidth
// lifts it out first), climbs steps up to stepOffset, sets isGrounded and
// collisionFlags, and queues OnTriggerEnter/OnTriggerExit for the trigger colliders it comes into or leaves.
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterController : Collider
    {
        private const float ContactEpsilon = 1e-4f;

        private readonly HashSet<Collider> triggersInside = new HashSet<Collider>();

        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public float stepOffset { get; set; } = 0.3f;

        public float skinWidth { get; set; } = 0.08f;

        public float minMoveDistance { get; set; } = 0.001f;

        public bool isGrounded { get; private set; }

        public CollisionFlags collisionFlags { get; private set; }

        /// <summary>
        /// Move sends no OnControllerColliderHit here, unlike Unity, which sends that message to
        /// the controller's GameObject for each collider the controller hits while moving.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!IsQueryable)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }

            if (motion.magnitude < minMoveDistance)
            {
                return collisionFlags;
            }

            var start = WorldBounds();
            var solids = new List<Bounds>();
            float lift = 0f;
            foreach (var collider in Physics.QueryableColliders())
            {
                if (collider == this || collider.isTrigger || collider.gameObject == gameObject || Physics.GetIgnoreCollision(this, collider))
                {
                    continue;
                }

                var other = collider.WorldBounds();
                solids.Add(other);

                // Sunk a little into a floor: rise onto it first, as Unity's controller pushes itself out.
                float sunk = other.max.y - start.min.y;
                if (Overlaps(start, other) && other.max.y < start.center.y && sunk <= stepOffset + skinWidth)
                {
                    lift = Mathf.Max(lift, sunk + ContactEpsilon);
                }
            }

            var box = start;
            box.center = box.center + new Vector3(0f, lift, 0f);
            var blockers = new List<Bounds>();
            foreach (var other in solids)
            {
                if (!Overlaps(box, other))
                {
                    blockers.Add(other);
                }
            }

            var flags = CollisionFlags.None;
            var horizontal = new Vector3(motion.x, 0f, motion.z);
            var plain = box;
            bool sideBlocked = SlideHorizontal(ref plain, horizontal, blockers);
            if (sideBlocked && stepOffset > 0f && motion.y <= 0f)
            {
                var stepped = box;
                float raised = Sweep(ref stepped, 1, stepOffset, blockers);
                bool steppedBlocked = SlideHorizontal(ref stepped, horizontal, blockers);
                Sweep(ref stepped, 1, -raised, blockers);
                if (HorizontalDistance(box, stepped) > HorizontalDistance(box, plain) + ContactEpsilon)
                {
                    plain = stepped;
                    sideBlocked = steppedBlocked;
                }
            }

            box = plain;
            if (sideBlocked)
            {
                flags |= CollisionFlags.Sides;
            }

            if (motion.y != 0f)
            {
                float moved = Sweep(ref box, 1, motion.y, blockers);
                if (Mathf.Abs(moved) < Mathf.Abs(motion.y) - ContactEpsilon * 0.5f)
                {
                    flags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
                }
            }

            transform.position = transform.position + (box.center - start.center);
            collisionFlags = flags;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            UpdateTriggers();
            return flags;
        }

        // ---- stand-in internals ----

        internal override Bounds WorldBounds()
        {
            var scale = transform.lossyScale;
            float worldRadius = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float worldHeight = Mathf.Max(height * Mathf.Abs(scale.y), worldRadius * 2f);
            return new Bounds(transform.TransformPoint(center), new Vector3(worldRadius * 2f, worldHeight, worldRadius * 2f));
        }

        internal override void HandleDestroying()
        {
            base.HandleDestroying();
            triggersInside.Clear();
        }

        private bool SlideHorizontal(ref Bounds box, Vector3 horizontal, List<Bounds> blockers)
        {
            bool blocked = false;
            if (horizontal.x != 0f)
            {
                blocked |= Mathf.Abs(Sweep(ref box, 0, horizontal.x, blockers)) < Mathf.Abs(horizontal.x) - ContactEpsilon * 0.5f;
            }

            if (horizontal.z != 0f)
            {
                blocked |= Mathf.Abs(Sweep(ref box, 2, horizontal.z, blockers)) < Mathf.Abs(horizontal.z) - ContactEpsilon * 0.5f;
            }

            return blocked;
        }

        // Moves the box along one axis as far as the blockers allow; returns the distance moved (signed).
        private static float Sweep(ref Bounds box, int axis, float delta, List<Bounds> blockers)
        {
            float allowed = delta;
            foreach (var other in blockers)
            {
                if (!OverlapsOnOtherAxes(box, other, axis))
                {
                    continue;
                }

                float boxMin = Physics.Component3(box.min, axis), boxMax = Physics.Component3(box.max, axis);
                float otherMin = Physics.Component3(other.min, axis), otherMax = Physics.Component3(other.max, axis);
                if (delta > 0f && otherMin >= boxMax - ContactEpsilon)
                {
                    allowed = Mathf.Min(allowed, Mathf.Max(0f, otherMin - boxMax - ContactEpsilon));
                }
                else if (delta < 0f && otherMax <= boxMin + ContactEpsilon)
                {
                    allowed = Mathf.Max(allowed, Mathf.Min(0f, otherMax - boxMin + ContactEpsilon));
                }
            }

            var offset = Vector3.zero;
            if (axis == 0)
            {
                offset.x = allowed;
            }
            else if (axis == 1)
            {
                offset.y = allowed;
            }
            else
            {
                offset.z = allowed;
            }

            box.center = box.center + offset;
            return allowed;
        }

        private static bool OverlapsOnOtherAxes(Bounds box, Bounds other, int axis)
        {
            for (int i = 0; i < 3; i++)
            {
                if (i == axis)
                {
                    continue;
                }

                if (Physics.Component3(box.max, i) - ContactEpsilon <= Physics.Component3(other.min, i)
                    || Physics.Component3(other.max, i) - ContactEpsilon <= Physics.Component3(box.min, i))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Overlaps(Bounds box, Bounds other)
        {
            return OverlapsOnOtherAxes(box, other, 1)
                && Physics.Component3(box.max, 1) - ContactEpsilon > Physics.Component3(other.min, 1)
                && Physics.Component3(other.max, 1) - ContactEpsilon > Physics.Component3(box.min, 1);
        }

        private static float HorizontalDistance(Bounds from, Bounds to)
        {
            var offset = to.center - from.center;
            return new Vector2(offset.x, offset.z).magnitude;
        }

        private void UpdateTriggers()
        {
            var box = WorldBounds();
            var nowInside = new HashSet<Collider>();
            foreach (var collider in Physics.QueryableColliders())
            {
                if (collider != this && collider.isTrigger && collider.gameObject != gameObject && TouchesTrigger(collider, box))
                {
                    nowInside.Add(collider);
                }
            }

            foreach (var trigger in nowInside)
            {
                if (!triggersInside.Contains(trigger))
                {
                    Physics.QueueTriggerMessage(trigger, this, true);
                    Physics.QueueTriggerMessage(this, trigger, true);
                }
            }

            foreach (var trigger in triggersInside)
            {
                if (!nowInside.Contains(trigger) && trigger.IsQueryable)
                {
                    Physics.QueueTriggerMessage(trigger, this, false);
                    Physics.QueueTriggerMessage(this, trigger, false);
                }
            }

            triggersInside.Clear();
            triggersInside.UnionWith(nowInside);
        }

        private static bool TouchesTrigger(Collider trigger, Bounds box)
        {
            if (trigger is SphereCollider sphere)
            {
                float worldRadius = sphere.WorldRadius();
                return box.SqrDistance(sphere.WorldCenter()) <= worldRadius * worldRadius;
            }

            return Overlaps(box, trigger.WorldBounds());
        }
    }
}
