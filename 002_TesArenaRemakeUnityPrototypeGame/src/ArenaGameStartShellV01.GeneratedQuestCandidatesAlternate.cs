/*
 * Builds the data for generated quests: a dialogue context that fills placeholder tokens from the
 * current location, character and quest RNG state, and a list of target candidates for a quest
 * family. Candidates come from the settlements of the current province, all 32 for the Royal
 * family and only the origin otherwise. Interior targets are grouped into pools by source MIF
 * name. Building names, speaker names and genders are derived deterministically from per-location
 * seeds. The Royal family also gets eight local dungeon candidates. Both builders read the citizen
 * dialogue catalog through the JSON loader below; candidate building also takes the actor catalog
 * from the map loader's population compilers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Fills the token and gender maps for one speaker, then validates the snapshot before
        /// returning it; the Royal family switches several tokens from innkeeper wording to the
        /// speaker's ruler title and name.
        /// </summary>
        private ArenaQuestDialogueContextSnapshotV01 BuildGeneratedQuestDialogueContext(
            ArenaQuestFamilyV01 family, ArenaQuestRoleProductInteractionV01 interaction, string speaker)
        {
            var origin = travelLocations.Require(game.Universal.WorldMap.CurrentLocationId);
            var origince = travelLocations.RequireProvince(origin.ProvinceId);
            // The hometown is the lowest-slot city-state with a nonempty name in the origin's
            // province, possibly the origin itself; if there is none, it falls back to the
            // origin's own name.
            string hometown = travelLocations.Locations.Where(value =>
                value.ProvinceId == origin.ProvinceId &&
                value.LocationClass == ArenaWorldLocationClassV02.CityState &&
                value.SourceName.Length != 0).OrderBy(value => value.SourceSlot)
                .Select(value => value.SourceName).FirstOrDefault() ?? origin.SourceName;
            // Any location class other than these three is described as "settlement".
            string settlementType = origin.LocationClass switch
            {
                ArenaWorldLocationClassV02.CityState => "city-state",
                ArenaWorldLocationClassV02.Town => "town",
                ArenaWorldLocationClassV02.Village => "village",
                _ => "settlement"
            };
            // Takes the first space-separated word of the character name; First throws if the name
            // holds no word at all.
            string firstName = game.CharacterName.Split(' ', StringSplitOptions.RemoveEmptyEntries).First();
            var gender = game.SexVariant
                ? ArenaCitizenDialogueGenderV01.Female
                : ArenaCitizenDialogueGenderV01.Male;
            // The player gender follows SexVariant (true means Female), while the initial dialogue
            // gender always starts Neutral.
            var context = new ArenaQuestDialogueContextSnapshotV01
            {
                PlayerFullName = game.CharacterName,
                PlayerGender = gender,
                InitialDialogueGender = ArenaCitizenDialogueGenderV01.Neutral
            };
            context.Values["%pcn"] = game.CharacterName;
            context.Values["%pcf"] = firstName;
            context.Values["%ra"] = registry.Race(game.Rpg.RaceId).OriginalName;
            // %cn and %qc both name the origin, because quest context is built where the quest is
            // given.
            context.Values["%cn"] = origin.SourceName;
            context.Values["%qc"] = origin.SourceName;
            context.Values["%ct"] = settlementType;
            context.Values["%lp"] = origince.SourceName;
            context.Values["%hc"] = hometown;
            context.Values["%fq"] = speaker;
            context.Values["%n"] = speaker;
            // The title is resolved for every speaker, but only the Royal family uses it; other
            // families get fixed innkeeper strings.
            string rulerTitle = ArenaPalaceRegistryV01.ResolveRulerTitle(speaker);
            context.Values["%tq"] = family == ArenaQuestFamilyV01.Royal
                ? rulerTitle.ToLowerInvariant() : "innkeeper";
            context.Values["%t"] = family == ArenaQuestFamilyV01.Royal ? rulerTitle : "Innkeeper";
            // For Royal quests the ruler name is resolved from the speaker and the interaction's
            // city; otherwise it is simply the speaker.
            context.Values["%rf"] = family == ArenaQuestFamilyV01.Royal
                ? ArenaPalaceRegistryV01.ResolveRulerName(speaker, interaction.CityName) : speaker;
            context.Values["%nt"] = CurrentInteriorDisplayName(interaction.CityName);
            context.Values["%ds"] = family == ArenaQuestFamilyV01.Royal
                ? "court official" : "innkeeper";
            var dialogue = LoadGeneratedQuestCitizenDialogueCatalog();
            // Clamps the province index into the catalog's range, so an index past the last oath
            // list reuses the last one.
            int provinceIndex = Math.Clamp(origin.ProvinceIndex, 0, dialogue.OathsByProvince.Count - 1);
            // The oath is picked from the upper 16 bits of the quest RNG state, modulo the
            // province's oath count; for example, a state of 0x00050000 gives 5, and with three
            // oaths that selects index 2.
            int oathIndex = unchecked((int)((game.Universal.Engines.QuestRuntime.QuestRngState >>
                16) %
                (uint)dialogue.OathsByProvince[provinceIndex].Count));
            context.Values["%oth"] = dialogue.RequireOath(provinceIndex, oathIndex);
            // Speaker-related tokens are marked Neutral, whatever the speaker's actual gender.
            context.Genders["%fq"] = ArenaCitizenDialogueGenderV01.Neutral;
            context.Genders["%n"] = ArenaCitizenDialogueGenderV01.Neutral;
            context.Genders["%rf"] = ArenaCitizenDialogueGenderV01.Neutral;
            context.Validate();
            return context;
        }

        /// <summary>
        /// Province index 8 always yields the fixed name; any other palace gets a name generated
        /// from its ruler seed and sex. The result is the ruler title, a space, then the name.
        /// </summary>
        private string ResolvePalaceRulerSpeaker(ArenaPalaceDefinitionV01 palace)
        {
            string name = palace.ProvinceIndex == 8
                ? "Uriel Septim"
                : ArenaCitizenNameRuntimeV01.GenerateHumanName(palace.ProvinceIndex,
                    palace.RulerIsMale ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female,
                    palace.RulerSeed, LoadGeneratedQuestCitizenDialogueCatalog().NameChunks);
            return palace.RulerTitle + " " + name;
        }

        /// <summary>
        /// Produces one candidate per qualifying interior in each destination settlement. For the
        /// Royal family it then adds eight local dungeons. Any missing world data or unexpected
        /// count throws rather than returning a partial list.
        /// </summary>
        private List<ArenaGeneratedQuestCandidateV01> BuildGeneratedQuestCandidates(
            ArenaQuestFamilyV01 family, string questInstanceId)
        {
            // In direct-source mode the package store is not needed, because targets come from the
            // settlement source index instead.
            if (game == null || travelTerrain == null || MapLoader == null ||
                (!ArenaDirectSourceRuntimeV01.Active && MapLoader.PackageStore == null) ||
                string.IsNullOrWhiteSpace(questInstanceId))
                throw new InvalidOperationException("GENERATED_QUEST_WORLD_AUTHORITY_REQUIRED");
            string originId = game.Universal.WorldMap.CurrentLocationId;
            var origin = travelLocations.Require(originId);
            // The origin must be one of the 32 settlement slots (0 to 31); dungeon and other slots
            // cannot issue generated quests.
            if (origin.SourceSlot < 0 || origin.SourceSlot > 31)
                throw new InvalidOperationException("GENERATED_QUEST_SETTLEMENT_ORIGIN_REQUIRED");
            var dialogue = LoadGeneratedQuestCitizenDialogueCatalog();
            var actors = RequireGeneratedQuestActorCatalog();
            ArenaProductionMapPackageCatalogV01 packageCatalog =
                ArenaDirectSourceRuntimeV01.Active ? null : MapLoader.PackageStore.Catalog;
            // Royal quests take every active, non-bootstrap settlement slot in the origin's
            // province; other families keep only the origin itself. Ordering by slot fixes the
            // candidate order.
            var destinations = travelLocations.Locations.Where(value =>
                value.Active && !value.IsBootstrapLocation && value.ProvinceIndex == origin.ProvinceIndex &&
                value.SourceSlot is >= 0 and < 32 &&
                (family == ArenaQuestFamilyV01.Royal || value.LocationId == originId))
                .OrderBy(value => value.SourceSlot).ToList();
            // Exactly 32 rows for Royal or one row otherwise is required; any other count throws
            // with the family and the count found.
            int expectedRows = family == ArenaQuestFamilyV01.Royal ? 32 : 1;
            if (destinations.Count != expectedRows)
                throw new InvalidOperationException($"GENERATED_QUEST_SETTLEMENT_DENOMINATOR_MISMATCH:{family}:{destinations.Count}");
            var candidates = new List<ArenaGeneratedQuestCandidateV01>();
            foreach (var destination in destinations)
            {
                // A target in the origin costs zero days; any other destination uses the final day
                // count of a planned trip from the current world map position.
                int routeDays = destination.LocationId == originId ? 0
                    : ArenaOriginalTravelRuntimeV03.Plan(game.Universal.WorldMap, game.Rpg,
                        travelLocations, travelTerrain, destination.LocationId).FinalTravelDays;
                List<(string MapId, string LocationId, int Pool, int Row)> targets;
                if (ArenaDirectSourceRuntimeV01.Active)
                {
                    // Builds the parent id from the two-digit province and slot; for example,
                    // province 3, slot 7 gives "ARENA-MAP-LOCATION-P03-S07".
                    string parentId = $"ARENA-MAP-LOCATION-P{destination.ProvinceIndex:D2}-S{destination.SourceSlot:D2}";
                    // Keeps only interiors whose parent matches this destination and whose MIF
                    // maps to a pool. The pool is looked up a second time in the projection
                    // because the filter discards it.
                    targets = ArenaDirectSourceRuntimeV01.SettlementSourceIndex.RequireInteriorSlice(parentId).InteriorInstances
                        .Where(value => string.Equals(value.ParentLocationId, destination.LocationId, StringComparison.Ordinal) &&
                            TryGeneratedQuestPool(value.SourceMifName, out _))
                        .Select(value =>
                        {
                            TryGeneratedQuestPool(value.SourceMifName, out int pool);
                            // The row is the entry position flattened as Y*128+X; for example,
                            // Y=10 and X=5 gives 1285. The checked arithmetic throws on overflow.
                            return (value.InteriorMapId, value.InteriorLocationId, pool, checked(value.EntryRawY * 128 + value.EntryRawX));
                        }).OrderBy(value => value.pool)
                        .ThenBy(value => value.Item4).ThenBy(value => value.InteriorMapId, StringComparer.Ordinal).ToList();
                }
                else
                {
                    // Package mode reads targets from materialized catalog entries whose
                    // descriptor points at this destination, and takes each row from the package
                    // entry.
                    targets = packageCatalog.Entries.Where(value =>
                        value.Materialization?.Descriptor is { } descriptor &&
                        string.Equals(descriptor.TargetParentLocationId, destination.LocationId, StringComparison.Ordinal) &&
                        TryGeneratedQuestPool(descriptor.SourceMifName, out _))
                        .Select(value =>
                        {
                            TryGeneratedQuestPool(value.Materialization.Descriptor.SourceMifName, out int pool);
                            return (value.MapId, value.LocationId, pool, Row: GeneratedQuestSourceRow(value));
                        }).OrderBy(value => value.pool)
                        .ThenBy(value => value.Row).ThenBy(value => value.MapId, StringComparer.Ordinal).ToList();
                }
                // One name RNG per destination is shared by every pool, so the fixed pool order
                // below determines which name each building receives.
                var nameRng = new ArenaSettlementBuildingNameRngV01(
                    ArenaSettlementLocationCompilerV01.ResolveGeneratorPostState(destination));
                // Codes drawn for this destination are collected here and passed to every
                // name-code draw, so they are shared across its taverns, equipment stores and
                // temples.
                var usedCfwCodes = new HashSet<int>();
                // Pools are visited in a fixed order, and each one must have at least one target.
                // The pool lookup never produces pools 4 or 5.
                foreach (int requiredPool in new[] { 0, 1, 2, 3, 6 })
                {
                    var pool = targets.Where(value => value.Pool == requiredPool)
                        .OrderBy(value => value.Row).ThenBy(value => value.MapId, StringComparer.Ordinal).ToList();
                    if (pool.Count == 0)
                        throw new InvalidOperationException($"GENERATED_QUEST_SOURCE_POOL_EMPTY:{family}:{destination.SourceSlot}:{requiredPool}");
                    foreach (var target in pool)
                    {
                        // Pools 2 and 6 keep both codes at 0; only taverns, equipment stores and
                        // temples draw a source name code.
                        int buildingType = 0, sourceTargetTypeId = 0;
                        if (target.Pool is 0 or 1 or 3)
                        {
                            string buildingKind = target.Pool == 0 ? "TAVERN"
                                : target.Pool == 1 ? "EQUIP" : "TEMPLE";
                            (sourceTargetTypeId, buildingType) = ArenaSettlementBuildingNameAuthorityV01.NextSourceNameCode(
                                nameRng, buildingKind, usedCfwCodes);
                        }
                        // The seed mixes the settlement seed, the row and the pool shifted into
                        // the top byte, with wraparound. For example, seed 100, row 1285 and pool
                        // 1 give 16778601, whose low bit 1 selects Female.
                        uint seed = unchecked(destination.SourceSeed + (uint)target.Row + (uint)(target.Pool << 24));
                        var gender = (seed & 1u) == 0
                            ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female;
                        // Name generation only accepts provinces 0 to 7, so larger indices are
                        // clamped to 7.
                        string speaker = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                            Math.Clamp(destination.ProvinceIndex, 0, 7), gender, seed, dialogue.NameChunks);
                        string targetType = GeneratedQuestBuildingName(target.Pool, sourceTargetTypeId,
                            buildingType, destination, speaker);
                        // The slug combines the quest instance id with the target map id, so actor
                        // and item ids differ for each target within one quest.
                        string slug = QuestSlug(questInstanceId + '-' + target.MapId);
                        // The creature template index runs from 8 to 23; for example, row 1285
                        // gives 1285 % 16 = 5, so template 13.
                        string creature = actors.RequireCreatureActorTemplate(
                            8 + target.Row % 16).DisplayName;
                        var values = GeneratedQuestCandidateDialogueValues(
                            origin, destination, targetType, speaker, creature);
                        // DestinationMapId comes from the settlement, while both target ids use
                        // the interior map id. The reward band is route days divided by 5, capped
                        // at 4; for example, 12 days gives band 2 and 30 days gives band 4.
                        candidates.Add(new ArenaGeneratedQuestCandidateV01
                        {
                            DestinationLocationId = target.LocationId,
                            DestinationMapId = destination.DestinationMapId,
                            TargetMapId = target.MapId,
                            TargetBuildingInstanceId = target.MapId,
                            TargetSpeakerName = speaker,
                            TargetActorId = "ARENA-GENERATED-ACTOR-" + slug,
                            TargetItemId = "ARENA-GENERATED-ITEM-" + slug,
                            SourcePoolIndex = target.Pool,
                            SourceProvinceIndex = destination.ProvinceIndex,
                            SourceTargetTypeId = sourceTargetTypeId,
                            SourceDestinationSlot = destination.SourceSlot,
                            SourceTargetRowIndex = target.Row,
                            RouteDays = routeDays,
                            RewardBandIndex = Math.Clamp(routeDays / 5, 0, 4),
                            DialogueValues = values,
                            DialogueGenders = GeneratedQuestCandidateDialogueGenders(gender)
                        });
                    }
                }
            }
            // Royal quests also offer the province's local dungeons in slots 34 to 41, and exactly
            // eight must be active.
            if (family == ArenaQuestFamilyV01.Royal)
            {
                var localDungeons = travelLocations.Locations.Where(value =>
                    value.Active && !value.IsBootstrapLocation &&
                    value.ProvinceIndex == origin.ProvinceIndex &&
                    value.SourceSlot is >= 34 and <= 41)
                    .OrderBy(value => value.SourceSlot).ToList();
                if (localDungeons.Count != 8)
                    throw new InvalidOperationException($"GENERATED_QUEST_LOCAL_DUNGEON_DENOMINATOR_MISMATCH:{localDungeons.Count}");
                foreach (var dungeon in localDungeons)
                {
                    // The variant is 0 to 7 by slot order. It also serves as the row index and the
                    // seed offset.
                    int variant = dungeon.SourceSlot - 34;
                    uint seed = unchecked(dungeon.SourceSeed + (uint)variant);
                    var gender = (seed & 1u) == 0
                        ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female;
                    // Dungeon speakers use the origin's province for their names, clamped to 0 to
                    // 7 like the settlement speakers.
                    string speaker = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                        Math.Clamp(origin.ProvinceIndex, 0, 7), gender, seed, dialogue.NameChunks);
                    // Because the variant is below 8, dungeon creatures only use templates 8 to
                    // 15.
                    string creature = actors.RequireCreatureActorTemplate(
                        8 + variant % 16).DisplayName;
                    string slug = QuestSlug(questInstanceId + '-' + dungeon.LocationId);
                    // Pool and type id 7 mark dungeon candidates. They cost no route days, sit in
                    // reward band 0 and use the dungeon's own name as the target type.
                    candidates.Add(new ArenaGeneratedQuestCandidateV01
                    {
                        DestinationLocationId = dungeon.LocationId,
                        DestinationMapId = dungeon.DestinationMapId,
                        TargetMapId = dungeon.DestinationMapId,
                        TargetSpeakerName = speaker,
                        TargetActorId = "ARENA-GENERATED-ACTOR-" + slug,
                        TargetItemId = "ARENA-GENERATED-ITEM-" + slug,
                        SourcePoolIndex = 7,
                        SourceProvinceIndex = dungeon.ProvinceIndex,
                        SourceTargetTypeId = 7,
                        SourceDestinationSlot = dungeon.SourceSlot,
                        SourceTargetRowIndex = variant,
                        LocalDungeonVariant = variant,
                        RouteDays = 0,
                        RewardBandIndex = 0,
                        DialogueValues = GeneratedQuestCandidateDialogueValues(
                            origin, dungeon, dungeon.SourceName, speaker, creature),
                        DialogueGenders = GeneratedQuestCandidateDialogueGenders(gender)
                    });
                }
            }
            // Candidates are ordered by destination slot, then by pool in the fixed order, then by
            // row and map id, with any dungeons last.
            return candidates;
        }

        /// <summary>
        /// A missing asset throws; otherwise the JSON text is parsed through the catalog's
        /// canonical loader on every call.
        /// </summary>
        private ArenaCitizenDialogueCatalogV01 LoadGeneratedQuestCitizenDialogueCatalog()
        {
            var asset = ArenaHydratedGameStartAssetsV01.LoadJsonTextAsset(
                "ArenaCitizenDialogueCatalogV01",
                "Arena/ClassicOriginal/Population/Resources/ArenaCitizenDialogueCatalogV01.json") ??
                throw new InvalidOperationException("GENERATED_QUEST_NAME_AUTHORITY_REQUIRED");
            return ArenaCitizenDialogueCatalogV01.LoadCanonical(asset.text);
        }

        private ArenaPopulationAssetCatalogV01 RequireGeneratedQuestActorCatalog()
        {
            // Prefers the current population compiler's catalog and falls back to the bootstrap
            // compiler's; if neither exists, it throws.
            var catalog = MapLoader?.CurrentPopulationCompiler?.AssetCatalog ??
                MapLoader?.BootstrapPopulationCompiler?.AssetCatalog;
            if (catalog == null)
                throw new InvalidOperationException("GENERATED_QUEST_ACTOR_AUTHORITY_REQUIRED");
            return catalog;
        }

        /// <summary>
        /// Maps a MIF file name, ignoring case, to a pool: 0 tavern, 1 equipment, 2 mage, 3 temple,
        /// and 6 for all nine palace variants.
        /// </summary>
        private static bool TryGeneratedQuestPool(string sourceMifName, out int pool)
        {
            pool = sourceMifName.ToUpperInvariant() switch
            {
                "TAVERN4.MIF" => 0,
                "EQUIP7.MIF" => 1,
                "MAGE1.MIF" => 2,
                "TEMPLE2.MIF" => 3,
                "PALACE1.MIF" or "PALACE2.MIF" or "PALACE3.MIF" or
                "TOWNPAL1.MIF" or "TOWNPAL2.MIF" or "TOWNPAL3.MIF" or
                "VILPAL1.MIF" or "VILPAL2.MIF" or "VILPAL3.MIF" => 6,
                _ => -1
            };
            // Any other name yields -1 and false, which excludes that interior from the
            // candidates.
            return pool >= 0;
        }
    }
}
