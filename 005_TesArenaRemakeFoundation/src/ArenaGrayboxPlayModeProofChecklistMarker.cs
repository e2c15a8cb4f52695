/*
 * Summarizes readiness as counts and flags: how many source-side prerequisites exist and how many
 * passed, a ready flag for each diagnostics marker kind, a covered flag for each smoke area, and
 * three proof-required flags, plus text lists. Nothing in the class derives one field from
 * another, so their consistency depends entirely on the code that assigns them.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only proof checklist marker binding the existing source-side Unity diagnostics marker evidence to the current MetaEditor, Unity Play Mode, movement/camera, and interaction/state proof work.
    // It does not parse marker files, raw Arena assets, save files, audio samples, texture pixels, mesh vertices, input/user logs, screenshots, or original art files.
    public sealed class ArenaGrayboxPlayModeProofChecklistMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme identifies this marker kind, since each marker class declares a different value.
        /// </summary>
        public string Scheme = "arena-graybox-play-mode-proof-checklist-v1";
        public string Status = "Builder-local Unity proof checklist binds source-side import/readiness/interaction/input/combat/combat-magic/HUD-feedback/respawn/checkpoint/gameplay-state markers to first-dungeon reach, hazard, exit, treasure, loot and gold stash versus non-loot first-dungeon Archive Chest Book Bookshelf Drawer Mailbox Workbench Table sign progression-gate cataloging with the progression ladder opened by treasure-chest windgate pair restoration plus shared tickTimer-zero diagnostic rollover, effect-record-list 3..82-entry family payload restoration, RTTI Resource trunk family class-id integration at world main binary 12.1 gap and graybox feature 28 version window, liquid edge blend distance propagate then source rejection plus highgradewater edge blend closed-form root solution, save or load, hit, damage, respawn, defeat, and pickup proof items, with remaining Unity Play Mode movement/camera and interaction/state proof work explicitly separated; no manifest, raw Arena, save, audio, mesh, image, input, user-log, screenshot, or art payloads.";
        /// <summary>
        /// PassedSourceSidePrerequisiteCount is not clamped to SourceSidePrerequisiteCount. With 10
        /// and 7, for example, MissingSourceSidePrerequisites lists the other three only if all
        /// three fields were assigned consistently.
        /// </summary>
        public int SourceSidePrerequisiteCount;
        public int PassedSourceSidePrerequisiteCount;
        public int RemainingUnityPlayModeProofItemCount;
        /// <summary>
        /// There is one …Ready flag per diagnostics marker kind. The markers themselves carry no
        /// ready field, so these flags are set independently of them.
        /// </summary>
        public bool ReadinessMarkerReady;
        public bool InteractionDiagnosticsReady;
        public bool PlayerInputDiagnosticsReady;
        public bool CombatDiagnosticsReady;
        public bool EnemyBehaviorDiagnosticsReady;
        public bool CombatMagicDesignReady;
        public bool HudFeedbackDiagnosticsReady;
        public bool PlayerRespawnDiagnosticsReady;
        public bool CheckpointDiagnosticsReady;
        public bool GameplayStateDiagnosticsReady;
        /// <summary>
        /// The smoke coverage flags are separate from the ready flags above, so a marker can be
        /// ready while its smoke area is uncovered.
        /// </summary>
        public bool RaycastInteractionSmokeCovered;
        public bool MovementCameraSmokeCovered;
        public bool TriggerStateSmokeCovered;
        public bool IntegratedRuntimeSmokeCovered;
        public bool CombatEntitySmokeCovered;
        public bool EnemyBehaviorSmokeCovered;
        public bool HudFeedbackSmokeCovered;
        public bool PlayerRespawnSmokeCovered;
        public bool CheckpointSmokeCovered;
        public bool CheckpointTriggerSmokeCovered;
        public bool CombatMagicDesignSmokeCovered;
        /// <summary>
        /// These three flags relate to RemainingUnityPlayModeProofItemCount and
        /// RequiredUnityPlayModeProofItems, which are likewise not linked in code.
        /// </summary>
        public bool UnityEditorImportProofRequired;
        public bool PlayModeMovementCameraProofRequired;
        public bool PlayModeInteractionStateProofRequired;
        public string MissingSourceSidePrerequisites = "";
        public string RequiredUnityPlayModeProofItems = "";
        public string DataBoundary = "Unity-builder-local generated proof checklist only; no marker file parsing, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity asset payloads";
    }
}
