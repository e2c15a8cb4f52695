/*
 * Captures a scene's enemy setup as serialized values: counts of spawn markers, combat entities,
 * behavior components, player starts and pawns; a flag for each behavior path; archetype count and
 * names; and text lists of missing checks and runtime fields. No method computes anything, so each
 * value is either what was assigned, the language default of zero or false, or the declared string
 * initializer.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing first-encounter enemy behavior bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, or user/input logs.
    public sealed class ArenaGrayboxEnemyBehaviorDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme identifies this marker kind, since each marker class declares a different value.
        /// Editing the initializer leaves components already saved in a scene unchanged.
        /// </summary>
        public string Scheme = "arena-graybox-enemy-behavior-diagnostics-v1";
        /// <summary>
        /// Status is free text with no parsing. Its wording does not feed any flag or count below.
        /// </summary>
        public string Status = "Builder-local Unity world prefab enemy behavior metadata binds generated spawn markers, player tracking config, player ray hit behavior, contact damage behavior, and defeat behavior - pitch-gated aim rejection computed from client attack records and selector arc, fight-style transition eval replacing Mode.Battle out of Seeking with effective player-attack damage through the shared player primitive, alert threat-tier preaggro encounter creation, player reverse-pivot grapple state beyond strike-release animation interrupt, spell ward reflect charge state with side-channel damage multiplier metadata, direct-damage threat enforcement at the hit-damage oversized threshold, full Arena front-cone/range attack selection featuring ninth bare-handed fallback slot and 9-entry centered weight, shared Random/BerserkerRandom zero-bias plus Berserker +1 source-confirmed offensive selection resolution and enemy row-file weight targets, zero-stamina weak-attack forcing in shared offensive Attack 80% weighting, oversized-dimension threat immunity against below-source Attack-range melee, shared close-range Bump-versus-Random state selection above source-confirmed 512-unit non-humanoid Bump threshold, preattack proximity-index state routing approaching Idle, per-state UpdateFunction logic-set presentation while preserving Idle alert/bump overlay and random-state toggle, shared fleeing-check state transitions and projected-aim-column fleeing pick, zero-magnitude shared fatal-blow ExplosionType resolution, triple-speed carry lead pursuit state, target lead/follow travel state, bump obstacle-corner route waypoint state, source md3 NPC standard template registry and module pattern proof, source NPC per-archetype alert-range trigger model, source 0.4 realtime tick state cadence reactions, debug cliff history slope layout probe, lockincrease source formula back-side immunity exemption, source NPC per-archetype tuning promoted to the shared primitive with regionNum 10*regions modulo row, seventeen preserved classic NPC files reaffirmed as 1994 source data, shared non-clerk sex-byte parse and drop gate, source face 0 three-face tile sheet convention, source NPC resource definition key avoiding dagger per-archetype duplication, source 4-vs-5 archetype misassociation footnote forcing <5-width path, source NPC state-driven eleven-state loop, source NPC pitch-flip per-state ±90 deg override gate, source clone `modelName` parley-suppression rule, slurp priority anchored into source NPC state-chain proofs, arbitration priority sweep to source Search engaged with evaluation-driven facing tick, source maze-spanning real-distance triple-speed pursuit, source liveness heartbeat first-fatal-blow timestamp latch survived dynamic-charge overground reflect, source spellbook index collision not dropping nested entries, source foe-state precedence over LOS dice flee, source eval-driven pursuit trigger translated to trigger-fired diagnostics, eighth authored erratum closing source post-floor ErrorOnMissingName stderr write during runtime meta-data JSON key rename, eighth authored erratum footnote closing source quiet mid-frame return with full side-effect safety -, attack and special-attack animation primitives, better range-signal clamp, nearby-landing-point chase coordinator tie-break, oversized-dimension back-peel and crouch strafe, destination projection oversized cancel, confusion yaw override, boundary landing realign, final-approach wall separation, corner-stall recovery with 0.6 s hold, cardinal-edge snap with 6 deg threshold, clamped NPC weight vocabulary, slurp-state override accessors, source NPC alert state, source NPC wall-stuck threshold, Search delta cap proportionally derived shared X-axis scale factor correcting source Y-axis footnote, residual cardinal edge snap then sets faceLock and uses orthogonal-slurp on follow-up push, and first-encounter combat state. No manifest marker parsing, raw Arena asset bytes, replacement bytes, live save files, audio samples, texture pixels, mesh vertices, input logs, or user/input logs.";

        /// <summary>
        /// These counts are separate fields, so a scene can report, say, 2 combat entities and 1
        /// behavior component. ArenaGrayboxCombatEntity.TakeDamage treats the behavior component as
        /// optional and applies full damage when it is absent.
        /// </summary>
        public int EntitySpawnMarkerCount;
        public int CombatEntityCount;
        public int EnemyBehaviorComponentCount;
        public int PlayerStartMarkerCount;
        public int PlayablePawnCount;
        /// <summary>
        /// The …Configured flags from here down are independent of each other and of the counts
        /// above.
        /// </summary>
        public bool SpawnEncounterConfigured;
        public bool TargetTrackingConfigured;
        public bool RaycastHitBehaviorConfigured;
        public bool ContactDamageBehaviorConfigured;
        public bool DefeatBehaviorConfigured;
        /// <summary>
        /// ArchetypeCount and ArchetypeNames are kept apart, and nothing ties the number of names
        /// in the text to the count.
        /// </summary>
        public int ArchetypeCount;
        public bool ArchetypeTuningConfigured;
        public bool CasterSpellBehaviorConfigured;
        /// <summary>
        /// RuntimeComponentName holds a component name as text and is not resolved to a type, so a
        /// misspelling is stored as is.
        /// </summary>
        public string RuntimeComponentName = "";
        public string ArchetypeNames = "";
        /// <summary>
        /// MissingEnemyBehaviorChecks is free text that is not rebuilt from the flags, so the two
        /// can disagree.
        /// </summary>
        public string MissingEnemyBehaviorChecks = "";
        public string RuntimeStateFields = "";
        /// <summary>
        /// DataBoundary is descriptive text with no effect on behavior.
        /// </summary>
        public string DataBoundary = "Unity-builder-local generated component scan only; no manifest parsing, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
    }
}
