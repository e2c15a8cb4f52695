/*
 * Holds per-category counts of interactive objects and their trigger colliders, plus a total and a
 * missing-checks text. All of these are plain serialized fields with no logic.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing door, item, hazard,
    // transition, combat entity, pawn, and trigger-collider counts. It does not parse
    // save files, raw Arena assets, audio samples, texture pixels, mesh vertices, or user logs.
    public sealed class ArenaGrayboxInteractionDiagnosticsMarker : MonoBehaviour
    {
        public string Scheme = "arena-graybox-interaction-diagnostics-v1";
        public string Status = "Builder-local Unity world prefab interaction diagnostics bind door counts, item spawn counts, traversal hazard counts, level transition counts, combat entity counts, player spawn counts, playable pawn counts, door/item/hazard/transition/entity trigger-collider counts, missing-check lists, and explicit first-dungeon save-file, live-input, combat-damage, and save/load runtime-state data-boundary notes without inspecting manifest marker files or raw Arena assets.";

        /// <summary>
        /// ArenaGrayboxDoorInteraction.Toggle switches off only a door's non-trigger colliders, so
        /// solid and trigger door colliders behave differently and are counted apart here.
        /// </summary>
        public int DoorInteractionCount;
        public int DoorSolidColliderCount;
        public int DoorTriggerColliderCount;
        public int ItemSpawnCount;
        public int ItemTriggerColliderCount;
        public int TraversalHazardCount;
        public int HazardTriggerColliderCount;
        public int LevelTransitionCount;
        public int TransitionTriggerColliderCount;
        public int EntitySpawnMarkerCount;
        public int EntityCombatTriggerColliderCount;
        public int PlayerStartMarkerCount;
        public int PlayablePawnCount;
        /// <summary>
        /// This total is not computed from the per-category counts in this class, so it may not
        /// equal their sum if the fields were assigned separately.
        /// </summary>
        public int TotalInteractionTriggerColliderCount;
        public string MissingInteractionChecks = "";
        public string DataBoundary = "Unity-builder-local generated component scan only; no manifest parsing, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
    }
}
