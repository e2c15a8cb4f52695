/*
 * Resolves population data for actors from JSON registries attached as text assets, or from
 * resolver delegates that a provider assigns at runtime, and caches each exact record it finds.
 * Visual bindings are matched by longest source prefix after generated-citizen direction ids are
 * normalized. Visuals produced by the lazy resolver are appended to Visuals. Actor profiles first
 * require the actor's template and then branch on its kind: class-backed humanoids pass class
 * cross-checks and the humanoid combat generator, while creatures go through the movement and
 * combat authority registries. Humanoid presentation binding chains the combat profile,
 * presentation bundle, component placements and visuals, and checks the frame count of each bound
 * part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Registry references are saved with the asset. The resolver delegates and caches below are
    /// NonSerialized, so they exist only at runtime and must be bound again for every loaded
    /// instance.
    /// </summary>
    [CreateAssetMenu(
        menuName = "TES Arena/Population Asset Catalog V01",
        fileName = "ArenaPopulationAssetCatalogV01")]
    public sealed class ArenaPopulationAssetCatalogV01 : ScriptableObject
    {
        public string CatalogId = "ARENA_POPULATION_ASSET_CATALOG_V01";
        /// <summary>
        /// Starts with the bindings saved on the asset. Within this class the array only grows:
        /// TryResolve swaps in a longer copy when the lazy resolver yields a visual whose
        /// StableVisualId is not yet present.
        /// </summary>
        public ArenaPopulationVisualBindingV01[] Visuals = Array.Empty<ArenaPopulationVisualBindingV01>();
        public TextAsset PopulationPackage;
        public TextAsset FixedContentPackage;
        public TextAsset MovementProfile;
        /// <summary>
        /// Any registry asset may be left null. Lookups then depend on the matching Lazy delegate,
        /// and the Read aggregate method for that registry throws.
        /// </summary>
        public TextAsset ActorTemplateRegistry;
        public TextAsset ActorAnimationRegistry;
        public TextAsset EncounterRegistry;
        public TextAsset HumanoidClassRegistry;
        public TextAsset HumanoidPresentationResolver;
        public TextAsset HumanoidPresentationComponentRegistry;
        public TextAsset FixedNpcPresentationRegistry;
        public TextAsset CitizenPresentationRegistry;
        public TextAsset CitizenGenerationRegistry;
        public TextAsset GuardPresentationRegistry;
        public TextAsset NpcRoleRegistry;

        /// <summary>
        /// Provider hooks each return one exact record for a key, or null when they cannot. Callers
        /// treat null as a miss and fall back to the registry file where one is attached.
        /// </summary>
        [NonSerialized]
        internal Func<string, ArenaPopulationVisualBindingV01> LazyVisualResolver;
        [NonSerialized]
        internal Func<string, ActorTemplateRecord> LazyActorTemplateResolver;
        [NonSerialized]
        internal Func<int, HumanoidClassRecord> LazyHumanoidClassResolver;
        [NonSerialized]
        internal Func<string, HumanoidPresentationComponentRecord> LazyHumanoidComponentResolver;
        [NonSerialized]
        internal Func<ArenaSourceEncounterRegistryV02> LazyEncounterRegistryResolver;
        /// <summary>
        /// Template cache keyed case-insensitively by StableId. This dictionary, like the class
        /// cache below, is also the lock object for its Require method.
        /// </summary>
        [NonSerialized]
        private readonly Dictionary<string, ActorTemplateRecord> lazyActorTemplates =
            new Dictionary<string, ActorTemplateRecord>(StringComparer.OrdinalIgnoreCase);
        [NonSerialized]
        private readonly Dictionary<int, HumanoidClassRecord> lazyHumanoidClasses = new Dictionary<int, HumanoidClassRecord>();
        /// <summary>
        /// Created on first use, and replaced wholesale by the full registry when the component
        /// delegate misses.
        /// </summary>
        [NonSerialized] private Dictionary<string, HumanoidPresentationComponentRecord> humanoidComponentsBySource;

        /// <summary>
        /// True only when all five delegates are assigned. A partly bound provider reports false,
        /// even though the hooks it did bind are still called.
        /// </summary>
        public bool LazyPopulationProviderBound =>
            LazyVisualResolver != null && LazyActorTemplateResolver != null && LazyHumanoidClassResolver != null &&
            LazyHumanoidComponentResolver != null && LazyEncounterRegistryResolver != null;
        public int EagerVisualCount { get; internal set; }

        /// <summary>
        /// Throwing wrapper over TryResolve for callers that cannot continue without a visual. A
        /// true result carrying a null binding is also treated as unresolved.
        /// </summary>
        public ArenaPopulationVisualBindingV01 Resolve(string sourceRecordId)
        {
            if (TryResolve(sourceRecordId, out ArenaPopulationVisualBindingV01 resolved) && resolved != null) return resolved;
            throw new InvalidOperationException("Population visual unresolved: " + sourceRecordId);
        }

        public bool TryResolve(string sourceRecordId, out ArenaPopulationVisualBindingV01 resolved)
        {
            // Dynamic citizens have only two on-disk direction sets. Source direction 3
            // deterministically selects the same 01 resource as direction 1, while the
            // non-draw simulation heading remains direction 3 (AGENT.CPP:1406-1438).
            string normalizedSourceRecordId =
                NormalizeGeneratedCitizenDirectionSource(sourceRecordId);
            // The fast path reads Visuals without the lock. An append swaps in a new array instead
            // of changing the old one, so this scan always sees a complete array.
            resolved = FindLoadedVisual(normalizedSourceRecordId);
            if (resolved != null || LazyVisualResolver == null) return resolved != null;
            // With no lazy resolver, a miss returns false before reaching this point. Otherwise
            // the lock makes check, generate and append one step per catalog.
            lock (this)
            {
                // Recheck under the lock, because another thread may have appended the same visual
                // after the fast path.
                resolved = FindLoadedVisual(normalizedSourceRecordId);
                if (resolved != null) return true;
                ArenaPopulationVisualBindingV01 generated = LazyVisualResolver(normalizedSourceRecordId);
                if (generated == null) return false;
                // Append only when no existing binding shares the generated StableVisualId, so
                // repeated misses for one source never duplicate entries.
                if (Visuals.All(value => !string.Equals(
                    value.StableVisualId, generated.StableVisualId, StringComparison.Ordinal)))
                {
                    Visuals = Visuals.Append(generated).ToArray();
                }
                // Rerun the prefix search so that a longer loaded prefix still wins. If the
                // generated binding's prefix does not match the id, the generated binding is
                // returned directly.
                resolved = FindLoadedVisual(normalizedSourceRecordId) ?? generated;
                return true;
            }
        }

        /// <summary>
        /// The longest matching SourcePrefix wins, compared case-insensitively. Equal lengths fall
        /// to the ordinally smallest StableVisualId, so array order does not matter. Blank prefixes
        /// never match. Example: for FMGEN01.CFA, the prefixes FMGEN and FMGEN01 both match, and
        /// FMGEN01 is chosen.
        /// </summary>
        private ArenaPopulationVisualBindingV01 FindLoadedVisual(string normalizedSourceRecordId) =>
            Visuals.Where(visual => !string.IsNullOrWhiteSpace(visual.SourcePrefix) &&
                normalizedSourceRecordId.StartsWith(visual.SourcePrefix,
                    StringComparison.OrdinalIgnoreCase)).OrderByDescending(
                visual => visual.SourcePrefix.Length)
                .ThenBy(visual => visual.StableVisualId, StringComparer.Ordinal)
                .FirstOrDefault();

        /// <summary>
        /// Rewrites the two-digit field of three id shapes to 01 and upper-cases the whole id; any
        /// other id comes back only upper-cased. Null gives an empty string, and blank input is
        /// returned unchanged.
        /// </summary>
        public static string NormalizeGeneratedCitizenDirectionSource(string sourceRecordId)
        {
            if (string.IsNullOrWhiteSpace(sourceRecordId)) return sourceRecordId ?? "";
            char[] characters = sourceRecordId.ToUpperInvariant().ToCharArray();
            // FMGEN followed directly by two digits. FMGEND and FMGENW ids fail this test because
            // their sixth character is a letter.
            bool female = characters.Length >= 7 && StartsWith(characters, "FMGEN") &&
                          char.IsDigit(characters[5]) && char.IsDigit(characters[6]);
            // FMGEND or FMGENW followed by two digits, so the digit field sits one position later
            // than in the first shape.
            bool male = characters.Length >= 8 &&
                        (StartsWith(characters, "FMGEND") || StartsWith(characters, "FMGENW")) &&
                        char.IsDigit(characters[6]) && char.IsDigit(characters[7]);
            // MLGEN, then two digits, then D, T or W as the eighth character.
            bool monster = characters.Length >= 8 && StartsWith(characters, "MLGEN") &&
                           char.IsDigit(characters[5]) && char.IsDigit(characters[6]) &&
                           characters[7] is 'D' or 'T' or 'W';
            // Any digit pair is overwritten, not only 03. For example, FMGEN03X becomes FMGEN01X,
            // MLGEN02T becomes MLGEN01T, and FMGENW03 becomes FMGENW01.
            if (female || monster)
            {
                characters[5] = '0';
                characters[6] = '1';
            }
            else if (male)
            {
                characters[6] = '0';
                characters[7] = '1';
            }
            return new string(characters);
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix test on the character list. The caller upper-cases the id
        /// first, so the literal prefixes match any input casing.
        /// </summary>
        private static bool StartsWith(IReadOnlyList<char> value, string prefix)
        {
            if (value.Count < prefix.Length) return false;
            for (int index = 0; index < prefix.Length; index++)
                if (value[index] != prefix[index]) return false;
            return true;
        }

        /// <summary>
        /// Builds the profile from the actor's template and branches on the template's ActorKind,
        /// not the actor's. Any kind other than HUMANOID_CLASS or CREATURE with a class type in
        /// 1..24 throws.
        /// </summary>
        public ArenaActorProfileV01 ResolveActorProfile(
            ArenaActorInstance actor,
            string animationRegistryId)
        {
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            string actorTemplateId = actor.ActorTemplateId;
            ActorTemplateRecord template = RequireActorTemplate(actorTemplateId);
            if (string.Equals(template.ActorKind, "HUMANOID_CLASS",
                StringComparison.Ordinal))
            {
                // Humanoid stats come from the generated combat profile. The checked cast on
                // LevelRaw throws OverflowException for levels outside 0..255.
                ArenaHumanoidCombatProfileV01 humanoid =
                    ResolveHumanoidCombatProfile(actor, template);
                return new ArenaActorProfileV01
                {
                    TemplateId = actorTemplateId,
                    SpeedRaw = humanoid.SpeedRaw,
                    MaximumHealth = humanoid.MaximumHealth,
                    DamageMinimumInclusive = humanoid.DamageMinimumInclusive,
                    DamageMaximumExclusive = humanoid.DamageMaximumExclusive,
                    AnimationRegistryId = animationRegistryId,
                    OriginalDynamicActorType = 255,
                    SourceExperienceReward = humanoid.SourceExperienceReward,
                    LevelRaw = checked((byte)humanoid.SourceActorLevel),
                    AgilityRaw = humanoid.BoostedAttributesRaw[3],
                    RaceId = humanoid.RaceId
                };
            }
            // Exact source creature templates own their original class-type
            // and bind resolved movement by construction.
            if (!string.Equals(template.ActorKind, "CREATURE", StringComparison.Ordinal) ||
                template.OriginalClassTypeId < 1 || template.OriginalClassTypeId > 24)
                throw new InvalidOperationException("Actor record is neither a source creature nor a class-backed humanoid: " + actorTemplateId);
            // Class type ids 1..24 map to zero-based movement entries 0..23. The combat entry is
            // then picked by the movement entry's dynamic type, not by the class type.
            ArenaCreatureMovementAuthorityV01 movement =
                ArenaCreatureMovementAuthorityRegistryV01.Require(
                    checked((byte)(template.OriginalClassTypeId - 1)));
            ArenaCreatureCombatAuthorityV01 combat =
                ArenaCreatureCombatAuthorityRegistryV01.Require(movement.OriginalDynamicActorType);
            // The movement entry names its own template. A mismatch means the template file and
            // the movement registry assign this class type to different templates.
            if (!string.Equals(movement.ActorTemplateId, actorTemplateId, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Actor-template and movement-profile identities disagree: " + actorTemplateId);
            // Experience reward: dynamic type 0 gives 35 plus five per maximum hit point, type 1
            // gives 60 plus five per point, and every other type gives none. Example: type 1 with
            // HitPoints.Maximum 12 gives 60 + 60 = 120. The checked cast throws on a negative or
            // overflowing sum.
            uint reward = movement.OriginalDynamicActorType switch
            {
                0 => checked((uint)(35 + template.HitPoints.Maximum * 5)),
                1 => checked((uint)(60 + template.HitPoints.Maximum * 5)),
                _ => 0u
            };
            // Damage.Maximum is passed as the exclusive upper bound, so the template's damage
            // range is read as half-open.
            return new ArenaActorProfileV01
            {
                TemplateId = actorTemplateId,
                SpeedRaw = movement.SpeedRaw,
                MaximumHealth = template.HitPoints.Maximum,
                DamageMinimumInclusive = template.Damage.Minimum,
                DamageMaximumExclusive = template.Damage.Maximum,
                AnimationRegistryId = animationRegistryId,
                OriginalDynamicActorType = movement.OriginalDynamicActorType,
                SourceExperienceReward = reward,
                LevelRaw = combat.LevelRaw,
                AgilityRaw = combat.AgilityRaw,
                WillpowerRaw = template.SourceWillpowerRaw
            };
        }

        // Test/non-provider convenience only. Never synthesize a source-live actor here.
        public ArenaActorProfileV01 ResolveActorProfile(string actorTemplateId,
            string animationRegistryId)
        {
            // Throwaway instance that carries only ids. The main overload reads its
            // ActorTemplateId and branches on the template's kind, so the CREATURE kind set here
            // does not steer it.
            var creature = new ArenaActorInstance();
            creature.StableInstanceId = "SOURCE-CREATURE-PROFILE-" + actorTemplateId;
            creature.ActorTemplateId = actorTemplateId;
            creature.ActorKind = "CREATURE";
            return ResolveActorProfile(creature, animationRegistryId);
        }

        /// <summary>
        /// Looks up the actor's template, then applies the same checks and generator as the
        /// humanoid branch of ResolveActorProfile.
        /// </summary>
        public ArenaHumanoidCombatProfileV01 ResolveHumanoidCombatProfile(
            ArenaActorInstance actor)
        {
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            ActorTemplateRecord template = RequireActorTemplate(actor.ActorTemplateId);
            return ResolveHumanoidCombatProfile(actor, template);
        }

        public ArenaHumanoidPresentationRuntimeBindingV01
            ResolveHumanoidPresentationRuntimeBinding(ArenaActorInstance actor)
        {
            // The combat profile is resolved first. That call also rejects a null actor with
            // ArgumentNullException before any actor field below is read.
            ArenaHumanoidPresentationBundleV01 presentation =
                ArenaHumanoidPresentationResolverV01.ResolveCombatBundle(
                    ResolveHumanoidCombatProfile(actor));
            // The actor must already carry the bundle's resolver id and its first walk asset. This
            // keeps a stored presentation in step with what the generated profile selects.
            if (!string.Equals(actor.PresentationResolverId, presentation.ResolverId,
                    StringComparison.Ordinal) ||
                !string.Equals(actor.PresentationSourceAssetId,
                    presentation.WalkBodySourceAssets[0], StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Humanoid actor and exact source presentation bundle disagree: " +
                                                    actor.StableInstanceId);
            // Pairs a decoded visual with its placement offsets. Both lookups throw when
            // unresolved, and a visual with no direction-1 frames is rejected here, before the
            // per-part frame counts below.
            ArenaHumanoidPresentationComponentBindingV01 Bind(string sourceAssetId)
            {
                HumanoidPresentationComponentRecord component =
                    RequireHumanoidComponent(sourceAssetId);
                ArenaPopulationVisualBindingV01 binding = Resolve(sourceAssetId);
                if (binding.Direction1.Length == 0)
                    throw new InvalidOperationException("Humanoid component has no decoded frames: " + sourceAssetId);
                return new ArenaHumanoidPresentationComponentBindingV01
                {
                    Visual = binding,
                    SourceXOffset = component.SourceXOffset,
                    SourceYOffset = component.SourceYOffset
                };
            }
            // Every walk asset is bound, and can throw, before the count check runs. The bundle
            // needs five files of six frames each.
            ArenaHumanoidPresentationComponentBindingV01[] walkDirections =
                presentation.WalkBodySourceAssets.Select(Bind).ToArray();
            if (walkDirections.Length != 5 || walkDirections.Any(value => value.Visual.Direction1.Length != 6))
                throw new InvalidOperationException("Humanoid walking bundle must contain five exact six-frame direction files: " +
                                                    actor.StableInstanceId);
            ArenaHumanoidPresentationComponentBindingV01 attackBody =
                Bind(presentation.AttackBodySourceAsset);
            if (attackBody.Visual.Direction1.Length != 3)
                throw new InvalidOperationException("Humanoid action body must contain exactly three source frames: " +
                                                    actor.StableInstanceId);
            // Weapon and shield overlays are optional and stay null when the bundle names none.
            // When present, each is bound and frame-checked like the body.
            ArenaHumanoidPresentationComponentBindingV01 weaponOverlay =
                presentation.AttackWeaponOverlaySourceAsset == null ? null :
                Bind(presentation.AttackWeaponOverlaySourceAsset);
            ArenaHumanoidPresentationComponentBindingV01 shieldOverlay =
                presentation.ShieldOverlaySourceAsset == null ? null :
                Bind(presentation.ShieldOverlaySourceAsset);
            if (weaponOverlay != null && weaponOverlay.Visual.Direction1.Length != 3)
                throw new InvalidOperationException("Humanoid weapon overlay must contain three source frames.");
            if (shieldOverlay != null &&
                shieldOverlay.Visual.Direction1.Length is not 3 and not 9)
                throw new InvalidOperationException("Humanoid shield overlay must contain three or nine source frames.");
            // Every humanoid uses the same shared death visual, which must be a single frame.
            ArenaPopulationVisualBindingV01 deathAnimation = Resolve("DEADBODY.IMG");
            if (deathAnimation.Direction1.Length != 1)
                throw new InvalidOperationException("Human death flat must contain exactly one source frame.");
            return new ArenaHumanoidPresentationRuntimeBindingV01
            {
                ResolverId = presentation.ResolverId,
                SourceAttackAction = presentation.SourceAttackAction.ToString().ToUpperInvariant(),
                AuthorityStatus = presentation.AuthorityStatus,
                WalkDirections = walkDirections,
                AttackBody = attackBody,
                AttackWeaponOverlay = weaponOverlay,
                ShieldOverlay = shieldOverlay,
                DeathBody = deathAnimation
            };
        }

        /// <summary>
        /// Parses the whole component registry. It accepts the registry only with exactly 111
        /// records, unique non-blank source asset ids (case-insensitive) and non-negative offsets;
        /// otherwise it throws rather than return a partial set.
        /// </summary>
        public HumanoidPresentationComponentRecord[] ReadHumanoidPresentationComponents()
        {
            if (HumanoidPresentationComponentRegistry == null)
                throw new InvalidOperationException("Humanoid presentation component aggregate is disabled; request one exact source component.");
            string json = HumanoidPresentationComponentRegistry.text;
            // The snake-case policy maps JSON keys such as source_x_offset onto SourceXOffset.
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
            HumanoidPresentationComponentDocument document =
                JsonSerializer.Deserialize<HumanoidPresentationComponentDocument>(json, options) ??
                throw new InvalidOperationException("Humanoid presentation component registry deserialized to null.");
            if (document.Records.Length != 111 ||
                document.Records.Select(value => value.SourceAssetId)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Count() != document.Records.Length ||
                document.Records.Any(value => string.IsNullOrWhiteSpace(value.SourceAssetId) ||
                                              value.SourceXOffset < 0 || value.SourceYOffset < 0))
                throw new InvalidOperationException("Humanoid presentation component registry placement authority is incomplete.");
            return document.Records;
        }

        /// <summary>
        /// Lookup order is cache, then component delegate, then the whole registry file. Only a
        /// miss in all three throws.
        /// </summary>
        private HumanoidPresentationComponentRecord RequireHumanoidComponent(string sourceAssetId)
        {
            humanoidComponentsBySource ??= new Dictionary<string, HumanoidPresentationComponentRecord>(
                StringComparer.OrdinalIgnoreCase);
            if (humanoidComponentsBySource.TryGetValue(sourceAssetId, out HumanoidPresentationComponentRecord cached))
                return cached;
            if (LazyHumanoidComponentResolver != null)
            {
                HumanoidPresentationComponentRecord resolved =
                    LazyHumanoidComponentResolver(sourceAssetId);
                if (resolved != null)
                {
                    // Cached under the record's own SourceAssetId. The dictionary compares
                    // case-insensitively, so other casings of that id hit this entry.
                    humanoidComponentsBySource.Add(resolved.SourceAssetId, resolved);
                    return resolved;
                }
            }
            if (HumanoidPresentationComponentRegistry != null)
            {
                // Replaces the cache with all validated records and drops entries the delegate
                // added earlier. A later miss on those ids goes back to the delegate first.
                humanoidComponentsBySource = ReadHumanoidPresentationComponents().ToDictionary(
                    value => value.SourceAssetId, StringComparer.OrdinalIgnoreCase);
                if (humanoidComponentsBySource.TryGetValue(sourceAssetId, out HumanoidPresentationComponentRecord component))
                    return component;
            }
            throw new InvalidOperationException("Humanoid source component placement unresolved: " + sourceAssetId);
        }

        /// <summary>
        /// Cross-checks three sources before generating. The template record, the actor and the
        /// class registry must agree on class id and full class code, and the class record's
        /// hit-die byte must equal the generator's table.
        /// </summary>
        private ArenaHumanoidCombatProfileV01 ResolveHumanoidCombatProfile(
            ArenaActorInstance actor,
            ActorTemplateRecord record)
        {
            // Every nullable input the generator needs must be set on both record and actor. The
            // record's kind is checked here because the public overload does not check it.
            if (!string.Equals(record.ActorKind, "HUMANOID_CLASS",
                    StringComparison.Ordinal) ||
                record.OriginalClassId == null || record.OriginalClassCode == null ||
                actor.OriginalClassId == null || actor.OriginalClassCode == null ||
                actor.SourceActorLevel == null || actor.CombatGenerationRngPrestate == null)
                throw new InvalidOperationException("Humanoid actor generation inputs are incomplete: " +
                                                    actor.ActorTemplateId);
            int classId = record.OriginalClassId.Value;
            int code = record.OriginalClassCode.Value;
            if (classId != actor.OriginalClassId.Value ||
                code != actor.OriginalClassCode.Value ||
                code != ArenaHumanoidPresentationResolverV01.FullClassCode(classId))
                throw new InvalidOperationException("Humanoid actor and source class registry disagree: " + actor.ActorTemplateId);
            HumanoidClassRecord classRecord = RequireHumanoidClass(classId);
            if (!string.Equals(classRecord.StableId, actor.ActorTemplateId, StringComparison.Ordinal) ||
                classRecord.FullClassCode != code ||
                classRecord.HitDieTableByte !=
                ArenaHumanoidCombatProfileGeneratorV01.HitDieForClass(classId))
                throw new InvalidOperationException("Humanoid hit-die registry disagrees with the source constructor: " + actor.ActorTemplateId);
            // The profile id is read from the actor, not from the template or the class record.
            if (!string.Equals(actor.CombatGenerationProfileId,
                    "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01", StringComparison.Ordinal))
                throw new InvalidOperationException("Humanoid actor selected an unexpected combat generator: " +
                                                    actor.ActorTemplateId);
            return ArenaHumanoidCombatProfileGeneratorV01.Generate(
                actor.StableInstanceId,
                classId,
                actor.SourceActorLevel.Value,
                actor.CombatGenerationRngPrestate.Value,
                actor.SourceActorLevelAuthority);
        }

        /// <summary>
        /// Parses the full template file on every call, with no caching. A document without a
        /// records key yields the empty default array, not null.
        /// </summary>
        public ActorTemplateRecord[] ReadActorTemplates()
        {
            if (ActorTemplateRegistry == null)
                throw new InvalidOperationException("Actor template aggregate is disabled; request one exact actor template.");
            string json = ActorTemplateRegistry.text;
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
            ActorTemplateRegistryDocument document =
                JsonSerializer.Deserialize<ActorTemplateRegistryDocument>(json, options) ??
                throw new InvalidOperationException("Actor template registry deserialized to null.");
            return document.Records;
        }
        /// <summary>
        /// Tries the cache, then the delegate, then a whole-file scan. The result is cached under
        /// its own StableId, and matching is case-insensitive in both the cache and the scan.
        /// </summary>
        public ActorTemplateRecord RequireActorTemplate(string stableId)
        {
            if (string.IsNullOrWhiteSpace(stableId)) throw new ArgumentException("Actor template identity is required.", nameof(stableId));
            // The dictionary is the lock, so concurrent template lookups run one at a time,
            // including delegate calls and file parses.
            lock (lazyActorTemplates)
            {
                if (lazyActorTemplates.TryGetValue(stableId, out ActorTemplateRecord cached)) return cached;
                // When the delegate returns null, the whole file is parsed again for each missing
                // id. SingleOrDefault throws if two records' ids differ only by case.
                ActorTemplateRecord resolved = LazyActorTemplateResolver?.Invoke(stableId);
                // Fall back to the whole-file reader when no provider resolves the template.
                if (resolved == null && ActorTemplateRegistry != null)
                    resolved = ReadActorTemplates().SingleOrDefault(value =>
                        string.Equals(value.StableId, stableId, StringComparison.OrdinalIgnoreCase));
                if (resolved == null) throw new InvalidOperationException("Actor template exact route unresolved: " + stableId);
                lazyActorTemplates.Add(resolved.StableId, resolved);
                return resolved;
            }
        }

        /// <summary>
        /// Maps class type 1..24 to a template id through the movement registry, then confirms the
        /// template points back to the same class type and is a CREATURE. Example: class type 5
        /// reads movement entry 4.
        /// </summary>
        public ActorTemplateRecord RequireCreatureActorTemplate(int originalClassTypeId)
        {
            if (originalClassTypeId < 1 || originalClassTypeId > 24)
                throw new ArgumentOutOfRangeException(nameof(originalClassTypeId));
            string stableId = ArenaCreatureMovementAuthorityRegistryV01.Require(
                checked((byte)(originalClassTypeId - 1))).ActorTemplateId;
            ActorTemplateRecord template = RequireActorTemplate(stableId);
            if (template.OriginalClassTypeId != originalClassTypeId ||
                !string.Equals(template.ActorKind, "CREATURE", StringComparison.Ordinal))
                throw new InvalidOperationException("Creature actor template exact route disagrees with source class: " +
                                                    originalClassTypeId);
            return template;
        }
        /// <summary>
        /// Unlike template and class lookups, an attached file wins here, and the delegate is used
        /// only when no file is attached. Nothing is cached, so each file-backed call parses and
        /// validates again.
        /// </summary>
        public ArenaSourceEncounterRegistryV02 ReadEncounterRegistry()
        {
            if (EncounterRegistry == null)
            {
                ArenaSourceEncounterRegistryV02 exactResolved = LazyEncounterRegistryResolver?.Invoke();
                if (exactResolved != null) return exactResolved;
                throw new InvalidOperationException(
                    "Encounter registry exact source route is missing.");
            }
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
            ArenaSourceEncounterRegistryV02 document =
                JsonSerializer.Deserialize<ArenaSourceEncounterRegistryV02>(EncounterRegistry.text, options);
            if (document == null)
                throw new InvalidOperationException("Encounter registry deserialized to null.");
            ArenaEncounterActorFactoryV01.ValidateRegistry(document);
            return document;
        }

        /// <summary>
        /// Parses the full class file on every call. If the records key is absent, the result is
        /// the empty default array.
        /// </summary>
        public HumanoidClassRecord[] ReadHumanoidClasses()
        {
            if (HumanoidClassRegistry == null)
                throw new InvalidOperationException("Humanoid class aggregate is disabled; request one exact class record.");
            string json = HumanoidClassRegistry.text;
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            };
            HumanoidClassRegistryDocument document =
                JsonSerializer.Deserialize<HumanoidClassRegistryDocument>(json, options) ??
                throw new InvalidOperationException("Humanoid class registry deserialized to null.");
            return document.Records;
        }
        /// <summary>
        /// Same order as RequireActorTemplate (cache, delegate, then whole file), keyed by integer
        /// class id. SingleOrDefault throws on duplicate class ids in the file.
        /// </summary>
        public HumanoidClassRecord RequireHumanoidClass(int originalClassId)
        {
            lock (lazyHumanoidClasses)
            {
                if (lazyHumanoidClasses.TryGetValue(originalClassId, out HumanoidClassRecord cached)) return cached;
                HumanoidClassRecord resolved = LazyHumanoidClassResolver?.Invoke(originalClassId);
                if (resolved == null && HumanoidClassRegistry != null)
                    resolved = ReadHumanoidClasses().SingleOrDefault(value => value.OriginalClassId == originalClassId);
                if (resolved == null) throw new InvalidOperationException("Humanoid class exact route unresolved: " + originalClassId);
                // Cached under the requested id, whereas templates are cached under the record's
                // own StableId.
                lazyHumanoidClasses.Add(originalClassId, resolved);
                return resolved;
            }
        }

        /// <summary>
        /// JSON root shapes: each registry file is an object whose records array maps to Records
        /// under the snake-case policy.
        /// </summary>
        public sealed class ActorTemplateRegistryDocument
        {
            public ActorTemplateRecord[] Records { get; set; } = Array.Empty<ActorTemplateRecord>();
        }
        public sealed class HumanoidClassRegistryDocument
        {
            public HumanoidClassRecord[] Records { get; set; } = Array.Empty<HumanoidClassRecord>();
        }
        public sealed class HumanoidPresentationComponentDocument
        {
            public HumanoidPresentationComponentRecord[] Records { get; set; } =
                Array.Empty<HumanoidPresentationComponentRecord>();
        }
        public sealed class HumanoidPresentationComponentRecord
        {
            public string StableId { get; set; } = "";
            public string SourceAssetId { get; set; } = "";
            public string ComponentGroup { get; set; } = "";
            public int SourceXOffset { get; set; }
            public int SourceYOffset { get; set; }
        }
        /// <summary>
        /// StableId must equal the actor's template id, and HitDieTableByte must equal the
        /// generator's HitDieForClass value, or humanoid profile resolution throws.
        /// </summary>
        public sealed class HumanoidClassRecord
        {
            public string StableId { get; set; } = "";
            public int OriginalClassId { get; set; }
            public int FullClassCode { get; set; }
            public string CombatGenerationProfileId { get; set; } = "";
            public int HitDieTableByte { get; set; }
            public string AuthorityStatus { get; set; } = "";
        }
        /// <summary>
        /// ActorKind defaults to CREATURE when the JSON omits it. Humanoid records need the
        /// nullable class id and code, and creatures need OriginalClassTypeId in 1..24.
        /// </summary>
        public sealed class ActorTemplateRecord
        {
            public string StableId { get; set; } = "";
            public int OriginalClassTypeId { get; set; }
            public string ActorKind { get; set; } = "CREATURE";
            public int? OriginalClassId { get; set; }
            public int? OriginalClassCode { get; set; }
            public int? OriginalEncounterEntityId { get; set; }
            /// <summary>Source willpower byte of a creature; null for other kinds.</summary>
            public byte? SourceWillpowerRaw { get; set; }
            public string DisplayName { get; set; } = "";
            public string AnimationFamilyId { get; set; } = "";
            public string OriginalAnimationResourceIdentity { get; set; } = "";
            public string SourceFlatAssetId { get; set; } = "";
            public float WorldScale { get; set; } = 1.0f;
            public string PresentationResolverId { get; set; } = "";
            public string PresentationComponentRegistryId { get; set; } = "";
            public string CombatGenerationProfileId { get; set; } = "";
            /// <summary>
            /// HitPoints.Maximum becomes a creature's maximum health and feeds its experience
            /// reward. Damage.Maximum is used as an exclusive bound.
            /// </summary>
            public IntegerRange HitPoints { get; set; } = new IntegerRange();
            public IntegerRange Damage { get; set; } = new IntegerRange();
        }
        /// <summary>
        /// Plain minimum and maximum pair; nothing here orders or validates the two values.
        /// </summary>
        public sealed class IntegerRange
        {
            public int Minimum { get; set; }
            public int Maximum { get; set; }
        }
    }
}
