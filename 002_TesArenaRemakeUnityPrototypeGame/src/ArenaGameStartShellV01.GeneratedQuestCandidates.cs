/*
 * Builds the list of generated quest candidates for a quest family, and restores the quest dungeon
 * names bound to the travel locations. BuildGeneratedQuestCandidates picks settlement destinations
 * in the origin's province. It gathers interior map rows from either the direct-source settlement
 * index or the map package catalog, and keeps those whose MIF name maps to a pool. For each kept
 * row it emits one candidate with a derived speaker name, building name, route days and reward
 * band. People quests also get one candidate per local dwelling slot. All of this reads the shared
 * fields game, travelLocations, travelTerrain, MapLoader and questNarrative.
 */
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// A null sourceOriginLocationId means the live current location. A non-null value builds from
    /// another origin against a copied travel state, and resolves actor names through direct-source
    /// records instead of the population catalog. includeImportedLocal brings back the dungeon-name
    /// binding and the local dwelling candidates in that case.
    /// </summary>
    private List<ArenaGeneratedQuestCandidateV01> BuildGeneratedQuestCandidates(ArenaQuestFamilyV01 family, string questInstanceId, string sourceOriginLocationId = null, bool includeImportedLocal = false)
    {
        // The package store is only required when direct-source mode is off, because only the
        // catalog branch below reads it.
        if (game == null || travelTerrain == null || MapLoader == null
            || (!ArenaDirectSourceRuntimeV01.Active && MapLoader.PackageStore == null)
            || string.IsNullOrWhiteSpace(questInstanceId))
        { throw new InvalidOperationException("GENERATED_QUEST_WORLD_AUTHORITY_REQUIRED"); }
        string originId = sourceOriginLocationId ?? game.Universal.WorldMap.CurrentLocationId;
        ArenaWorldMapRuntimeStateV01 travelState = game.Universal.WorldMap;
        if (sourceOriginLocationId != null)
        {
            // The JSON round trip yields a separate copy, so overriding CurrentLocationId here
            // never moves the player's live world map position.
            travelState = JsonSerializer.Deserialize<ArenaWorldMapRuntimeStateV01>(
                JsonSerializer.Serialize(travelState));
            travelState.CurrentLocationId = originId;
        }
        ArenaWorldLocationDefinitionV02 origin = travelLocations.Require(originId);
        // Only settlement slots 0 to 31 can originate a generated quest; dungeon or other slots
        // throw.
        if (origin.SourceSlot is < 0 or > 31)
        { throw new InvalidOperationException("GENERATED_QUEST_SETTLEMENT_ORIGIN_REQUIRED"); }
        var dialogue = LoadGeneratedQuestCitizenDialogueCatalog();
        // Dungeon names are bound for the live origin, or when local imports are requested,
        // matching the condition that later adds local dwelling candidates.
        if (sourceOriginLocationId == null || includeImportedLocal)
        {
            ArenaQuestDungeonNameRuntimeV01.Bind(
                travelLocations, game.Universal.Engines.QuestRuntime, game.Journal,
                dialogue.NameChunks, questNarrative?.Registry);
        }
        // Exactly one of populationTemplates and directSourceRecords is non-null, decided by
        // whether the origin was overridden; both target-name lookups below branch on this.
        var populationTemplates = sourceOriginLocationId == null ? RequireGeneratedQuestActorCatalog() : null;
        var directSourceRecords = sourceOriginLocationId == null ? null
            : new Foundation.Population.ArenaDirectSourcePopulationRecordProviderV01(
                ArenaDirectSourceRuntimeV01.RuntimeContentService);
        // Null in direct-source mode; only the catalog branch dereferences it.
        ArenaProductionMapPackageCatalogV01 mapCatalog =
            ArenaDirectSourceRuntimeV01.Active ? null : MapLoader.PackageStore.Catalog;
        // People quests take every active, non-bootstrap settlement of the origin's province;
        // other families take only the origin itself. Ordering by slot fixes the order of
        // candidates in the result.
        List<ArenaWorldLocationDefinitionV02> candidateHomes = travelLocations.Locations
            .Where(value => value.Active && !value.IsBootstrapLocation
                && value.ProvinceIndex == origin.ProvinceIndex
                && value.SourceSlot is >= 0 and < 32
                && (family == ArenaQuestFamilyV01.People || value.LocationId == originId))
            .OrderBy(value => value.SourceSlot)
            .ToList();
        // People must find exactly 32 settlements, one per slot, and other families exactly 1. Any
        // other count throws with the family and the count found.
        int expectedCandidates = family == ArenaQuestFamilyV01.People ? 32 : 1;
        if (candidateHomes.Count != expectedCandidates)
        {
            throw new InvalidOperationException(
                $"GENERATED_QUEST_SETTLEMENT_DENOMINATOR_MISMATCH:{family}:{candidateHomes.Count}");
        }
        var candidates = new List<ArenaGeneratedQuestCandidateV01>();
        foreach (ArenaWorldLocationDefinitionV02 destination in candidateHomes)
        {
            // The origin costs zero days. Other destinations are routed from travelState, which is
            // the copy when the origin was overridden.
            int days = destination.LocationId == originId ? 0
                : ArenaOriginalTravelRuntimeV03.QuestRouteDays(
                    travelState, travelLocations, travelTerrain, destination.LocationId);
            List<(string MapId, string InstanceId, int PoolIndex, int RowIndex)> rows;
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                // Two-digit province and slot, e.g. province 3, slot 7 gives
                // "ARENA-MAP-LOCATION-P03-S07".
                string parentLocationId = $"ARENA-MAP-LOCATION-P{destination.ProvinceIndex:D2}-S{destination.SourceSlot:D2}";
                var settlement = ArenaDirectSourceRuntimeV01.SettlementSourceIndex
                    .RequireInteriorSlice(parentLocationId);
                // Maps each interior map id to the smallest Y*128+X among this destination's menu
                // surfaces that open it, e.g. Y=2, X=5 gives 261. This value is the row index that
                // orders buildings and seeds speakers; checked arithmetic throws on overflow.
                var sourceRows = settlement.MenuSurfaces
                    .Where(value => string.Equals(value.ParentLocationId, destination.LocationId, StringComparison.Ordinal)
                        && !string.IsNullOrEmpty(value.InteriorMapId))
                    .GroupBy(value => value.InteriorMapId, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Min(value => checked(value.Y * 128 + value.X)), StringComparer.Ordinal);
                // Every kept interior instance needs a menu surface with the same InteriorMapId,
                // otherwise the dictionary indexer throws KeyNotFoundException.
                rows = settlement.InteriorInstances
                    .Where(value => string.Equals(value.ParentLocationId, destination.LocationId, StringComparison.Ordinal)
                        && TryGeneratedQuestPool(value.SourceMifName, out _))
                    .Select(value =>
                    {
                        // Called again because the Where clause discarded the pool it computed.
                        TryGeneratedQuestPool(value.SourceMifName, out int poolIndex);
                        return (value.InteriorMapId, value.InteriorLocationId, poolIndex, sourceRows[value.InteriorMapId]);
                    })
                    .OrderBy(value => value.Item3)
                    .ThenBy(value => value.Item4)
                    .ThenBy(value => value.Item1, StringComparer.Ordinal)
                    .ToList();
            }
            else
            {
                // In catalog mode, a row comes from each map entry whose materialization
                // descriptor targets this destination and names a pooled MIF.
                rows = mapCatalog.Entries
                    .Where(value => value.Materialization?.Descriptor is { } descriptor
                        && string.Equals(descriptor.TargetParentLocationId, destination.LocationId,
                            StringComparison.Ordinal)
                        && TryGeneratedQuestPool(descriptor.SourceMifName, out _))
                    .Select(value =>
                    {
                        TryGeneratedQuestPool(value.Materialization.Descriptor.SourceMifName, out int poolIndex);
                        return (value.MapId, value.LocationId, poolIndex, GeneratedQuestSourceRow(value));
                    })
                    .OrderBy(value => value.Item3)
                    .ThenBy(value => value.Item4)
                    .ThenBy(value => value.Item1, StringComparer.Ordinal)
                    .ToList();
            }
            // Pool 0 seeds its name generator from the resolved post state; the other pools use
            // the raw SourceSeed.
            uint postState = ArenaSettlementLocationCompilerV01.ResolveGeneratorPostState(destination);
            // Pools 4 and 5 are never used. Each listed pool must have at least one row at every
            // destination, or the build throws.
            int[] requiredPools = [0, 1, 2, 3, 6];
            for (int poolPosition = 0; poolPosition < requiredPools.Length; poolPosition++)
            {
                int requiredPool = requiredPools[poolPosition];
                // A fresh generator and a fresh used-code set per pool mean name codes stay unique
                // only within one pool of one destination.
                var names = new ArenaSettlementBuildingNameRngV01(
                    requiredPool == 0 ? postState : destination.SourceSeed);
                var usedNameCodes = new HashSet<int>();
                // Rows are re-sorted by row index and then map id, because the name generator
                // advances in this order. Changing the order reassigns names between buildings.
                var localRows = rows
                    .Where(value => value.Item3 == requiredPool)
                    .OrderBy(value => value.Item4)
                    .ThenBy(value => value.Item1, StringComparer.Ordinal)
                    .ToList();
                if (localRows.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"GENERATED_QUEST_SOURCE_POOL_EMPTY:{family}:{destination.SourceSlot}:{requiredPool}");
                }
                foreach ((string mapId, string locationId, int poolIndex, int targetRow) in localRows)
                {
                    int sourceTargetTypeId = 0;
                    int sourceNameCode = 0;
                    // Only tavern, equipment and temple pools draw a type and name code. Mage (2)
                    // and palace (6) rows keep both at 0 and get no building record identity.
                    string generatorAction = poolIndex switch
                    {
                        0 => "TAVERN", 1 => "EQUIP", 3 => "TEMPLE", _ => null
                    };
                    if (generatorAction != null)
                    {
                        (sourceTargetTypeId, sourceNameCode) =
                            ArenaSettlementBuildingNameAuthorityV01
                                .NextSourceNameCode(names, generatorAction, usedNameCodes);
                    }
                    // Unsigned addition wraps. The low bit picks the gender, even meaning female;
                    // e.g. seed 100, row 261, pool 1 gives 100+261+16777216 = 16777577, odd, so
                    // Male.
                    uint speakerBits = destination.SourceSeed + (uint)targetRow + ((uint)poolIndex << 24);
                    var sourceGender = (speakerBits & 1u) == 0u
                        ? Foundation.Population.ArenaCitizenDialogueGenderV01.Female
                        : Foundation.Population.ArenaCitizenDialogueGenderV01.Male;
                    // Province index is clamped into the 0..7 range the name generator accepts.
                    string localSpeakerName = Foundation.Population.ArenaCitizenNameRuntimeV01.GenerateHumanName(
                        Math.Clamp(destination.ProvinceIndex, 0, 7), sourceGender, speakerBits, dialogue.NameChunks);
                    string localBuildingName = GeneratedQuestBuildingName(poolIndex, sourceTargetTypeId, sourceNameCode, destination, localSpeakerName);
                    // Quest instance id plus map id keeps actor and item ids distinct per quest
                    // and per target building.
                    string localKey = QuestSlug(questInstanceId + "-" + mapId);
                    // Entity ids cycle from 8 with the row index. In direct-source mode the
                    // registry is indexed by entity id minus one as a byte, and the checked cast
                    // throws above 255.
                    int sourceTargetEntityId = 8 + (targetRow % WildernessRuntimePreparationBatchSize);
                    string sourceTargetName = populationTemplates != null
                        ? populationTemplates.RequireCreatureActorTemplate(sourceTargetEntityId).DisplayName
                        : directSourceRecords.RequireActorTemplate(
                            ArenaCreatureMovementAuthorityRegistryV01.Require(checked((byte)(sourceTargetEntityId - 1))).ActorTemplateId).DisplayName;
                    // TargetBuildingInstanceId reuses the map id. RewardBandIndex is days/5
                    // clamped to 0..4, e.g. 12 days gives band 2 and 30 days gives 4.
                    candidates.Add(new ArenaGeneratedQuestCandidateV01
                    {
                        DestinationLocationId = locationId,
                        DestinationMapId = destination.DestinationMapId,
                        TargetMapId = mapId,
                        TargetBuildingInstanceId = mapId,
                        TargetSpeakerName = localSpeakerName,
                        TargetActorId = "ARENA-GENERATED-ACTOR-" + localKey,
                        TargetItemId = "ARENA-GENERATED-ITEM-" + localKey,
                        SourcePoolIndex = poolIndex,
                        SourceProvinceIndex = destination.ProvinceIndex,
                        SourceTargetTypeId = sourceTargetTypeId,
                        SourceDestinationSlot = destination.SourceSlot,
                        SourceTargetRowIndex = targetRow,
                        SourceBuildingRecordIdentity = generatorAction is null ? null
                            : ArenaSettlementBuildingNameAuthorityV01.SourceBuildingRecordDword(
                                new ArenaSettlementBuildingNameBindingV01(
                                    mapId, generatorAction, targetRow, sourceTargetTypeId,
                                    sourceNameCode, localBuildingName,
                                    "ACD.UNPACKED.EXE:2000:5A0F-5AC8;2000:FE4D-FF65;SOURCE_RECORD=MAP_WORD_OFFSET_PLUS_TWO_BYTE_NAME_CODE")),
                        RouteDays = days,
                        RewardBandIndex = Math.Clamp(days / 5, 0, 4),
                        DialogueValues = GeneratedQuestCandidateDialogueValues(
                            origin, destination, localBuildingName, localSpeakerName, sourceTargetName),
                        DialogueGenders = GeneratedQuestCandidateDialogueGenders(sourceGender)
                    });
                }
            }
        }
        // Adds the local dwelling candidates under the same condition that bound dungeon names
        // earlier.
        if (family == ArenaQuestFamilyV01.People && (sourceOriginLocationId == null || includeImportedLocal))
        {
            // Slots 34 to 47 inclusive are 14 slots; any other count throws.
            var localDwellings = travelLocations.Locations
                .Where(value => value.Active && !value.IsBootstrapLocation
                    && value.ProvinceIndex == origin.ProvinceIndex
                    && value.SourceSlot is >= 34 and <= 47)
                .OrderBy(value => value.SourceSlot)
                .ToList();
            if (localDwellings.Count != 14)
            {
                throw new InvalidOperationException($"GENERATED_QUEST_LOCAL_DUNGEON_DENOMINATOR_MISMATCH:{localDwellings.Count}");
            }
            foreach (ArenaWorldLocationDefinitionV02 destination in localDwellings)
            {
                // localIndex runs 0..13. Speaker bits have no pool term here, and gender uses the
                // same low-bit rule as settlement rows.
                int localIndex = destination.SourceSlot - 34;
                uint speakerBits = destination.SourceSeed + (uint)localIndex;
                var sourceGender = (speakerBits & 1u) == 0u
                    ? Foundation.Population.ArenaCitizenDialogueGenderV01.Female
                    : Foundation.Population.ArenaCitizenDialogueGenderV01.Male;
                var localSpeakerName = Foundation.Population.ArenaCitizenNameRuntimeV01.GenerateHumanName(
                    Math.Clamp(origin.ProvinceIndex, 0, 7), sourceGender, speakerBits,
                    dialogue.NameChunks);
                // Same entity-id cycling as settlement rows, keyed by local index instead of row.
                int targetEntityId = 8 + (localIndex % WildernessRuntimePreparationBatchSize);
                string sourceTargetName = populationTemplates != null
                    ? populationTemplates.RequireCreatureActorTemplate(targetEntityId).DisplayName
                    : directSourceRecords.RequireActorTemplate(
                        ArenaCreatureMovementAuthorityRegistryV01.Require(checked((byte)(targetEntityId - 1))).ActorTemplateId).DisplayName;
                string localKey = QuestSlug(questInstanceId + "-" + destination.LocationId);
                // Pool and type id are both fixed at 7; RefreshQuestDungeonNames recognises People
                // quests by pool 7. The name is empty for an overridden origin, otherwise
                // SourceName, then the stored original name, then empty. Route days are always
                // computed here and the reward band stays 0.
                candidates.Add(new ArenaGeneratedQuestCandidateV01
                {
                    DestinationLocationId = destination.LocationId,
                    DestinationMapId = destination.DestinationMapId,
                    TargetMapId = destination.DestinationMapId,
                    TargetSpeakerName = localSpeakerName,
                    TargetActorId = "ARENA-GENERATED-ACTOR-" + localKey,
                    TargetItemId = "ARENA-GENERATED-ITEM-" + localKey,
                    SourcePoolIndex = 7,
                    SourceProvinceIndex = destination.ProvinceIndex,
                    SourceTargetTypeId = 7,
                    SourceDestinationSlot = destination.SourceSlot,
                    SourceTargetRowIndex = localIndex,
                    LocalDungeonVariant = -1,
                    AssignedLocalDungeonName = sourceOriginLocationId != null ? "" :
                        !string.IsNullOrEmpty(destination.SourceName) ? destination.SourceName
                        : game.Universal.Engines.QuestRuntime.OriginalLocalDungeonNames.GetValueOrDefault(destination.LocationId, ""),
                    RouteDays = ArenaOriginalTravelRuntimeV03.QuestRouteDays(
                        travelState, travelLocations, travelTerrain, destination.LocationId),
                    RewardBandIndex = 0,
                    DialogueValues = GeneratedQuestCandidateDialogueValues(
                        origin, destination, destination.DisplayName, localSpeakerName, sourceTargetName),
                    DialogueGenders = GeneratedQuestCandidateDialogueGenders(sourceGender)
                });
            }
        }
        return candidates;
    }
    /// <summary>
    /// Names are cleared on every call and rebound only when the state shows hidden quest content.
    /// </summary>
    private void RefreshQuestDungeonNames(ArenaNewGameStateV01 state, ArenaQuestRegistryV01 textRegistry = null)
    {
        ArenaQuestDungeonNameRuntimeV01.Clear(travelLocations);
        // Rebinding is needed when any original dungeon names are stored, any Dungeon quest or
        // pool-7 People quest exists, or a hidden-coordinate dwelling in slots 34..47 is already
        // revealed.
        bool hasHiddenQuestAuthority = state.Universal.Engines.QuestRuntime
                .OriginalLocalDungeonNames.Count != 0
            || state.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(value =>
                value.Family == ArenaQuestFamilyV01.Dungeon
                || value.Family == ArenaQuestFamilyV01.People
                    && value.SourceCandidatePoolIndex == 7)
            || travelLocations.Locations.Any(value => value.HiddenCoordinateCandidate
                && value.SourceSlot is >= 34 and <= 47
                && state.Universal.WorldMap.RevealedLocationIds.Contains(value.LocationId));
        if (!hasHiddenQuestAuthority)
        {
            return;
        }
        // Binding failures are only logged. Because Clear already ran, the locations stay without
        // quest dungeon names and loading continues.
        try
        {
            var dialogue = LoadGeneratedQuestCitizenDialogueCatalog();
            ArenaQuestDungeonNameRuntimeV01.Bind(
                travelLocations, state.Universal.Engines.QuestRuntime,
                state.Journal, dialogue.NameChunks,
                textRegistry ?? questNarrative?.Registry);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("Quest dungeon names could not be restored: " + exception.Message);
        }
    }
    /// <summary>
    /// Loads the citizen dialogue catalog whose name chunks drive speaker and dungeon names; a
    /// missing asset throws.
    /// </summary>
    private Foundation.Population.ArenaCitizenDialogueCatalogV01 LoadGeneratedQuestCitizenDialogueCatalog()
    {
        var resource = ArenaHydratedGameStartAssetsV01.LoadJsonTextAsset(
            "ArenaCitizenDialogueCatalogV01",
            "Arena/ClassicOriginal/Population/Resources/ArenaCitizenDialogueCatalogV01.json")
            ?? throw new InvalidOperationException("GENERATED_QUEST_NAME_AUTHORITY_REQUIRED");
        return Foundation.Population.ArenaCitizenDialogueCatalogV01.LoadCanonical(resource.text);
    }
    private string ResolveGeneratedQuestCreatureSpeciesName(int originalEntityId)
    {
        // Always resolves through the population catalog, never through direct-source records.
        return RequireGeneratedQuestActorCatalog().RequireCreatureActorTemplate(originalEntityId).DisplayName;
    }
    private ArenaPopulationAssetCatalogV01 RequireGeneratedQuestActorCatalog()
    {
        // The current population compiler's catalog takes precedence over the bootstrap one;
        // throws when neither exists.
        ArenaPopulationAssetCatalogV01 catalog =
            MapLoader?.CurrentPopulationCompiler?.AssetCatalog
            ?? MapLoader?.BootstrapPopulationCompiler?.AssetCatalog;
        if (catalog == null)
        { throw new InvalidOperationException("GENERATED_QUEST_ACTOR_AUTHORITY_REQUIRED"); }
        return catalog;
    }
    private static bool TryGeneratedQuestPool(string sourceMifName, out int pool)
    {
        // Matching is case-insensitive through ToUpperInvariant. The nine palace variants share
        // pool 6, and unknown names give -1, which returns false.
        pool = sourceMifName.ToUpperInvariant() switch
        {
            "TAVERN4.MIF" => 0,
            "EQUIP7.MIF" => 1,
            "MAGE1.MIF" => 2,
            "TEMPLE2.MIF" => 3,
            "PALACE1.MIF" or "PALACE2.MIF" or "PALACE3.MIF"
                or "TOWNPAL1.MIF" or "TOWNPAL2.MIF" or "TOWNPAL3.MIF"
                or "VILPAL1.MIF" or "VILPAL2.MIF" or "VILPAL3.MIF" => 6,
            _ => -1
        };
        return pool >= 0;
    }
}
