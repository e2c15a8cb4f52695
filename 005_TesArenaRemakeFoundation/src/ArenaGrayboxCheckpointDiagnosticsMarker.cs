/*
 * Holds a flat set of serialized Inspector fields about checkpoint save/load readiness for a
 * scene: identifier and free-text strings, object counts, and configuration flags. The class has
 * no methods, so it only carries values. Every flag starts false and every count zero until
 * assigned on the component, while the strings start at their declared initializers.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing provisional checkpoint save/load bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, user/input logs, or original art files.
    public sealed class ArenaGrayboxCheckpointDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme differs from marker class to marker class, so it tells marker kinds apart. Unity
        /// serializes public fields per component, so editing this initializer affects newly added
        /// components only, not ones already saved in a scene or prefab.
        /// </summary>
        public string Scheme = "arena-graybox-checkpoint-diagnostics-v1";
        public string Status = "Builder-local Unity first-dungeon checkpoint save/load binding for Ready-teardown snapshot dictionary handler dispatch list, plush Ready activation section array gather, sub_state render bundle additional render attempt, cached image resolution auto-recycler pointer wiring, saveload tool-skill section per-key ToolSkillSaveData record into skillsend sort index snapshot, swapdaughter StartFeatures play/stop voxel source-id traversal guard, applyXp releaseOverride send overcome-target intercept race on target, skillseatoffset tool-skill effect mod factor 15 percent scaling, item chain spawn then per-register-index attachment family mixed component init, JumpTo state-record seek-offset save-file reference metadata schema navigation, progression ladder with effect-record-list 3..82-entry family payload restoration plus tickTimer-zero diagnostic rollover, twelve AttackAnimationReactionTable mappings plus recovery clamp, slot-16 arms sword HitRegions and slot-4 hands sword EffectDefends, /key/ /000/ /mod/ mercer nested path coupling, addLevelExperiences gameplayrandom zero-or-negative rejection clamp at maxLevel, splatter per-LOD-context scaffold palette guide, ScriptBestStat chain class projection three-way load-or-throw systemChoice, remaining entity suffix text-key 800-yard distance gate, and focused editor tests.";
        public string MissingCheckpointChecks = "";
        public string RuntimeComponentName = "";
        public string TriggerComponentName = "";
        public string RuntimeStateFields = "";
        public string DataBoundary = "Unity-builder-local Graybox diagnostics marker only; no save files, manifests, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, user/input logs, full paths, screenshots, or Unity asset payloads";

        /// <summary>
        /// These pawn, spawn and entity counts duplicate fields on other diagnostics markers. Each
        /// marker keeps its own copy, and nothing keeps the copies in agreement.
        /// </summary>
        public bool PlayablePawnRequested;
        public int PlayablePawnCount;
        public int PlayerStartMarkerCount;
        public int ItemSpawnCount;
        public int LevelTransitionCount;
        public int EntitySpawnCount;
        public int CombatEntityCount;
        public int CheckpointTriggerCount;
        /// <summary>
        /// The Checkpoint…Configured flags are independent booleans, and nothing here combines them
        /// into an overall ready state.
        /// </summary>
        public bool CheckpointStateConfigured;
        public bool CheckpointSnapshotConfigured;
        public bool CheckpointSavePathConfigured;
        public bool CheckpointLoadPathConfigured;
        public bool CheckpointTriggerPathConfigured;
        public bool RespawnStateLinked;
        public bool HudFeedbackConfigured;
    }
}
