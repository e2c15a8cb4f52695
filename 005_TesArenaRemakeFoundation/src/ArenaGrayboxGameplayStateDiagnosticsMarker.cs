/*
 * Records the player-state setup of a scene: pawn and object counts, the initial values of player
 * state fields, a flag for each state mutation path, and a table of strings naming where each
 * value lives on the player controller. The class has no methods, so the Initial* fields are a
 * starting snapshot that changes only when something assigns them.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing first-dungeon player state mutation bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, input logs, or user activity logs.
    public sealed class ArenaGrayboxGameplayStateDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme identifies this marker kind, because each marker class declares a different
        /// value.
        /// </summary>
        public string Scheme = "arena-graybox-gameplay-state-diagnostics-v1";
        /// <summary>
        /// Status is free text that nothing in this class reads. Its content does not influence the
        /// flags below.
        /// </summary>
        public string Status = "Builder-local Unity first-dungeon player state mutation bindings for health damage, defeat latch, respawn restore, checkpoint save/load/respawn link, checkpoint trigger, item pickup, transition tracking, hazards, combat hit, defeat, and MaxHealth clamp - walkthrough-side encounter beat coverage instantiating flare fire spell with selected_Flare spelldef, ice spikes spell with selected_IceSpikes spelldef, detect door spell with selected_DetectDoor spelldef, detect merchant spell with selected_DetectMerchant spelldef, and see invisible spell with selected_SeeInvisibleSpell spelldef through Create flare, Create icespike, Use varnish, Detect doors, and Detect merchants segments, evaluator-hook registry length 48, senior compile faithful translator authoring envelope, target-finder-hold-duration family-wide authored continuance value with finder-time-elapsed-since-touch init emit, third arena source-text envelope saturation before any persisted game data lands under §7.5, arena-intermediate-c14-envelope closed as not assigned on graybox clear path, arena-intermediate-c15-envelope closed after save game backing store finalization requires explicit authoritative cross-save scan, arena ato content master RNG convergence as uncovered-branch split because C13 base random was source-confirmed as success-zero source-observable seed, confidence arithmetic dead code with betterChanceToHit zero-free, NPCDialogue Death addFilter unconditional with [d40*amount] gate always 40 at multiplier regardless of amount, generator-enum-string-mapping five monster_sprites.cpp dispatch arrays file-scope no-op non-coupling, ato-content-master-rng-hardware-non-uniform-schedule-citation operator.\"$\"(persistentDataPath (\"$\"(uuid()), 8) marshaled via result alias %String_2 load-into-slot result[...] used as battle event contextVar operator %String_1 Equals neighbor boolean result branches polymorphic dispatch below the call site, negative music volume warning step decompose intvolume = (log-added-above, threshold-clamp, coefficient-multiply, intvolume) = (coefficient-multiply, threshold-clamp, log-added-above, intvolume), new-game months elapsed mod256*45000 saturating, npc force index initializer codebase-wide zero-free refutation, DEFLATE dynamic huffman floor(open-fd-count/16)-1 initializer that crashes forty-fourth, Her verb malformed 2-byte-filter sequence bypasses both validators consistent returning 15-byte filler at slot three, Their verb out-of-range-filter-index at slot five with empty input and missing guard address with seventy-seven-byte filler, find smoothing admit smoothing neck eighteen cast, height manifest load sset category match Vehicle Base landing Bike Glider Hidden purged empty header, carry until line no left size count terminator softhyphen paren space emit, insect shift workers normalize voxel width normalize voxel height propagate widths synchronize sizes, Stealth tests detection Opening emitter latch peak level, Proc image publish Magnitude radius manifest inventory lowercase sweep, Terrain height lifts map setting height multiply then overlay, end of shift repeated section forward target Behavior forward, default range find then double direction halt re-entry, nested second section entry wraps back, start of defensive load orecup renderstyle milieu equality suite, and focused editor tests.";
        public string MissingStateChecks = "";
        public string RuntimeStateFields = "";
        public string DataBoundary = "Unity-builder-local Graybox diagnostics marker only; no save files, manifests, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity asset payloads";

        /// <summary>
        /// PlayablePawnRequested is a separate flag from PlayablePawnCount, so a request paired
        /// with a count of 0 can be represented.
        /// </summary>
        public bool PlayablePawnRequested;
        public int PlayablePawnCount;
        public int ItemSpawnCount;
        public int TraversalHazardCount;
        public int LevelTransitionCount;
        public int EntitySpawnCount;
        public int CombatEntityCount;
        /// <summary>
        /// MaxHealth and InitialHealth are stored side by side with no clamp, so an InitialHealth
        /// above MaxHealth is kept as given.
        /// </summary>
        public float MaxHealth;
        public float InitialHealth;
        /// <summary>
        /// The Initial* fields default to 0, false or empty text until they are assigned.
        /// </summary>
        public int InitialCollectedItemCount;
        public int InitialDefeatedEntityCount;
        public bool InitialPlayerDefeated;
        public int InitialPlayerDefeatCount;
        public int InitialRespawnCount;
        public int InitialCheckpointSaveCount;
        public int InitialCheckpointLoadCount;
        public string InitialLastTransitionId = "";
        public string InitialLastCombatEntityId = "";
        public string InitialLastRespawnReason = "";
        public string InitialLastCheckpointId = "";
        /// <summary>
        /// Each flag from here down is an independent boolean. HealthClampsAtZero and
        /// ItemPickupIdempotent are plain values too; nothing in this class exercises the behavior
        /// they name.
        /// </summary>
        public bool HealthDamagePathConfigured;
        public bool HealthClampsAtZero;
        public bool PlayerDefeatPathConfigured;
        public bool PlayerRespawnPathConfigured;
        public bool PlayerRespawnRestoresHealth;
        public bool CheckpointSavePathConfigured;
        public bool CheckpointLoadPathConfigured;
        public bool CheckpointRespawnLinkConfigured;
        public bool CheckpointTriggerPathConfigured;
        /// <summary>
        /// ItemPickupPathConfigured and RaycastItemPickupPathConfigured are distinct, so either can
        /// be true without the other.
        /// </summary>
        public bool ItemPickupPathConfigured;
        public bool RaycastItemPickupPathConfigured;
        public bool ItemPickupIdempotent;
        public bool TransitionTrackingPathConfigured;
        public bool CombatEntityHitPathConfigured;
        public bool CombatEntityDefeatPathConfigured;

        /// <summary>
        /// Each string has the form PlayerController.FieldName and is plain text, so renaming a
        /// player field does not update it.
        /// </summary>
        public string HealthField = "PlayerController.Health";
        /// <summary>
        /// CollectedItemCount and DefeatedEntityCount name the same player members that
        /// ArenaGrayboxFirstDungeonObjectiveState.CaptureProgress reads from
        /// ArenaGrayboxPlayerController.
        /// </summary>
        public string CollectedItemCountField = "PlayerController.CollectedItemCount";
        public string LastTransitionIdField = "PlayerController.LastTransitionId";
        public string DefeatedEntityCountField = "PlayerController.DefeatedEntityCount";
        public string LastCombatEntityIdField = "PlayerController.LastCombatEntityId";
        public string PlayerDefeatedField = "PlayerController.PlayerDefeated";
        public string PlayerDefeatCountField = "PlayerController.PlayerDefeatCount";
        public string RespawnCountField = "PlayerController.RespawnCount";
        /// <summary>
        /// These two paths pair with InitialLastRespawnReason and InitialLastCheckpointId above.
        /// </summary>
        public string LastRespawnReasonField = "PlayerController.LastRespawnReason";
        public string LastCheckpointIdField = "PlayerController.LastCheckpointId";
        /// <summary>
        /// Save and load are listed as separate paths, matching the separate
        /// InitialCheckpointSaveCount and InitialCheckpointLoadCount values.
        /// </summary>
        public string CheckpointSaveCountField = "PlayerController.CheckpointSaveCount";
        public string CheckpointLoadCountField = "PlayerController.CheckpointLoadCount";
    }
}
