/*
 * Implements IArenaRuntimeCollision for one population actor. A destination point is checked
 * against the playable controller's liquid and occupancy rules, then against Unity physics
 * colliders at the actor's collision probe height. Blocks records each query and each rejection
 * reason on the owning actor, and it remembers whether the blocking collider was a generated door.
 * IsDoor and RequestDoorOpen read that remembered collider, so they reflect only the most recent
 * Blocks call. HasLineOfEffect raycasts between two points and ignores the owner's own colliders
 * and the player's. With no playable controller, the liquid, occupancy and door checks are skipped
 * and a plain physics transform sync is used.
 */
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    internal sealed class ArenaUnityActorCollisionAdapter : IArenaRuntimeCollision
    {
        /// <summary>
        /// Shared by all adapter instances and reused by each query. One overlap reports at most 64
        /// colliders.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[64];

        private readonly ArenaPopulationActorRuntime owner;
        private readonly ArenaStartingDungeonPlayableController playable;
        /// <summary>
        /// Door collider that blocked the last Blocks call, or null. It is cleared at the start of
        /// every Blocks call, so a liquid, occupancy or non-door rejection leaves IsDoor false.
        /// </summary>
        private Collider lastDoor;

        public ArenaUnityActorCollisionAdapter(ArenaPopulationActorRuntime owner, ArenaStartingDungeonPlayableController playable)
        {
            this.owner = owner;
            this.playable = playable;
        }

        public bool Blocks(ArenaPoint2 point)
        {
            owner.RecordCollisionQuery();
            lastDoor = null;

            string liquidDetail = null;
            if (playable?.IsActorDestinationLiquid(point, out liquidDetail) ?? false)
            {
                owner.RecordCollisionRejection("SOURCE_LIQUID_ACTOR_BARRIER", liquidDetail);
                return true;
            }

            string occupantDetail = null;
            if (playable?.IsActorDestinationOccupied(owner, point, out occupantDetail) ?? false)
            {
                owner.RecordCollisionRejection("ACTOR_OCCUPANCY", occupantDetail);
                return true;
            }

            // Transforms are pushed to the physics scene before the overlap, so actors moved this
            // frame are tested at their current positions.
            if (playable != null)
            {
                playable.EnsureActorPhysicsTransformsSynchronized();
            }
            else
            {
                Physics.SyncTransforms();
            }

            // Sphere of radius 0.18 at the point lifted to the probe height. It tests all layers
            // (-1) and ignores trigger colliders.
            int hitCount = Physics.OverlapSphereNonAlloc(
                owner.ArenaToCollisionWorld(point, owner.CollisionProbeWorldY),
                0.18f,
                OverlapBuffer,
                -1,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                Collider hit = OverlapBuffer[index];
                // The actor's own colliders, including those on child objects, never block it.
                if (hit.transform == owner.transform || hit.transform.IsChildOf(owner.transform))
                {
                    continue;
                }

                if (playable?.IsGeneratedDoorCollider(hit) ?? false)
                {
                    lastDoor = hit;
                }

                // The first hit that is not the owner decides the result. The reason names a door
                // only when that collider is a generated door.
                owner.RecordCollisionRejection(
                    lastDoor != null ? "CLOSED_DOOR_COLLIDER" : "PHYSICS_COLLIDER",
                    HierarchyPath(hit.transform));
                return true;
            }

            return false;
        }

        public bool IsDoor(ArenaPoint2 point)
        {
            return lastDoor != null;
        }

        public void RequestDoorOpen(ArenaPoint2 point)
        {
            if (lastDoor != null)
            {
                playable?.RequestDoorForEnemy(lastDoor, owner.transform.position);
            }
        }

        public bool HasLineOfEffect(ArenaPoint2 source, ArenaPoint2 target)
        {
            Vector3 origin = owner.ArenaToCollisionWorld(source, owner.CollisionProbeWorldY);
            Vector3 offset = owner.ArenaToCollisionWorld(target, owner.CollisionProbeWorldY) - origin;
            float distance = offset.magnitude;
            // When source and target coincide, nothing can lie between them, and dividing by a
            // zero distance would give no direction.
            if (distance <= 0.0001f)
            {
                return true;
            }

            // RaycastAll does not sort its hits, so every hit is checked. Any hit that is neither
            // the owner nor the player blocks; with no playable controller, every non-owner hit
            // blocks.
            foreach (RaycastHit hit in Physics.RaycastAll(origin, offset / distance, distance, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform == owner.transform || hit.collider.transform.IsChildOf(owner.transform))
                {
                    continue;
                }

                if (!(playable?.IsPlayerCollider(hit.collider) ?? false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Joins names from the root down with slashes, for example Root/Doors/Door01 for a
        /// transform two levels deep.
        /// </summary>
        private static string HierarchyPath(Transform value)
        {
            string path = value.name;
            for (Transform parent = value.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return path;
        }
    }
}
