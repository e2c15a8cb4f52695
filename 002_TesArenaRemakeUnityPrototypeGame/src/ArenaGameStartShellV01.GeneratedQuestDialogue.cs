/*
 * Generates a quest offer for a palace or tavern interaction and dispatches it to the quest
 * runtime. HandleGeneratedQuestInteraction assembles the generation request from world map, RPG
 * and travel state, using BuildGeneratedQuestDialogueContext to fill the text placeholders the
 * quest dialogue substitutes. It dispatches the request once without candidate data. If the
 * runtime answers that candidates are required, it adds candidates, palace rescue data and name
 * chunks, then dispatches again. Any exception along the way becomes a failure status, so the
 * interaction reports false instead of throwing.
 */
using System;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Returns true only when the quest runtime commits the generated offer. False covers
        /// missing context, an unready narrative, an uncommitted result or any exception caught
        /// below.
        /// </summary>
        private bool HandleGeneratedQuestInteraction(
            ArenaQuestRoleProductInteractionV01 interaction,
            ArenaQuestFamilyV01 family)
        {
            // A city, a stable instance id and a current world location are all required, because
            // the ids and the origin lookup below are built from them.
            if (game == null || string.IsNullOrWhiteSpace(interaction.CityName)
                || string.IsNullOrWhiteSpace(interaction.StableInstanceId)
                || string.IsNullOrWhiteSpace(game.Universal.WorldMap.CurrentLocationId))
            {
                return false;
            }
            // The quest narrative must be available before any quest event is dispatched; when it
            // cannot be ensured the interaction is declined rather than half-built.
            if (!TryEnsureQuestNarrative())
            {
                return false;
            }
            try
            {
                // The fallback giver role id joins the family role with slugs of the city and
                // instance, for example "ARENA-QUEST-ROLE-PALACE_COURT-<city slug>-<instance
                // slug>".
                string fallbackRole = family == ArenaQuestFamilyV01.Palace ? "PALACE_COURT" : "TAVERN_WORK";
                string fallbackId = "ARENA-QUEST-ROLE-" + fallbackRole + "-" + QuestSlug(interaction.CityName)
                    + "-" + QuestSlug(interaction.StableInstanceId);
                // An unnamed speaker gets a generic title from the family and city, such as
                // "Innkeeper of " plus the city name.
                string speaker = string.IsNullOrWhiteSpace(interaction.SpeakerName)
                    ? (family == ArenaQuestFamilyV01.Palace ? "Ruler of " + interaction.CityName : "Innkeeper of " + interaction.CityName)
                    : interaction.SpeakerName;
                ArenaQuestRuntimeStateV01 state = game.Universal.Engines.QuestRuntime;
                // An empty string here means no map is loaded, so no prepared quest can match on
                // origin map.
                string currentMap = MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.MapId ?? "";
                // For taverns, an existing quest prepared at this location and map is reused if
                // its record hash has 64 characters and it is still available, offered or
                // accepted. Ordinal ordering on the instance id makes the pick repeatable when
                // several match.
                ArenaQuestInstanceRuntimeStateV01 prepared = family == ArenaQuestFamilyV01.Tavern
                    ? state.QuestInstances.Values
                        .Where(value => value.Family == family
                            && value.OriginalDosRecordSha256?.Length == 64
                            && value.OriginLocationId == game.Universal.WorldMap.CurrentLocationId
                            && value.OriginMapId == currentMap
                            && (value.Lifecycle == ArenaQuestLifecycleV01.OfferAvailable
                                || value.Lifecycle == ArenaQuestLifecycleV01.Offered
                                || value.Lifecycle == ArenaQuestLifecycleV01.Accepted))
                        .OrderBy(value => value.QuestInstanceId, StringComparer.Ordinal)
                        .FirstOrDefault()
                    : null;
                if (prepared != null)
                {
                    // A prepared quest supplies its own giver role and speaker, overriding the
                    // fallbacks built above.
                    fallbackId = prepared.GiverRoleId;
                    speaker = prepared.SpeakerName;
                }
                // The sequence is one more than the number of instances of this family. With two
                // Palace instances already stored, the id becomes "ARENA-GENERATED-Palace-<city
                // slug>-0003", since the format pads it to four digits.
                int sequence = state.QuestInstances.Count(value => value.Value.Family == family) + 1;
                string instanceId = string.Format("ARENA-GENERATED-{0}-{1}-{2:0000}",
                    family, QuestSlug(interaction.CityName), sequence);
                ArenaWorldLocationDefinitionV02 origin = travelLocations.Require(game.Universal.WorldMap.CurrentLocationId);
                string originMap = MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.MapId ?? "";
                // Unlike the lookup above, generation needs a real origin map, so a missing one
                // aborts into the catch block.
                if (string.IsNullOrWhiteSpace(originMap)) throw new InvalidOperationException("GENERATED_QUEST_ORIGIN_MAP_REQUIRED");
                ArenaGeneratedQuestGenerationRequestV01 request = new ArenaGeneratedQuestGenerationRequestV01
                {
                    QuestInstanceId = instanceId,
                    Family = family,
                    WorldMinutes = game.Universal.WorldMap.WorldMinutes,
                    DisplayLevel = Math.Max(1, game.Rpg.DisplayLevel),
                    OriginLocationId = game.Universal.WorldMap.CurrentLocationId,
                    OriginMapId = originMap,
                    OriginProvinceIndex = origin.ProvinceIndex,
                    OriginSourceSlot = origin.SourceSlot,
                    GiverRoleId = fallbackId,
                    SpeakerName = speaker,
                    UsePreparedOriginalStock = true,
                    QuestAvailable = family != ArenaQuestFamilyV01.Tavern || IsGeneratedQuestTavernMap(originMap),
                    Admission = ArenaGeneratedQuestProductBindingV01.AdmissionFor(family),
                    PlayerClassCode = (int)registry.Class(game.Rpg.ClassId).FullClassCode,
                    RewardContextIndex = ArenaGeneratedQuestProductBindingV01.ContextIndexFor(
                        game.Universal.WorldMap.CurrentLocationId),
                    DialogueContext = BuildGeneratedQuestDialogueContext(
                        family, interaction, speaker),
                    OriginalCreatureSpeciesName = ResolveGeneratedQuestCreatureSpeciesName,
                    ReservedLocalDungeonIndices = travelLocations.Locations
                        .Where(location => location.ProvinceIndex == origin.ProvinceIndex
                            && location.SourceSlot is >= 34 and <= 47
                            && ArenaQuestLocalDungeonAllocationV01.ReservedLocationIds(
                                state, game.Universal.WorldMap.RevealedLocationIds)
                                .Contains(location.LocationId))
                        .Select(location => location.SourceSlot - 32)
                        .ToHashSet()
                };
                // The first dispatch carries no candidate list. The runtime can reject it with a
                // specific code that triggers the richer second attempt.
                var result = DispatchQuestEvent(ArenaQuestEventKindV01.GenerateOfferAndAccept,
                    questEvent => questEvent.GeneratedQuestRequest = request);
                // Committed == false also implies the result is non-null, so the code comparison
                // is reached only for an actual uncommitted answer.
                if (result?.Committed == false && result.Code == "GENERATED_QUEST_CANDIDATES_REQUIRED")
                {
                    request.EligibleCandidates = BuildGeneratedQuestCandidates(family, request.QuestInstanceId);
                    if (family == ArenaQuestFamilyV01.Palace)
                    {
                        // Only palace requests get the initial route days and the ruler seed of
                        // the origin palace as the name seed.
                        request.LocalRescueInitialRouteDays = QuoteLocalRescueInitialRouteDays(origin);
                        var registry = ArenaPalaceRegistryV01.Build(travelLocations);
                        request.OriginalOriginNameSeed = registry.Require(origin.LocationId).RulerSeed;
                    }
                    request.OriginalNameChunks = LoadGeneratedQuestCitizenDialogueCatalog().NameChunks;
                    // The same request object is dispatched again, now carrying candidates and
                    // name chunks.
                    result = DispatchQuestEvent(ArenaQuestEventKindV01.GenerateOfferAndAccept,
                        questEvent => questEvent.GeneratedQuestRequest = request);
                }
                // When the interaction came from a work rumor, the citizen dialogue is closed only
                // after a committed offer.
                if (result?.Committed == true && interaction.WorkRumorEntry)
                {
                    PlayableController?.CloseCitizenDialogue();
                }
                return result?.Committed == true;
            }
            catch (Exception exception)
            {
                // Failures are reported through Status and the Unity log, and the caller sees
                // false.
                Status = "GENERATED QUEST CONTEXT FAILED CLOSED — " + exception.Message;
                Debug.LogError(Status);
                return false;
            }
        }

        /// <summary>
        /// Resolves the map's source MIF name either from the direct settlement source index or
        /// from the package catalog, depending on which runtime is active.
        /// </summary>
        private bool IsGeneratedQuestTavernMap(string mapId)
        {
            string source = ArenaDirectSourceRuntimeV01.Active
                ? (ArenaDirectSourceRuntimeV01.SettlementSourceIndex.TryGetInterior(mapId,
                    out ArenaSettlementInteriorInstanceV01 direct) ? direct.SourceMifName : null)
                : MapLoader?.PackageStore?.Catalog.Entries
                    .SingleOrDefault(value => value.MapId == mapId)
                    ?.Materialization?.Descriptor?.SourceMifName;
            return source != null && TryGeneratedQuestPool(source, out int pool) && pool == 0;
        }

        /// <summary>
        /// Builds the placeholder values and genders for quest dialogue. It uses the current world
        /// location unless an explicit origin location id is passed.
        /// </summary>
        private ArenaQuestDialogueContextSnapshotV01 BuildGeneratedQuestDialogueContext(
            ArenaQuestFamilyV01 family,
            ArenaQuestRoleProductInteractionV01 interaction,
            string speaker,
            string sourceOriginLocationId = null)
        {
            var origin = travelLocations.Require(sourceOriginLocationId ?? game.Universal.WorldMap.CurrentLocationId);
            var province = travelLocations.RequireProvince(origin.ProvinceId);
            // The hold name is the city-state with the lowest source slot in the origin's
            // province, falling back to the origin's own name when none has a source name.
            string hold = travelLocations.Locations
                .Where(value => value.ProvinceId == origin.ProvinceId
                    && value.LocationClass == ArenaWorldLocationClassV02.CityState
                    && value.SourceName.Length > 0)
                .OrderBy(value => value.SourceSlot).Select(value => value.SourceName).FirstOrDefault()
                ?? origin.SourceName;
            string category = origin.LocationClass switch
            {
                ArenaWorldLocationClassV02.CityState => "city-state",
                ArenaWorldLocationClassV02.Town => "town",
                ArenaWorldLocationClassV02.Village => "village",
                _ => "settlement"
            };
            // First() throws on a character name that is empty or only spaces.
            string playerForename = game.CharacterName.Split(' ', StringSplitOptions.RemoveEmptyEntries).First();
            var playerGender = game.SexVariant
                ? ArenaCitizenDialogueGenderV01.Female : ArenaCitizenDialogueGenderV01.Male;
            var context = new ArenaQuestDialogueContextSnapshotV01
            {
                PlayerFullName = game.CharacterName, PlayerGender = playerGender,
                InitialDialogueGender = ArenaCitizenDialogueGenderV01.Neuter
            };
            var values = context.Values;
            values["%pcn"] = game.CharacterName;
            values["%pcf"] = playerForename;
            values["%ra"] = registry.Race(game.Rpg.RaceId).OriginalName;
            values["%cn"] = origin.SourceName;
            values["%qc"] = origin.SourceName;
            values["%ct"] = category;
            values["%lp"] = province.SourceName;
            values["%hc"] = hold;
            values["%fq"] = family == ArenaQuestFamilyV01.Palace
                ? ArenaPalaceRegistryV01.ResolveRulerName(speaker, interaction.CityName)
                : speaker;
            values["%n"] = speaker;
            string rulerTitle = ArenaPalaceRegistryV01.ResolveRulerTitle(speaker);
            values["%tq"] = family == ArenaQuestFamilyV01.Palace
                ? rulerTitle.ToLowerInvariant()
                : "innkeeper";
            values["%t"] = family == ArenaQuestFamilyV01.Palace
                ? rulerTitle
                : "Innkeeper";
            values["%rf"] = family == ArenaQuestFamilyV01.Palace
                ? ArenaPalaceRegistryV01.ResolveRulerName(speaker, interaction.CityName)
                : speaker;
            // With an explicit origin, the building name is generated instead of read from the
            // current interior.
            values["%nt"] = sourceOriginLocationId == null
                ? CurrentInteriorDisplayName(interaction.CityName)
                : GeneratedQuestBuildingName(6, 0, 0, origin, speaker);
            values["%ds"] = family == ArenaQuestFamilyV01.Palace ? "court official" : "innkeeper";
            var catalog = LoadGeneratedQuestCitizenDialogueCatalog();
            // The province index is clamped into the catalog's range. The oath index takes the
            // upper bits of the quest RNG state modulo the oath count. For example, a state of
            // 0x00030000 shifted right 16 gives 3, which is 3 for a list of five oaths.
            int oathProvince = Math.Clamp(origin.ProvinceIndex, 0, catalog.OathsByProvince.Count - 1);
            int oathIndex = (int)((game.Universal.Engines.QuestRuntime.QuestRngState >> 16)
                % (uint)catalog.OathsByProvince[oathProvince].Count);
            // Province index 8 resolves its oath through the catalog's own province rule instead
            // of the index computed above.
            values["%oth"] = origin.ProvinceIndex == 8
                ? catalog.ResolveOathForProvince(8, game.Universal.Engines.QuestRuntime.QuestRngState)
                : catalog.RequireOath(oathProvince, oathIndex);
            // The speaker-related placeholders are marked neuter before the context is validated
            // and returned.
            context.Genders["%fq"] = ArenaCitizenDialogueGenderV01.Neuter;
            context.Genders["%n"] = ArenaCitizenDialogueGenderV01.Neuter;
            context.Genders["%rf"] = ArenaCitizenDialogueGenderV01.Neuter;
            context.Validate();
            return context;
        }

        /// <summary>
        /// Province index 8 gets a fixed ruler name. Every other palace gets its title followed by
        /// a forename generated from the ruler seed, gender and catalog name chunks.
        /// </summary>
        private string ResolvePalaceRulerSpeaker(ArenaPalaceDefinitionV01 palace)
        {
            if (palace.ProvinceIndex == 8) return palace.RulerTitle + " Uriel Septim";
            var catalog = LoadGeneratedQuestCitizenDialogueCatalog();
            string forename = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                palace.ProvinceIndex,
                palace.RulerIsMale ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female,
                palace.RulerSeed, catalog.NameChunks);
            return palace.RulerTitle + " " + forename;
        }

        /// <summary>
        /// Quotes route days from the current world map position to the local rescue target of the
        /// origin province and slot. It throws when world state or terrain is missing.
        /// </summary>
        private int QuoteLocalRescueInitialRouteDays(ArenaWorldLocationDefinitionV02 origin)
        {
            if (game == null || travelTerrain == null)
            {
                throw new InvalidOperationException("GENERATED_QUEST_WORLD_AUTHORITY_REQUIRED");
            }
            var target = ArenaGeneratedQuestOfferGeneratorV01.LocalRescueInitialRouteTarget(
                origin.ProvinceIndex, origin.SourceSlot);
            // Single requires exactly one location matching the target province and slot; none or
            // several throws.
            var destination = travelLocations.Locations.Single(location =>
                location.ProvinceIndex == target.ProvinceIndex && location.SourceSlot == target.SourceSlot);
            return ArenaOriginalTravelRuntimeV03.QuestRouteDays(
                game.Universal.WorldMap, travelLocations, travelTerrain, destination.LocationId);
        }
    }
}
