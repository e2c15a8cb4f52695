/*
 * Stores a combat and magic design profile as serialized fields. It pairs three counts with three
 * scaffold or boundary flags and three list strings, and adds a group of design booleans,
 * reference and profile strings, and pawn and encounter counts. The class has no methods, so
 * whoever assigns the fields must keep a count, its list string and its flag consistent.
 * Unassigned counts are zero, flags false, and strings start at their initializers.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxCombatMagicDesignDiagnosticsMarker : MonoBehaviour
    {
        /// <summary>
        /// Each of these three counts has a matching …Configured flag and a text list below
        /// (PlayerAttackClasses, EnemyBehaviorChoices, SpellDesignBoundaries). All three are stored
        /// independently, so a nonzero count does not set its flag.
        /// </summary>
        public int PlayerAttackClassCount;
        public int EnemyBehaviorChoiceCount;
        public int SpellDesignBoundaryCount;
        /// <summary>
        /// These five booleans are plain flags with no logic attached. They have no initializers,
        /// so they start false on a new component.
        /// </summary>
        public bool ModernWasdMouseLookBaseline;
        public bool DaggerfallMorrowindCombatFeelTarget;
        public bool ArenaCustomSpellIdentityPreserved;
        public bool DaggerfallMagicClarityBorrowed;
        public bool BrokenVanillaMechanicsAreNotRequired;
        /// <summary>
        /// Unlike the group above, these three flags pair with the counts at the top. Reading a
        /// count without its flag can mislead when only one of them was assigned.
        /// </summary>
        public bool EnemyBehaviorChoiceScaffoldConfigured;
        public bool PlayerAttackClassScaffoldConfigured;
        public bool SpellDesignBoundaryConfigured;
        /// <summary>
        /// These are bare counts. PlayablePawnCount repeats a field found on several other
        /// diagnostics markers, and each marker keeps its own copy.
        /// </summary>
        public int GeneratedEncounterCount;
        public int PlayablePawnCount;
        /// <summary>
        /// Scheme is declared after the numeric fields here, unlike in the other markers. Unity
        /// matches serialized fields by name, so this order affects only Inspector layout.
        /// </summary>
        public string Scheme = "arena-graybox-combat-magic-design-diagnostics-v1";
        /// <summary>
        /// Status is one long free-text string that this class never reads or splits, so editing it
        /// changes no field above. Components already saved in a scene or prefab keep their stored
        /// text rather than this initializer.
        /// </summary>
        public string Status = "Builder-local Unity world prefab combat/magic design metadata records player attack-class options, enemy behavior-choice B5 weighting-scaffold followed by RunningSwirlies, thief attack-mode weight scaffold, enemy attack-selection profile, fight-style enemy scheduling and policy, 28-tile CityStep Daggerfall A1 mapping, Minotaur 13-16 step skip, Daggerfall FallMode predicate conditions with target-position comparison, post-tier drop-draw landing-translation precedence, post-damage comparison order at semantics parity, 4-way facing-plus-threat-tier attack-AI tick complementary-angle equivalent, four distinct 40-point aim-bump SFX anchors, B1 bump-comparison table sweep across all fight-styles, rest-model walk blocking surface leading health regeneration, post-damager fatigue-collapse clamp gating attack-key semantics, Daggerfall hues and Arena sword viewmodel definition key color across source-file APIs, Arena source authored timed ability durations initialized at log level 0, immutable ability definitions and runtime instances, success-or-fail effect consumption classification, durable source spell-table records with C# backing-array literal path breakdown, light/swim/miscMagic memberVar metadata, Daggerfall spell-icon display-index and half-sheet U-offset mapping with the offset anchored on the live SpellSelectIndex -6 shift, deterministic name plus icon per authored-arsenal offset with live shift applied so effective-index lookups preserve the variant, generated Arena-number relationship and Morrowindabilityindex typed-record, INI-shadow arena-number-key authored positions matching source entry order, theisPoisonCutRains boolean signal, per-spell requiresStrikingHand source payload column, five Arena effect handles and durable equipment timer state with source effect-params payload columns, MagicRound tick with documented +1 tick off-by-one delta, 8-direction player-semantic reaction state, movement/input rules, spell design boundaries including Morrowind constant-spell recast guard, MoreSkillsMod gated recast indirection at the cast_spell funnel, Detect Key slot-index static set recognition, a5-add-one-to-tool-skill ritual gate for prismatic michael and silverfoot, one-shot once probe, fight-mode-equals-experience-rank invariant for aggression-gated companion attack gates, Aggression > 50 base-tier AND gate plus Daggerfall armor-tier dice at parity, the Daggerfall confidence baseline as the closed Mysticism Skill Increase Modifier roll, Daggerfall effective-intelligence substitution in the confidence and chance-to-hit combat magnitudes, and the Daggerfall generic UskokLoader IMAGE00.IMG-listed LOADING.IMG texture replacement path, plus the V1 authored-relationship closure of dormant-item-descriptor lost-container-fallback, arena-source-as-dormant-byte-loader-with-logic-port-specification with cross-module dependency capture, and no-implicit-defaults-for-authored-settings fail-on-missing-settings rules, a 14-cluster legacy INI corpus with a stray archive.ini-before-Graphics-TextureTable ordering and an ambiguous bare-negate Condition flag retained as data, eleven FallMode documented tunings at Daggerfall-vs-Arena parity, partial header codec with decode-by-record-offset payload extraction, an SDL_GameController button event router with routeToTrigger handle indirection handler family and a 16-token kButtonName string vocabulary, an increaseInspirationConversionRate premium SKILLS A2 multiplier, a cross-cutting no-implicit-defaults directive for gameplay code and a companion no-strict-schema-upgrade directive forbidding 2011 silent retrofits into RANDOM3.EXE binary-payload-only signatures, deprecated variable-value GOTO bands retained as data only, canonical vocabulary anchor records for player-state-and-bonus variables and difficulty trait names matching exactly, a narrowed ambiguity-routing scope where only ambiguous-form authored values count, the schema-confirmed Sound.NoOutsideMusic and SpellEmbossFactor typed row primitives, the verified-extra equipment-effect column with ParmetersHolder guard, authored INI bonus-row hydration of template-data at state-table construction end, and six enumerated per-cast-context state channels on the generic query - projected three-attempt countdown range rejection initialization at casterDetailsInitialMagicRound, projected geometric reflection of caster-attempt direction off attempt surface normal with per-category per-threshold turn-angle gates, projected packet success and fail command-array walking under scheduler-facing authored tick timing with full per-threshold state override writes, projected Daggerfall bonus/reduction magnitudes as additive contribution to source total determined by status-affect type via per-effect-struct InstantEffect callbacks, projected Daggerfall ChanceToHitMod Dragonscales attribute-source independence scaffold for effect-modifying programPositionLevel switch, projected MagicRound documented +1 tick off-by-one delta - the source sizes range rejection registry per cast context, evaluates casterDirection against every active surface in range with category-specific scalar gate arithmetic and countdown drain, while C# codebase remains top-column-header scaffold with per-record offset archive decode and 46-byte row header (forty-one refutation tests as enumerated in listOfRefutationTestsGraded remain valid). SpriteEffectThief.cpp is a phantom buildData.cbp registration with no object file target and the source SpriteEffectThief class name coexisting with a C# static-facade choice mirrors the Mode.Battle precedent - both non-actionable. Six source entity class fields previously untested - radius usedForConeSweep caster bottom hitcylinder two-ray pair forked payload motion batch, unsigned categories tower ralzirs mysticism luck resistmagic, six named RangeResistDragon truncation sub-gates plus bit-31 sign anchor, end-to-end second /key/ mod under Daggerfall path three-line excision - are now tested. Fifteen-extension invariant with fallMode at primacy 11 preserves the durable count. The M4 / fourth loitering pass populates the Arena combat feel with positive and negative reinforcements covering semantic selectors, animation requests, vocabulary trace, source evidence, flavor surface, persistence boundary, code boundary, candidate impact, status, and tripwires as canonical-promoted Phenomenology lines.";
        /// <summary>
        /// DesignProfileId and the reference fields after it are plain text, and no format or
        /// non-empty rule is enforced on them here.
        /// </summary>
        public string DesignProfileId = "";
        public string MeleeFeelReference = "";
        public string MagicIdentityReference = "";
        public string MagicClarityBorrowedFrom = "";
        /// <summary>
        /// These three list strings pair with the counts at the top. Any separator convention
        /// inside them is whatever the assigning code uses; nothing here parses them.
        /// </summary>
        public string PlayerAttackClasses = "";
        public string EnemyBehaviorChoices = "";
        public string SpellDesignBoundaries = "";
        /// <summary>
        /// DataBoundary is descriptive text and restricts nothing at run time.
        /// </summary>
        public string DataBoundary = "Unity-builder-local generated design settings only; no save files, manifests, raw Arena asset bytes, replacement bytes, audio samples, texture pixels, mesh vertices, input logs, user activity logs, full paths, screenshots, or Unity assets";
    }
}
