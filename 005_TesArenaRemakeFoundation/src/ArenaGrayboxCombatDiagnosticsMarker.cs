/*
 * Records a combat readiness snapshot as serialized fields: counts of spawn markers, combat
 * entities and trigger colliders, player and proof-spell tuning numbers, spellbook contents, input
 * key names, and pass/fail flags. Values sit side by side with no methods deriving one from
 * another, so a count, its matching name list and its flag can drift apart if they are set
 * separately. Numbers default to zero, flags to false, and strings to their declared initializers.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    // Generated Graybox-only diagnostics marker summarizing combat entity, attack input, damage, and defeat bindings.
    // It does not parse manifest marker files, save files, raw Arena assets, audio samples,
    // texture pixels, mesh vertices, input logs, or user activity logs.
    public sealed class ArenaGrayboxCombatDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Scheme identifies this marker kind, because each marker class declares a different
        /// value. Components already serialized in a scene keep their stored text even if this
        /// initializer changes.
        /// </summary>
        public string Scheme = "arena-graybox-combat-diagnostics-v1";
        /// <summary>
        /// Status is a single free-text line that the class never splits or validates, so its
        /// wording has no effect on the numeric and boolean fields.
        /// </summary>
        public string Status = "Builder-local Unity world prefab player combat metadata binds attack bindings, Assault/Fighter attack-mode names, attack-mode cooldown-index damage multipliers, AttackModeCycle list, Smash/Chop/Swish/Thrust action set, SpecialAttackMode=2 starter, SpellHitSfx-plus-Chop dual haptic, HitSfx and SparkleSfxHit single haptic, recovered 5-color hit-zone assertion, input-scheme-specific attack/defend affordance cues, include-nearby-on-caster aim threshold, Spell Point combat tuning, 58-spell table, 20-payload effectParam row formats, and Spellbook-first hotbar defaults - attack transition out of Idle through the damage/mana path, attack cooldown throttling, attack-mode cycling, Spell Point mana recovery from zero, Spell Point exact mana-cost consume or defer in zero payload, recharge-consumes-mana, the restored fill-only per-archetype MaxHealth lookup plus optional tutorial overrides, alert threat-tier preaggro motion state, partial crouch mid-height traversal, end-to-end inventory overlay open pause close resume, defensive ward-066 spell damage reduction and Counterspell magicka-to-health conversion through generated spell-by-component behavior, timed Chameleon invisibility, Night Eye lighting, Detect Life target overlays, Water Breathing timers, Spell Maker authored-components path, live-shifted Spell selection HUD status, boot-source-loaded Spell cast setup through the Spell Maker family, origin/direction Spell cast-context state, Spell caster effect-state influence including Silence denial, enemy target/contact/defeat HUD feedback, Spell Point mana recovery and reserve use, Spell Point mana-cost hard-stop on zero, per-spell cast cooldown, short blocking contact feedback for stamina-based movement, provisional walk/run stamina model, damage-scaled health-cost damage for oversized strikes, near-zero health collapse defeat, ALT block damage preemption, first-encounter target tracking, contact damage, and defeat state, focus-gated sword hotbar swing input, 8-direction affordance cues, attack-state clamp, live post-strike aim matching, spell-vs-detector seek split ray types for wall checks, selected-hotbar equip/deselect presentation flags, matching-family offensive spell effect metadata with elemental-damage source-channel support including Acid, resistance plus weakness modeling, evaluate-style soft-strength resistance scaling, spell-hit detector dual-ray side oracle, spell-effect-subsystem area propagation expansion cap, spell effect target dispatcher, Counterspell unwilling enemy kill path, affected-destination beam detectors, spell-seek beam steering via spellSeek with per-family rates, lookahead ray smoothing window for non-straight-aim targeting, ambient loop-sound spell-cast runtime state, shared 3-attempt offensive 4-second countdown-timer initialization, nonzero spell effect-mask family transition plus effect-state timer initialization, maintained-effect offensive and hold-decay math including caster hold-decay, next-hold spell block suppression with spell-action source blocks, source-facing spell effect vectors, 16.0 m walk and 25.0 m run-gated move speed shared-resolver diagnostics, shared 2.0 m opening roll threshold on all 8-direction affordance cues for attack/defend, aim-aware attack cues, attack-state clamp with sword double-radius recovery span, cross-body weapon attack support with full secondary-weapon sheath motion, held-attack charge state plus hold-scaled release, expected-damage preview, four independent defend blend lanes covering recover-only, defend-only, recover-to-defend, and full attack-to-defend with sword-speed defend-end transition status, aim-threshold damage scaling sampled from durable client attack records, separated player and enemy defense clamps for tier-based aim-gated damage reduction, and the first-dungeon combat state. It does not parse manifest marker files, save files, raw Arena assets, audio samples, texture pixels, mesh vertices, input logs, or user activity logs.";

        /// <summary>
        /// EntitySpawnMarkerCount and CombatEntityCount are stored separately, so a scene can
        /// report markers without entities or the reverse. Compare the two rather than assuming
        /// they match.
        /// </summary>
        public int EntitySpawnMarkerCount;
        public int CombatEntityCount;
        public int EntityCombatTriggerColliderCount;
        public int PlayerStartMarkerCount;
        public int PlayablePawnCount;
        /// <summary>
        /// This defaults to 0, unlike ArenaGrayboxCombatEntity.MaxHealth, which starts at 30. An
        /// unassigned marker therefore does not reflect the component's default.
        /// </summary>
        public float CombatEntityDefaultMaxHealth;
        public float PlayerAttackDamage;
        /// <summary>
        /// AttackModeCount is a plain int, while AttackModeNames and AttackModeDamageMultipliers
        /// below are single strings. Any per-mode pairing between them lives in their text, not in
        /// typed arrays.
        /// </summary>
        public int AttackModeCount;
        public bool AttackModeDamageConfigured;
        public bool ManualCombatControlsConfigured;
        /// <summary>
        /// These values describe one proof spell. ProofSpellComponentCount and
        /// ProofSpellUsesComponentDefinition are stored independently of
        /// ProofSpellComponentSummary.
        /// </summary>
        public float ProofSpellManaCost;
        public float ProofSpellDamage;
        public int ProofSpellComponentCount;
        public bool ProofSpellUsesComponentDefinition;
        /// <summary>
        /// SpellbookSpellCount and SpellbookSpellNames are likewise separate fields, so a count of
        /// zero can sit next to a filled name list.
        /// </summary>
        public int SpellbookSpellCount;
        public bool SpellbookConfigured;
        public bool ProofSpellConfigured;
        /// <summary>
        /// This is a per-second rate. For comparison, ArenaGrayboxCombatEntity's own
        /// ContactDamagePerSecond starts at 6.
        /// </summary>
        public float CombatEntityContactDamagePerSecond;
        public bool RaycastCombatConfigured;
        public bool ContactDamageConfigured;
        public bool DefeatStateConfigured;
        /// <summary>
        /// The string fields from here down hold key names, names and summaries as text and start
        /// empty rather than null.
        /// </summary>
        public string AttackModeNames = "";
        public string AttackModeDamageMultipliers = "";
        public string AttackModeCycleKey = "";
        public string SpellCastKey = "";
        public string SpellCycleKey = "";
        public string ProofSpellName = "";
        public string ProofSpellEffectKind = "";
        public string ProofSpellComponentSummary = "";
        public string SpellbookSpellNames = "";
        public string SpellbookComponentKinds = "";
        /// <summary>
        /// Both fields are text only. Whether MissingCombatChecks agrees with the boolean flags
        /// above depends on how both were assigned.
        /// </summary>
        public string MissingCombatChecks = "";
        public string RuntimeStateFields = "";
        /// <summary>
        /// DataBoundary is descriptive text; it restricts nothing at run time.
        /// </summary>
        public string DataBoundary = "Unity-builder-local generated component scan only; no manifest parsing, save files, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
    }
}
