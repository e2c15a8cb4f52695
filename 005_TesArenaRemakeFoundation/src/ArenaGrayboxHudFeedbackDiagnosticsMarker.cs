/*
 * Stores which HUD readouts and feedback channels a scene has, as booleans, along with pawn,
 * player-start and combat entity counts and a few text fields. There are no methods, so flags
 * start false and counts zero until assigned.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing provisional player HUD and combat feedback bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, user/input logs, KFCHARS internals, or original art files.
    public sealed class ArenaGrayboxHudFeedbackDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme identifies this marker kind; each marker class declares a different value.
        /// </summary>
        public string Scheme = "arena-graybox-hud-feedback-diagnostics-v1";
        public string RuntimeComponentName = "";
        /// <summary>
        /// Status is free text and has no effect on the flags below.
        /// </summary>
        public string Status = "Builder-local Unity first-dungeon HUD/combat feedback readout binding for health, loot, exit, damage, spell selection, attack-mode, spell, detailed combat status, profile loadout, konjurFlare dynamic-array ramp curve, color/strobango frame-animation keyframe timing state, red flash, large-hit threshold effect dispatch, earthquake start-instance spawn alongside voxel emitter, Paralyze start-instance spawn alongside Glowlume emitter, effect timer copy-construct-onto-array semantics, effect magnitude smart-pointer copy, defeat feedback, and provisional DnD resource alias labels.";
        public string MissingHudFeedbackChecks = "";
        public string RuntimeStateFields = "";
        public string DataBoundary = "Unity-builder-local Graybox diagnostics marker only; no save files, manifests, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, KFCHARS internals, original art files, or Unity asset payloads";

        public bool PlayablePawnRequested;
        public int PlayablePawnCount;
        public int PlayerStartMarkerCount;
        public int CombatEntityCount;
        /// <summary>
        /// Each readout flag is independent, and MissingHudFeedbackChecks is not derived from them.
        /// </summary>
        public bool HealthReadoutConfigured;
        public bool ItemCountReadoutConfigured;
        public bool TransitionReadoutConfigured;
        public bool CombatFeedbackConfigured;
        public bool AttackModeFeedbackConfigured;
        public bool SpellFeedbackConfigured;
        public bool SpellSelectionFeedbackConfigured;
        public bool ProfileLoadoutReadoutConfigured;
        /// <summary>
        /// Damage and defeat are flagged separately. For comparison,
        /// ArenaGrayboxCombatEntity.TakeDamage sets LastCombatFeedbackKind to either EnemyHit or
        /// EnemyDefeated on an accepted hit, never both.
        /// </summary>
        public bool DamageFeedbackConfigured;
        public bool DefeatFeedbackConfigured;
    }
}
