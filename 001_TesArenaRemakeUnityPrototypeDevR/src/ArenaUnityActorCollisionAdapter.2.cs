/*
 * Answers movement, door and line-of-effect queries for one population actor by combining the
 * playable controller's liquid and occupancy checks with Unity physics probes. Blocks runs first
 * and remembers any generated door collider it hit. IsDoor and RequestDoorOpen then read that
 * remembered door, so they only make sense right after a Blocks call for the same step. Each
 * rejection is reported to the owning actor with a reason code and detail string.
 */
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    internal sealed class ArenaUnityActorCollisionAdapter : IArenaRuntimeCollision
    {
        /// <summary>
        /// One buffer is shared by every adapter instance. OverlapSphereNonAlloc writes at most 64
        /// hits into it, and Blocks only reads the first hit that is not the actor itself.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[64];
        private readonly ArenaPopulationActorRuntime owner;
        private readonly ArenaStartingDungeonPlayableController playable;
        /// <summary>
        /// Cleared at the start of every Blocks call and set only when the blocking collider is a
        /// generated door.
        /// </summary>
        private Collider lastDoor;

        public ArenaUnityActorCollisionAdapter(ArenaPopulationActorRuntime owner, ArenaStartingDungeonPlayableController playable) { this.owner = owner; this.playable = playable; }
        public bool Blocks(ArenaPoint2 point)
        {
            // The liquid check runs before the occupancy check, and both run before the physics
            // probe. The first one that matches supplies the rejection reason.
            owner.RecordCollisionQuery(); lastDoor = null;
            if (playable?.IsActorDestinationLiquid(point, out var liquidReason) == true)
            {
                owner.RecordCollisionRejection("SOURCE_LIQUID_ACTOR_BARRIER", liquidReason); return true;
            }
            if (playable?.IsActorDestinationOccupied(owner, point, out var occupiedReason) == true)
            {
                owner.RecordCollisionRejection("ACTOR_OCCUPANCY", occupiedReason); return true;
            }
            // Physics has to see actors' current transforms before the overlap query runs. Without
            // a controller, this falls back to a global sync.
            if (playable != null) playable.EnsureActorPhysicsTransformsSynchronized(); else Physics.SyncTransforms();
            var count = Physics.OverlapSphereNonAlloc(owner.ArenaToCollisionWorld(point, owner.CollisionProbeWorldY), 0.18f, OverlapBuffer, ~0, QueryTriggerInteraction.Ignore);
            for (var index = 0; index < count; index++)
            {
                var candidate = OverlapBuffer[index];
                // The actor's own colliders and any child colliders would otherwise always block
                // it.
                if (candidate.transform == owner.transform || candidate.transform.IsChildOf(owner.transform)) continue;
                if (playable?.IsGeneratedDoorCollider(candidate) == true) lastDoor = candidate;
                // The first remaining collider blocks the move. Doors are only told apart so the
                // rejection code can differ.
                owner.RecordCollisionRejection(lastDoor != null ? "CLOSED_DOOR_COLLIDER" : "PHYSICS_COLLIDER", HierarchyPath(candidate.transform)); return true;
            }
            return false;
        }
        /// <summary>
        /// Ignores the point and reports only what the last Blocks call found.
        /// </summary>
        public bool IsDoor(ArenaPoint2 point) => lastDoor != null;
        public void RequestDoorOpen(ArenaPoint2 point)
        {
            if (lastDoor != null) playable?.RequestDoorForEnemy(lastDoor, owner.transform.position);
        }
        public bool HasLineOfEffect(ArenaPoint2 source, ArenaPoint2 target)
        {
            var start = owner.ArenaToCollisionWorld(source, owner.CollisionProbeWorldY);
            var delta = owner.ArenaToCollisionWorld(target, owner.CollisionProbeWorldY) - start;
            // Source and target map to the same spot, for example both at the same tile, so there
            // is nothing in between to block.
            var distanceValue = delta.magnitude; if (distanceValue <= .0001f) return true;
            foreach (var hit in Physics.RaycastAll(start, delta / distanceValue, distanceValue, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.transform == owner.transform || hit.collider.transform.IsChildOf(owner.transform)) continue;
                // The player does not block line of effect, but any other non-trigger collider on
                // the ray does.
                if (playable?.IsPlayerCollider(hit.collider) == true) continue;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds a slash-joined path from the root down, for example a collider "Door" under
        /// "Room" under "Map" gives "Map/Room/Door".
        /// </summary>
        private static string HierarchyPath(Transform value) { var path = value.name; for (var parent = value.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path; return path; }
    }
}
