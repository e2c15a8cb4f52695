/*
 * Resolves population data on first request and caches it for later calls: actor templates,
 * humanoid classes, humanoid presentation components and the random-encounter registry. The facade
 * checks at construction that the direct-source runtime is active and that the map product came
 * from the same source session. Lookups then go through the static runtime index, which pulls
 * verified records from a provider and copies them into catalog record types. Humanoid components
 * are also checked against placement offsets read from the asset header, and the encounter
 * registry is parsed from RAND.DAT once and validated before it is stored. All caches share one
 * lock.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Caches are per instance, so a newly constructed facade starts empty and repeats every
    /// provider lookup and asset read.
    /// </summary>
    internal sealed class ArenaLazyPopulationRegistryFacadeV01
    {
        /// <summary>
        /// Session taken from the runtime at construction; it opens raw assets for component
        /// headers and for RAND.DAT.
        /// </summary>
        private readonly IArenaSourceSession source;
        /// <summary>
        /// Null until RequireEncounterRegistry finishes; if parsing or validation throws it stays
        /// null, so a later call tries again.
        /// </summary>
        private ArenaSourceEncounterRegistryV02 encounters;
        private readonly object sync = new();
        /// <summary>
        /// Keyed case-insensitively by the stable id on the record the index returns, which is the
        /// key later hits are matched against.
        /// </summary>
        private readonly Dictionary<string, ArenaPopulationAssetCatalogV01.ActorTemplateRecord> actorTemplates = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, ArenaPopulationAssetCatalogV01.HumanoidClassRecord> humanoidClasses = new();
        /// <summary>
        /// Keyed by the normalized source asset id, so "dir/foo.cfa#1" and "FOO.CFA" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, ArenaPopulationAssetCatalogV01.HumanoidPresentationComponentRecord> humanoidComponents = new(StringComparer.OrdinalIgnoreCase);
        public ArenaLazyPopulationRegistryFacadeV01(ArenaRuntimeMapProductV01 product)
        {
            // Checks run in order: a null product fails first, then an inactive runtime, then an
            // ordinal identity mismatch, all before the session is taken.
            if (product is null) throw new ArgumentNullException(nameof(product));
            if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("LAZY_POPULATION_DIRECT_SOURCE_REQUIRED");
            if (!string.Equals(product.SourceSessionIdentity, ArenaDirectSourceRuntimeV01.SourceSessionIdentity, StringComparison.Ordinal)) throw new InvalidDataException("LAZY_POPULATION_SOURCE_SESSION_IDENTITY_MISMATCH");
            source = ArenaDirectSourceRuntimeV01.ValidatedSourceSession;
            // Validity is verified here, once; the lookup methods below do not check it again.
            source.VerifyStillValid();
        }

        /// <summary>
        /// Gives null only for a blank id or a failure whose message starts with the exact
        /// route-missing prefix; any other InvalidOperationException still propagates.
        /// </summary>
        public ArenaPopulationAssetCatalogV01.ActorTemplateRecord TryRequireActorTemplate(string stableId)
        {
            if (string.IsNullOrWhiteSpace(stableId)) return null;
            try { return RequireActorTemplate(stableId); }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("LAZY_ACTOR_TEMPLATE_ROUTE_MISSING:", StringComparison.Ordinal)) { return null; }
        }

        public ArenaPopulationAssetCatalogV01.ActorTemplateRecord RequireActorTemplate(string stableId)
        {
            lock (sync)
            {
                // A hit returns without touching the provider; a miss builds the record through
                // the index and caches it under its canonical id.
                if (actorTemplates.TryGetValue(stableId, out var cached)) return cached;
                var canonical = ArenaLazyPopulationRuntimeIndexV01.RequireActorTemplate(stableId);
                actorTemplates.Add(canonical.StableId, canonical);
                return canonical;
            }
        }

        /// <summary>
        /// Only a missing route yields null; a blank or malformed reference still throws from
        /// SourceAssetId.
        /// </summary>
        public ArenaPopulationAssetCatalogV01.ActorTemplateRecord TryRequireActorTemplateForSource(string sourceReference)
        {
            var actorId = ArenaLazyPopulationRuntimeIndexV01.FindActorTemplateIdForSource(SourceAssetId(sourceReference));
            return actorId is null ? null : RequireActorTemplate(actorId);
        }

        /// <summary>
        /// Same route as the Try variant, but a missing route throws from the index instead of
        /// returning null.
        /// </summary>
        public ArenaPopulationAssetCatalogV01.ActorTemplateRecord RequireActorTemplateForSource(string sourceReference)
        {
            var actorId = ArenaLazyPopulationRuntimeIndexV01.RequireActorTemplateIdForSource(SourceAssetId(sourceReference));
            return RequireActorTemplate(actorId);
        }

        public ArenaPopulationAssetCatalogV01.HumanoidClassRecord TryRequireHumanoidClass(int originalClassId)
        {
            // Ids outside 0..17 give null without a lookup; that is 18 classes, the same span
            // BuildEncounterDefinition maps entity ids 24..41 onto. An in-range id the provider
            // rejects still throws.
            if (originalClassId is < 0 or >= 18) return null;
            lock (sync)
            {
                if (humanoidClasses.TryGetValue(originalClassId, out var cached)) return cached;
                var canonical = ArenaLazyPopulationRuntimeIndexV01.RequireHumanoidClass(originalClassId);
                humanoidClasses.Add(originalClassId, canonical);
                return canonical;
            }
        }

        public ArenaPopulationAssetCatalogV01.HumanoidPresentationComponentRecord TryRequireHumanoidComponent(string sourceAssetId)
        {
            var normalized = SourceAssetId(sourceAssetId);
            // The descriptor lookup runs outside the lock; an unknown asset returns null before
            // any file is opened.
            var descriptor = ArenaLazyPopulationRuntimeIndexV01.FindComponent(normalized);
            if (descriptor is null) return null;
            lock (sync)
            {
                if (humanoidComponents.TryGetValue(normalized, out var cached)) return cached;
                var slice = source.Open(descriptor.SourceAssetId);
                // Ten bytes are needed because the offsets are read from bytes 6–7 and 8–9.
                if (slice.Length < 10) throw new InvalidDataException("LAZY_HUMANOID_COMPONENT_HEADER_TRUNCATED:" + normalized);
                // Little-endian unsigned 16-bit reads, e.g. bytes 6 and 7 holding 0x10 and 0x00
                // give xOffset 16.
                int xOffset = BinaryPrimitives.ReadUInt16LittleEndian(slice.Memory.Span.Slice(6, 2));
                int yOffset = BinaryPrimitives.ReadUInt16LittleEndian(slice.Memory.Span.Slice(8, 2));
                // Both offsets must equal the descriptor's expected values, so only assets that
                // agree with the index get cached.
                if (xOffset != descriptor.ExpectedSourceXOffset || yOffset != descriptor.ExpectedSourceYOffset) throw new InvalidDataException("LAZY_HUMANOID_COMPONENT_PLACEMENT_MISMATCH:" + normalized);
                var record = new ArenaPopulationAssetCatalogV01.HumanoidPresentationComponentRecord { StableId = descriptor.StableId, SourceAssetId = descriptor.SourceAssetId, ComponentGroup = descriptor.ComponentGroup, SourceXOffset = xOffset, SourceYOffset = yOffset };
                humanoidComponents.Add(normalized, record);
                return record;
            }
        }

        /// <summary>
        /// Built at most once per facade, under the lock so concurrent first calls do not parse
        /// twice.
        /// </summary>
        public ArenaSourceEncounterRegistryV02 RequireEncounterRegistry()
        {
            lock (sync)
            {
                if (encounters is not null) return encounters;
                var random = ArenaRandEncounterAuthorityV01.Parse(source.Open("RAND.DAT").Memory.Span);
                var rows = random.EncounterRows.Select(BuildEncounterDefinition).ToArray();
                var registry = new ArenaSourceEncounterRegistryV02
                {
                    RegistryId = "ARENA_ENCOUNTER_REGISTRY_V02",
                    RegistryVersion = "V02",
                    SourceProvenance = new[] { "launcher-validated user RAND.DAT", "BB-MON-03" },
                    EncounterTableLevelSelectorsSha256 = random.LevelSelectorSha256,
                    EncounterTableLevelSelectors = random.EncounterTableLevelSelectors,
                    Records = rows
                };
                // Validation runs before assignment, so a registry that fails it is never cached.
                ArenaEncounterActorFactoryV01.ValidateRegistry(registry);
                encounters = registry;
                return encounters;
            }
        }

        private static ArenaSourceEncounterDefinitionV02 BuildEncounterDefinition(ArenaRandEncounterRowV01 row)
        {
            string kind;
            string resolved;
            // Entity ids 1..23 are creatures: subtracting one gives the zero-based byte index into
            // the movement registry, e.g. 5 becomes 4; the checked cast cannot overflow in this
            // range.
            if (row.EntityId is >= 1 and <= 23)
            {
                kind = "CREATURE_CLASS";
                resolved = ArenaCreatureMovementAuthorityRegistryV01.Require(checked((byte)(row.EntityId - 1))).ActorTemplateId;
            }
            else if (row.EntityId is >= 24 and <= 41)
            {
                // Ids 24..41 become a zero-padded class index, e.g. 30 gives
                // "ARENA-HUMANOID-CLASS-006-V01".
                kind = "HUMANOID_CLASS";
                resolved = "ARENA-HUMANOID-CLASS-" + (row.EntityId - 24).ToString("D3") + "-V01";
            }
            else
            {
                // Any other entity id, including 0, rejects the whole registry and reports the row
                // index.
                throw new InvalidDataException("LAZY_ENCOUNTER_SELECTOR_OUT_OF_RANGE:" + row.OriginalRowIndex.ToString());
            }
            // The stable id pads the row index to three digits, e.g. row 7 gives
            // "ARENA-ENCOUNTER-ROW-007-V01".
            return new ArenaSourceEncounterDefinitionV02
            {
                StableId = "ARENA-ENCOUNTER-ROW-" + row.OriginalRowIndex.ToString("D3") + "-V01",
                OriginalRowIndex = row.OriginalRowIndex,
                Count = row.Count,
                EntityId = row.EntityId,
                Level = row.Level,
                SelectorKind = kind,
                ResolvedSelectorId = resolved,
                SelectionRule = "ORIGINAL_TABLE_ROW_SELECTION",
                AuthorityStatus = "BB_MON_03_ACCEPTED"
            };
        }

        private static string SourceAssetId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("LAZY_POPULATION_SOURCE_ASSET_REQUIRED");
            int attachment = value.IndexOf('#');
            // Cuts at the first '#', trims, keeps only the file name and upper-cases it
            // invariantly, e.g. " sprites/Goblin.cfa#2" gives "GOBLIN.CFA".
            var normalized = Path.GetFileName((attachment >= 0 ? value[..attachment] : value).Trim()).ToUpperInvariant();
            // Only A–Z, 0–9, '_', '-', '.' and '@' are accepted; an empty result such as from "#x"
            // or "dir/" also throws, quoting the raw input.
            if (normalized.Length == 0 || normalized.Any(character => character is not ((>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-' or '.' or '@'))) throw new InvalidDataException("LAZY_POPULATION_SOURCE_ASSET_INVALID:" + value);
            return normalized;
        }
    }

    /// <summary>
    /// The expected offsets are compared with the asset header in TryRequireHumanoidComponent
    /// before a component record is created.
    /// </summary>
    internal sealed record ArenaLazyPopulationComponentDescriptorV01(string StableId, string SourceAssetId, string ComponentGroup, int ExpectedSourceXOffset, int ExpectedSourceYOffset);

    /// <summary>
    /// Each method turns a provider record into a catalog or descriptor record, copying fields and
    /// enforcing a few kind-specific rules.
    /// </summary>
    internal static class ArenaLazyPopulationRuntimeIndexV01
    {
        public const string ActorTemplateRegistrySha256 = "df333f5bbb286efd13f9e0f049f9b55fa843d5f689228b6c4c985850251812b5";
        public const string HumanoidClassRegistrySha256 = "7862095ec4603688f4ed93bcdc1e675457281589667f0657ba665e84fbdf7c00";
        public const string HumanoidComponentRegistrySha256 = "74f8fc2d4dfc6bbc2860005a396793200533e0bd4a6681bc928daa185985c89e";
        public const string EncounterRegistrySha256 = "197c447ab010b7d174ef344e224c7711d6a62be3b22cae74f361a45109db616f";
        public const string RuntimeMaterialization = "IN_PROCESS_VALIDATED_SOURCE_SESSION_SINGLE_RECORD_V01";
        public const int EmbeddedProtectedValueCount = 0;

        /// <summary>
        /// Every access builds a new provider over the runtime's content service, so
        /// RequireActorTemplate can create two for one creature.
        /// </summary>
        private static ArenaDirectSourcePopulationRecordProviderV01 Provider { get => new(ArenaDirectSourceRuntimeV01.RuntimeContentService); }

        /// <summary>
        /// A missing class type id defaults to 0 for the "HUMANOID_CLASS" kind and throws for any
        /// other kind. Willpower is looked up by class type id for "CREATURE" only and is null for
        /// other kinds. The hit point and damage ranges are copied into new IntegerRange objects.
        /// </summary>
        public static ArenaPopulationAssetCatalogV01.ActorTemplateRecord RequireActorTemplate(string stableId)
        {
            var verified = Provider.RequireActorTemplate(stableId);
            return new ArenaPopulationAssetCatalogV01.ActorTemplateRecord
            {
                StableId = verified.StableId,
                ActorKind = verified.ActorKind,
                DisplayName = verified.DisplayName,
                AnimationFamilyId = verified.AnimationFamilyId,
                OriginalAnimationResourceIdentity = verified.OriginalAnimationResourceIdentity,
                SourceFlatAssetId = verified.SourceFlatAssetId,
                WorldScale = verified.WorldScale,
                OriginalClassTypeId = verified.OriginalClassTypeId ?? (string.Equals(verified.ActorKind, "HUMANOID_CLASS", StringComparison.Ordinal) ? 0 : throw new InvalidOperationException("LAZY_ACTOR_TEMPLATE_CLASS_TYPE_MISSING:" + verified.StableId)),
                OriginalClassId = verified.OriginalClassId,
                OriginalClassCode = verified.OriginalClassCode,
                OriginalEncounterEntityId = verified.OriginalEncounterEntityId,
                SourceWillpowerRaw = string.Equals(verified.ActorKind, "CREATURE", StringComparison.Ordinal)
                    ? (verified.OriginalClassTypeId is not null
                        ? Provider.RequireCreatureWillpowerRaw(verified.OriginalClassTypeId.Value)
                        : throw new InvalidOperationException("LAZY_CREATURE_CLASS_TYPE_MISSING:" + verified.StableId))
                    : (byte?)null,
                PresentationResolverId = verified.PresentationResolverId,
                PresentationComponentRegistryId = verified.PresentationComponentRegistryId,
                CombatGenerationProfileId = verified.CombatGenerationProfileId,
                HitPoints = new ArenaPopulationAssetCatalogV01.IntegerRange { Minimum = verified.HitPoints.Minimum, Maximum = verified.HitPoints.Maximum },
                Damage = new ArenaPopulationAssetCatalogV01.IntegerRange { Minimum = verified.Damage.Minimum, Maximum = verified.Damage.Maximum }
            };
        }

        public static string FindActorTemplateIdForSource(string sourceAssetId) => Provider.FindActorTemplateIdForSource(sourceAssetId);
        /// <summary>
        /// Turns a null route into an InvalidOperationException carrying the source-route-missing
        /// prefix and the asset id.
        /// </summary>
        public static string RequireActorTemplateIdForSource(string sourceAssetId) => FindActorTemplateIdForSource(sourceAssetId) ?? throw new InvalidOperationException("LAZY_ACTOR_TEMPLATE_SOURCE_ROUTE_MISSING:" + sourceAssetId);

        /// <summary>
        /// Copies the verified class fields one to one; a failed provider lookup is not caught
        /// here.
        /// </summary>
        public static ArenaPopulationAssetCatalogV01.HumanoidClassRecord RequireHumanoidClass(int classId)
        {
            var verified = Provider.RequireHumanoidClass(classId);
            return new ArenaPopulationAssetCatalogV01.HumanoidClassRecord
            {
                StableId = verified.StableId,
                OriginalClassId = verified.OriginalClassId,
                FullClassCode = verified.FullClassCode,
                HitDieTableByte = verified.HitDieTableByte,
                CombatGenerationProfileId = verified.CombatGenerationProfileId,
                AuthorityStatus = verified.AuthorityStatus
            };
        }

        /// <summary>
        /// Null when the provider has no component; otherwise the provider's offsets become the
        /// expected offsets on the descriptor.
        /// </summary>
        public static ArenaLazyPopulationComponentDescriptorV01 FindComponent(string sourceAssetId)
        {
            var verified = Provider.FindComponent(sourceAssetId);
            return verified is null ? null : new ArenaLazyPopulationComponentDescriptorV01(verified.StableId, verified.SourceAssetId, verified.ComponentGroup, verified.SourceXOffset, verified.SourceYOffset);
        }
    }
}
