/*
 * Handles a citizen's "where is" answers and the controller's service and commerce sessions. For
 * "where is", wilderness menu options come from the map package's interior entrances, and targets
 * carry a direction and a distance measured from the player. Resolving an answer advances the
 * controller's shared RNG through the dialogue bridge and writes the new state back to the runtime
 * state and the persistent map state, and it may also mark a cell explored and add an automap
 * note. Building names come from the settlement source index. OpenService must succeed before
 * requests, previews, commits or quotes. CloseActiveService ends the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Builds the wilderness "where is" menu by matching each label to the nearest tavern,
        /// temple or dungeon entrance. A label's target is null when no entrance of that kind
        /// exists.
        /// </summary>
        private static IReadOnlyList<CitizenWhereIsMenuOptionV01> BuildWildernessCitizenWhereIsMenuOptions(
            ArenaNormalizedMapPackage package,
            ArenaPoint2 player)
        {
            // Only transitions whose Kind is exactly INTERIOR_ENTER are candidates for every label
            // below.
            ArenaNormalizedTransition[] entrances = package.EntrancesAndExits.Where(value =>
                string.Equals(value.Kind, "INTERIOR_ENTER", StringComparison.Ordinal)).ToArray();
            IReadOnlyList<ArenaBuildingEntranceApproachV01> approaches =
                ArenaBuildingEntranceApproachResolverV01.ResolveAll(package);
            // The nearest entrance per family is picked by approximate cell distance, with ties
            // broken by ordinal TransitionId, so equal distances still give a stable choice.
            ArenaNormalizedTransition tavern = NearestEntranceOfFamily("TAVERN");
            ArenaNormalizedTransition temple = NearestEntranceOfFamily("TEMPLE");
            // A dungeon entrance is one whose Authority equals the exact tag or contains the
            // marker substring. It is ranked by distance and TransitionId in the same way as the
            // building families.
            ArenaNormalizedTransition dungeon = entrances
                .Where(value => string.Equals(value.Authority, "ORIGINAL_ARENA_BEHAVIOR:ArenaWildUtils.WILD_DEN_FLAT_INDEX_37_AND_WILD_MENU_8_9;ACD.UNPACKED.EXE:3294_RANDOM_DUNGEON_COMPOSITION_WITH_PROVINCE_SEED", StringComparison.Ordinal)
                    || value.Authority.Contains("WILD_DEN_FLAT_INDEX_37", StringComparison.Ordinal))
                .OrderBy(DistanceFromPlayer)
                .ThenBy(value => value.TransitionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // The "Inn" and "Nearest Inn" labels share one transition, as do the two temple
            // labels. The dictionary exists only so the labels can be looked up by name below.
            Dictionary<string, ArenaNormalizedTransition> resolved = new Dictionary<string, ArenaNormalizedTransition>(StringComparer.Ordinal)
            {
                ["Inn"] = tavern,
                ["Temple"] = temple,
                ["Nearest Inn"] = tavern,
                ["Nearest Temple"] = temple,
                ["Nearest Dungeon"] = dungeon
            };
            // Each label in WildernessWhereIsChoices is looked up in the dictionary, and any label
            // outside these five keys throws KeyNotFoundException. The four inn and temple labels
            // use building-family semantics, and every other label uses dungeon semantics.
            return ArenaCitizenConversationAuthorityV01.WildernessWhereIsChoices.Select(label => CitizenWhereIsMenuOptionV01.Resolved(
                label,
                label == "Inn"
                || label == "Temple"
                || label == "Nearest Inn"
                || label == "Nearest Temple"
                    ? CitizenWhereIsLabelSemantics.ExternalBuildingFamilies
                    : CitizenWhereIsLabelSemantics.DungeonFamilies,
                resolved[label])).ToArray();

            // Filters on BuildingAccess.BuildingFamily with an ordinal comparison, so transitions
            // with no BuildingAccess never match.
            ArenaNormalizedTransition NearestEntranceOfFamily(string family)
            {
                return entrances
                    .Where(value => string.Equals(value.BuildingAccess?.BuildingFamily, family, StringComparison.Ordinal))
                    .OrderBy(DistanceFromPlayer)
                    .ThenBy(value => value.TransitionId, StringComparer.Ordinal)
                    .FirstOrDefault();
            }

            // The sort key is the same approximate cell distance that the citizen later reports,
            // so "nearest" agrees with the spoken distance.
            int DistanceFromPlayer(ArenaNormalizedTransition transition)
            {
                return ArenaCitizenConversationAuthorityV01.WhereIsApproximateDistanceCells(
                    player.X, player.Y, transition.X, transition.Y);
            }
        }

        /// <summary>
        /// Builds a target from a map anchor, measuring direction and distance straight to the
        /// anchor's own cell. Single throws when no cell, or more than one cell, in the registry
        /// matches the anchor's level and coordinates, and likewise for the level lookup.
        /// </summary>
        private static ArenaCitizenWhereIsTargetV01 BuildCitizenWhereIsTarget(
            ArenaNormalizedMapPackage package,
            ArenaPoint2 player,
            ArenaNormalizedAnchor anchor,
            string displayName)
        {
            ArenaNormalizedCell destinationCell = package.CellRegistry.Single(value =>
                value.LevelId == anchor.LevelId && value.X == anchor.X && value.Y == anchor.Y);
            return new ArenaCitizenWhereIsTargetV01(
                anchor.AnchorId,
                destinationCell.CellId,
                displayName,
                ArenaCitizenConversationAuthorityV01.WhereIsDirection(player.X, player.Y, anchor.X, anchor.Y),
                ArenaCitizenConversationAuthorityV01.WhereIsApproximateDistanceCells(player.X, player.Y, anchor.X, anchor.Y),
                "",
                destinationCell.X,
                destinationCell.Y,
                package.Levels.Single(value => value.LevelId == anchor.LevelId).LevelIndex);
        }

        /// <summary>
        /// Resolves the entrance approach for the transition and requires exactly one selected
        /// approach. Single throws on zero or several, then the call passes to the approach
        /// overload.
        /// </summary>
        private static ArenaCitizenWhereIsTargetV01 BuildCitizenWhereIsTarget(
            ArenaNormalizedMapPackage package,
            ArenaPoint2 player,
            ArenaNormalizedTransition transition,
            string displayName)
        {
            ArenaBuildingEntranceApproachV01 selected = ArenaBuildingEntranceApproachResolverV01
                .Resolve(package, transition)
                .SelectedApproaches
                .Single();
            return BuildCitizenWhereIsTarget(package, player, transition, selected, displayName);
        }

        /// <summary>
        /// Direction and distance are measured to the approach cell, while the reported cell id, X,
        /// Y and level stay those of the entrance cell itself. The stable id is the building
        /// instance id, or DestinationId when the transition has no BuildingAccess.
        /// </summary>
        private static ArenaCitizenWhereIsTargetV01 BuildCitizenWhereIsTarget(
            ArenaNormalizedMapPackage package,
            ArenaPoint2 player,
            ArenaNormalizedTransition transition,
            ArenaBuildingEntranceApproachV01 approach,
            string displayName)
        {
            ArenaNormalizedCell destinationCell = package.CellRegistry.Single(value =>
                value.LevelId == transition.LevelId && value.X == transition.X && value.Y == transition.Y);
            return new ArenaCitizenWhereIsTargetV01(
                transition.BuildingAccess?.BuildingInstanceId ?? transition.DestinationId,
                destinationCell.CellId,
                displayName,
                ArenaCitizenConversationAuthorityV01.WhereIsDirection(player.X, player.Y, approach.ApproachX, approach.ApproachY),
                ArenaCitizenConversationAuthorityV01.WhereIsApproximateDistanceCells(player.X, player.Y, approach.ApproachX, approach.ApproachY),
                "",
                destinationCell.X,
                destinationCell.Y,
                package.Levels.Single(value => string.Equals(value.LevelId, transition.LevelId, StringComparison.Ordinal)).LevelIndex);
        }

        /// <summary>
        /// An ordinal, case-sensitive whitelist. Families such as BS or NOBLE, a differently cased
        /// name and null all fall to the default and return false.
        /// </summary>
        public static bool CitizenWhereIsFamilyAvailable(string family)
        {
            return family switch
            {
                "TAVERN" => true,
                "TEMPLE" => true,
                "MAGE" => true,
                "EQUIP" => true,
                "PALACE" => true,
                "TOWNPAL" => true,
                "VILPAL" => true,
                _ => false
            };
        }

        /// <summary>
        /// Maps each interior map id to its building-name binding for the given exterior map. It
        /// returns an empty dictionary when the index cannot provide that exterior.
        /// </summary>
        private static IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01>
            ResolveCitizenBuildingNames(string mapId)
        {
            ArenaSettlementExactSourceIndexV01 index = ArenaDirectSourceRuntimeV01.SettlementSourceIndex;
            if (!index.CanProvideExterior(mapId))
            {
                return new Dictionary<string, ArenaSettlementBuildingNameBindingV01>(StringComparer.Ordinal);
            }

            ArenaSettlementLocationPlanV01 exterior = index.RequireExterior(mapId);
            ArenaSettlementLocationInteriorSliceV01 interior = index.RequireInteriorSlice(mapId);
            // Menu surfaces are indexed by SurfaceBindingId, and a duplicate id makes ToDictionary
            // throw.
            IReadOnlyDictionary<string, ArenaSettlementMenuSurfaceBindingV01> surfaces = interior.MenuSurfaces
                .ToDictionary(value => value.SurfaceBindingId, StringComparer.Ordinal);
            // Each binding is keyed by the interior map id of its surface. A binding whose surface
            // is missing throws, and so do two bindings that resolve to the same interior map.
            return ArenaSettlementBuildingNameAuthorityV01.BuildBindings(exterior, interior.MenuSurfaces)
                .Values
                .ToDictionary(value => surfaces[value.SurfaceBindingId].InteriorMapId, StringComparer.Ordinal);
        }

        /// <summary>
        /// Picks the temple named in a holiday notice, deterministically from world time. Negative
        /// minutes are rejected before any lookup.
        /// </summary>
        public string ResolveHolidayTempleName(long worldMinutes)
        {
            if (worldMinutes < 0L)
            {
                throw new ArgumentOutOfRangeException(nameof(worldMinutes));
            }
            string mapId = MapGenerator?.LoadedPackage?.Identity.MapId ?? "";
            // Sorting by SourceRowIndex and then by binding id fixes the order, so a given seed
            // always selects the same temple.
            ArenaSettlementBuildingNameBindingV01[] choices = ResolveCitizenBuildingNames(mapId)
                .Values
                .Where(value => value.BuildingFamily == "TEMPLE")
                .OrderBy(value => value.SourceRowIndex)
                .ThenBy(value => value.SurfaceBindingId, StringComparer.Ordinal)
                .ToArray();
            // A map with no temple binding cannot name one, so the call throws with the map id
            // attached.
            if (choices.Length == 0)
            {
                throw new InvalidOperationException(
                    "HOLIDAY_NOTICE_TEMPLE_RECORD_REQUIRED:" + mapId);
            }
            // The seed is worldMinutes shifted right by 4, so the choice holds for each 16-minute
            // block. For example, minutes 0 to 15 give seed 0 and minute 16 gives seed 1. The
            // unchecked cast keeps only the low 32 bits.
            ArenaSettlementBuildingNameRngV01 rng = new ArenaSettlementBuildingNameRngV01(
                unchecked((uint)(worldMinutes >> 4)));
            // The index falls in the range from 0 up to but not including choices.Length.
            return choices[rng.NextOriginalRangeExclusive(0, choices.Length)].DisplayNameTemplate;
        }

        /// <summary>
        /// Gives a building's spoken name. It prefers the settlement source binding for the
        /// building instance and otherwise falls back to a generic family label. The transition
        /// must carry BuildingAccess, because it is dereferenced with no null check.
        /// </summary>
        private string CitizenBuildingDisplayName(
            ArenaNormalizedTransition transition,
            IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01> sourceNames)
        {
            ArenaBuildingAccessBindingV01 access = transition.BuildingAccess;
            if (sourceNames.TryGetValue(access.BuildingInstanceId, out ArenaSettlementBuildingNameBindingV01 sourceBinding))
            {
                // A template without '%' has no name slot and is returned verbatim.
                if (!sourceBinding.DisplayNameTemplate.Contains('%'))
                {
                    return sourceBinding.DisplayNameTemplate;
                }
                // Filling the name slot needs both the dialogue catalog and the world context, so
                // the call throws rather than return a half-built name.
                if (citizenDialogueCatalog == null || citizenDialogueWorldContext == null)
                {
                    throw new InvalidOperationException("CITIZEN_BUILDING_NAME_CONTEXT_REQUIRED");
                }
                int sourcePool = ArenaSettlementBuildingNameAuthorityV01.SourcePoolForFamily(
                    sourceBinding.BuildingFamily);
                // The seed is CitySeed plus the source row index plus the source pool shifted into
                // the top byte, and it wraps unchecked. For example, CitySeed 100, row 3 and pool
                // 2 give 100 + 3 + 33554432 = 33554535.
                uint nameSeed = citizenDialogueWorldContext.CitySeed
                    + unchecked((uint)sourceBinding.SourceRowIndex)
                    + unchecked((uint)(sourcePool << 24));
                // The lowest bit of the seed picks the gender: even gives Male and odd gives
                // Female. The seed 33554535 is odd, so it gives Female.
                ArenaCitizenDialogueGenderV01 nameGender = (nameSeed & 0x00000001U) == 0U
                    ? ArenaCitizenDialogueGenderV01.Male
                    : ArenaCitizenDialogueGenderV01.Female;
                // The generated name depends only on the local race, the gender, the seed and the
                // catalog's name chunks, so the same building always gets the same name in a given
                // city.
                string processedName = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                    citizenLocalRaceId,
                    nameGender,
                    nameSeed,
                    citizenDialogueCatalog.NameChunks);
                // The generated name is placed into the template along with the city type.
                return ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(
                    sourceBinding.DisplayNameTemplate, processedName, citizenDialogueWorldContext.CityType);
            }

            // Generic labels cover known families. Any other family is lowercased with underscores
            // turned into spaces, so "GUARD_TOWER" becomes "guard tower".
            return access.BuildingFamily switch
            {
                "EQUIP" => "equipment store",
                "TAVERN" => "tavern",
                "MAGE" => "Mages Guild",
                "TEMPLE" => "temple",
                "BS" => "house",
                "NOBLE" => "noble house",
                "PALACE" => "palace",
                "TOWNPAL" => "palace",
                "VILPAL" => "palace",
                _ => access.BuildingFamily.Replace('_', ' ').ToLowerInvariant()
            };
        }

        /// <summary>
        /// Produces the citizen's answer text for a target. It returns false only when there is no
        /// override and the dialogue bridge or the active request is missing, and in that case text
        /// stays empty.
        /// </summary>
        private bool TryResolveActiveCitizenWhereIs(
            ArenaCitizenWhereIsTargetV01 target,
            out string text)
        {
            text = "";
            // A response override answers at once and consumes no RNG, nor does it change any map
            // state.
            if (!string.IsNullOrWhiteSpace(target.ResponseOverride))
            {
                Status = "CITIZEN_WHERE_IS_SOURCE_FALLBACK";
                text = target.ResponseOverride;
                return true;
            }
            if (citizenDialogueBridge == null || activeCitizenDialogueRequest == null)
            {
                return false;
            }

            // The dialogue RNG starts from the controller RNG's state and count, so the bridge
            // draws from the same stream the controller uses.
            ArenaCitizenRngV01 dialogueRng = new ArenaCitizenRngV01(
                rng.State,
                rng.ConsumptionCount);
            ArenaCitizenDialogueResolutionV01 answer = citizenDialogueBridge.ResolveWhereIs(
                target.ApproximateDistanceCells,
                target.Direction,
                activeCitizenDialogueRequest,
                dialogueRng);
            // The controller RNG is rebuilt from the advanced dialogue state so that later draws
            // continue after the dialogue's draws. The same state and count then go into the
            // runtime state, keeping a saved copy in step.
            rng = new ArenaRuntimeRng(dialogueRng.State)
            {
                ConsumptionCount = dialogueRng.ConsumptionCount
            };
            state.RngState = dialogueRng.State;
            state.RngConsumptionCount = dialogueRng.ConsumptionCount;
            if (activePersistentMapState != null)
            {
                activePersistentMapState.RngState = dialogueRng.State;
                activePersistentMapState.RngConsumptionCount = dialogueRng.ConsumptionCount;
                bool mutatedMap = false;
                // Only distances that qualify for a map inscription touch the map. HashSet Add
                // returns true only when the cell was not yet explored.
                if (ArenaCitizenConversationAuthorityV01.WhereIsUsesMapInscription(target.ApproximateDistanceCells))
                {
                    mutatedMap = activePersistentMapState.ExploredCellIds.Add(target.TargetCellId);
                    // Negative target cell coordinates skip the automap note, although the cell
                    // can still be marked explored above.
                    if (activeAutomapAnnotations != null && target.TargetCellX >= 0 && target.TargetCellY >= 0)
                    {
                        // The note id combines the map id and the target's stable id, so each
                        // target gets at most one direction note per map. SingleOrDefault throws
                        // if two notes with that id already exist.
                        string annotationId = "AUTOMAP-DIRECTION:"
                            + activePersistentMapState.MapId + ":" + target.StableTargetId;
                        if (activeAutomapAnnotations.SingleOrDefault(value =>
                                string.Equals(value.StableId, annotationId, StringComparison.Ordinal)) == null)
                        {
                            // The note is placed at the centre of the target cell, converted to
                            // arena units, and labelled with the target's display name.
                            activeAutomapAnnotations.Add(new ArenaAutomapAnnotationV01
                            {
                                StableId = annotationId,
                                MapId = activePersistentMapState.MapId,
                                Level = target.LevelIndex,
                                Location = new ArenaPoint2(
                                    ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(target.TargetCellX),
                                    ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(target.TargetCellY)),
                                Text = target.DisplayName
                            });
                            mutatedMap = true;
                        }
                    }
                }
                // MutationSequence goes up once per call when anything changed, even when both the
                // explored cell and the note were added.
                if (mutatedMap)
                {
                    activePersistentMapState.MutationSequence++;
                }
            }
            // The status follows the distance class alone, so it says the map was inscribed even
            // when there is no persistent map state to write to.
            Status = ArenaCitizenConversationAuthorityV01.WhereIsUsesMapInscription(target.ApproximateDistanceCells)
                ? "CITIZEN_WHERE_IS_MAP_INSCRIBED"
                : "CITIZEN_WHERE_IS_DIRECTION_GIVEN";
            text = answer.Text;
            return true;
        }

        /// <summary>
        /// Binds the exact active-world automap collection.
        /// </summary>
        public void BindAutomapAnnotations(IList<ArenaAutomapAnnotationV01> annotations)
        {
            // The list is stored by reference, so notes added by where-is answers appear in the
            // caller's own collection.
            activeAutomapAnnotations = annotations ?? throw new ArgumentNullException(nameof(annotations));
        }

        /// <summary>
        /// Resets every piece of citizen-dialogue state to empty and returns to the Authority
        /// stage. It leaves the RNG, the map state and any active service as they are.
        /// </summary>
        public void CloseCitizenDialogue()
        {
            ActiveCitizenDialogue = "";
            ActiveCitizenDialogueName = "";
            ActiveCitizenConversationStage = ArenaCitizenConversationStageV01.Authority;
            ActiveCitizenDialogueChoices = Array.Empty<string>();
            activeCitizenDialogueRequest = null;
            activeCitizenDialogueRuntime = null;
            activeCitizenDialogueIsOrdinary = false;
            activeCitizenWhereIsMenuOptions = Array.Empty<CitizenWhereIsMenuOptionV01>();
            activeCitizenWhereIsSubmenuTargets = Array.Empty<ArenaCitizenWhereIsTargetV01>();
            activeCitizenQuestTopics = Array.Empty<ArenaQuestCitizenTopicV01>();
        }

        /// <summary>
        /// Opens one already-loaded playable service NPC from its exact semantic role. The original chosen-NPC
        /// identity remains checked by the semantic catalog and is never replaced with a built-in default.
        /// </summary>
        public bool OpenService(ArenaPopulationInteractionRuntime interaction)
        {
            // Any non-service interaction, a different runtime action, or a missing product
            // engine, RPG state or registry is refused with a status message rather than an
            // exception.
            if (interaction == null
                || interaction.Kind != ArenaPopulationInteractionKind.ServiceNpc
                || !string.Equals(interaction.RuntimeAction, "SERVICE_INTERACTION_FOUNDATION_V01", StringComparison.Ordinal)
                || productEngines == null
                || productRpgState == null
                || productRegistry == null)
            {
                Status = "SERVICE AUTHORITY REQUIRED";
                return false;
            }
            // The semantic role must resolve to a binding whose family and service profile id both
            // match the interaction exactly, so a mismatched NPC cannot open another service.
            if (!ArenaServiceNpcAuthorityV01.TryResolve(interaction.SemanticRole, out ArenaServiceNpcBindingV01 binding)
                || binding == null
                || binding.Family != interaction.ServiceFamily
                || !string.Equals(
                    binding.ServiceProfileId,
                    interaction.ServiceProfileId,
                    StringComparison.Ordinal))
            {
                Status = "SERVICE SEMANTIC IDENTITY MISMATCH";
                return false;
            }

            // Makes sure the commerce runtime exists before it is used below.
            EnsureCommerceRuntime();
            // The service id takes the form SERVICE:map:level:instance, so the same NPC placed on
            // different maps or levels gets a separate commerce state.
            string serviceId = string.Join(":", new[]
            {
                "SERVICE",
                activeMapId,
                activeLevelId,
                interaction.StableInstanceId
            });
            // The commerce clock is 32-bit unsigned. World minutes below zero or above
            // uint.MaxValue are refused here with a status, while the request builder throws in
            // the same case.
            long restMinutes = state.RestCamp.WorldMinutes;
            if (restMinutes < 0 || restMinutes > uint.MaxValue)
            {
                Status = "SOURCE COMMERCE CLOCK WIDTH EXCEEDED";
                return false;
            }
            (uint buildingRecordSeed, bool hasSourceBuildingRecord) =
                ResolveInnDrinkBuildingRecordSeed(interaction, binding.Family);
            // Prepares the service's commerce state for this time and building seed before the
            // session is marked active.
            commerceRuntime.EnsureServiceReady(
                productEngines.Commerce,
                productRpgState,
                serviceId,
                binding.Family,
                unchecked((uint)restMinutes),
                interaction.StableInstanceId,
                buildingRecordSeed,
                hasSourceBuildingRecord);
            // The active container is cleared so that only the service session remains open.
            ActiveServiceId = serviceId;
            ActiveServiceProfileId = binding.ServiceProfileId;
            ActiveContainerId = "";
            Status = "SERVICE READY — " + binding.Family;
            return true;
        }

        /// <summary>
        /// Returns the building record seed used for inn drinks, along with whether it came from a
        /// source record. Only an inn whose interior the settlement index can provide uses source
        /// data.
        /// </summary>
        private (uint Seed, bool SourceRecord) ResolveInnDrinkBuildingRecordSeed(
            ArenaPopulationInteractionRuntime interaction,
            ArenaServiceFamilyV01 family)
        {
            if (family == ArenaServiceFamilyV01.Inn)
            {
                ArenaSettlementExactSourceIndexV01 settlementIndex = ArenaDirectSourceRuntimeV01.SettlementSourceIndex;
                if (settlementIndex.CanProvideInterior(activeMapId))
                {
                    // Building names are resolved from the parent exterior map and then looked up
                    // by the active interior map id, matching how ResolveCitizenBuildingNames keys
                    // its result.
                    ArenaSettlementLocationInteriorSliceV01 interiorSlice = settlementIndex.RequireInterior(activeMapId);
                    IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01> buildingNames =
                        ResolveCitizenBuildingNames(interiorSlice.ParentMapId);
                    if (!buildingNames.TryGetValue(activeMapId, out ArenaSettlementBuildingNameBindingV01 source)
                        || !string.Equals(source.BuildingFamily, "TAVERN",
                            StringComparison.Ordinal))
                    {
                        // An inn interior with source data must map to a TAVERN record, and
                        // anything else throws rather than fall back.
                        throw new InvalidOperationException("SOURCE_INN_BUILDING_RECORD_REQUIRED");
                    }
                    return (ArenaSettlementBuildingNameAuthorityV01.SourceBuildingRecordDword(source), true);
                }
            }
            // Otherwise the seed is derived from the map, level, source cell and instance id, and
            // the flag is false.
            return (ArenaOriginalInnDrinkAuthorityV01.DeriveBuildingRecordSeed(
                activeMapId,
                activeLevelId,
                interaction.SourceCellX,
                interaction.SourceCellY,
                interaction.StableInstanceId), false);
        }

        /// <summary>
        /// Abandons open negotiations only when a service is active and both runtimes exist, but
        /// always clears the active ids.
        /// </summary>
        public void CloseActiveService()
        {
            if (ActiveServiceId.Length > 0 && commerceRuntime != null && productEngines != null)
            {
                commerceRuntime.AbandonServiceNegotiations(productEngines.Commerce, ActiveServiceId);
            }
            ActiveServiceId = "";
            ActiveServiceProfileId = "";
        }

        /// <summary>
        /// Builds one exact player-confirmed service request without encoding owner choices in placed object
        /// data. Versions come from the already-bound semantic service and append-only commerce stream.
        /// </summary>
        public ArenaCommerceTransactionRequestV01 CreateActiveServiceRequest(ArenaCommerceTransactionKindV01 kind)
        {
            // Builds a request from the active service, and throws when none is open. The
            // transaction id uses the next sequence number, so sequence 41 gives
            // "COMMERCE:<generation>:42:Buy". The current player and service versions are recorded
            // as the expected ones.
            ArenaServiceInstanceStateV01 service = ActiveService
                ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED");
            ArenaCommerceStateV01 commerce = productEngines.Commerce;
            long restMinutes = state.RestCamp.WorldMinutes;
            if (restMinutes < 0 || restMinutes > uint.MaxValue)
            {
                throw new InvalidOperationException("SOURCE_COMMERCE_CLOCK_WIDTH_EXCEEDED");
            }
            return new ArenaCommerceTransactionRequestV01
            {
                TransactionId = $"COMMERCE:{state.ItemRuntime.GameSessionGenerationId}:"
                    + $"{commerce.TransactionSequence + 1L}:{kind}",
                GameSessionGenerationId = state.ItemRuntime.GameSessionGenerationId,
                ServiceStableId = service.ServiceStableId,
                ServiceFamily = service.Family,
                Kind = kind,
                ExpectedPlayerStateVersion = commerce.PlayerStateVersion,
                ExpectedServiceStateVersion = service.Version,
                WorldTime = unchecked((uint)restMinutes)
            };
        }

        /// <summary>
        /// Previews one exact service request against the controller-owned runtime inventory and player rows.
        /// </summary>
        public ArenaCommerceTransactionPreviewV01 PreviewActiveService(ArenaCommerceTransactionRequestV01 request)
        {
            // The request is checked against the active commerce session before the preview runs.
            EnsureActiveCommerceBoundary(request);
            return commerceRuntime.Preview(
                productEngines.Commerce,
                state.ItemRuntime,
                productRpgState,
                request);
        }

        /// <summary>
        /// Commits exactly one preview/receipt-valid service request through the non-DOM controller owner.
        /// </summary>
        public ArenaCommerceTransactionReceiptV01 CommitActiveService(ArenaCommerceTransactionRequestV01 request)
        {
            // The same boundary check as the preview guards the commit.
            EnsureActiveCommerceBoundary(request);
            ArenaCommerceTransactionReceiptV01 receipt = commerceRuntime.Commit(
                productEngines.Commerce,
                state.ItemRuntime,
                productRpgState,
                request);
            // Status shows the result code whether or not the commit succeeded.
            Status = receipt.ResultCode;
            if (receipt.Committed)
            {
                // Only a committed transaction changes state, so only then are the product
                // projection and the canonical vitals pushed back into the playable view.
                SynchronizeProductProjection();
                ProjectCanonicalVitalsToPlayable();
            }
            return receipt;
        }

        /// <summary>
        /// Each quote builds a throwaway request only to reuse its clock check and world time. The
        /// quote therefore throws when no service is active or the clock is out of range.
        /// </summary>
        public uint QuoteActiveStockPurchase(ArenaCommerceStockEntryV01 stock, int quantity = 1)
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request = CreateActiveServiceRequest(ArenaCommerceTransactionKindV01.Buy);
            return commerceRuntime.QuoteStockPurchase(stock, quantity, request.WorldTime);
        }

        public uint QuoteActiveInnRoom(int roomIndex, ushort durationDays)
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(ArenaCommerceTransactionKindV01.BuyInnRoom);
            return commerceRuntime.QuoteInnRoomForTime(roomIndex, durationDays, request.WorldTime);
        }

        /// <summary>
        /// Whether the inn's day is complimentary is judged at the same validated world time used
        /// for room requests.
        /// </summary>
        public bool IsActiveInnComplimentaryDay()
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request =
                CreateActiveServiceRequest(ArenaCommerceTransactionKindV01.BuyInnRoom);
            return commerceRuntime.IsComplimentaryInnDay(request.WorldTime);
        }

        public IReadOnlyList<ArenaInnDrinkOfferV01> ActiveInnDrinks()
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.DrinkInnDrink);
            // Drink offers depend on the active service instance as well as the time, and a
            // missing service throws.
            return commerceRuntime.AvailableInnDrinks(
                ActiveService ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED"),
                request.WorldTime);
        }

        public uint QuoteActiveInnDrink(byte originalDrinkId)
        {
            EnsureCommerceRuntime();
            ArenaCommerceTransactionRequestV01 request = CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.DrinkInnDrink);
            // The drink is quoted by its drink id against the active service at the validated
            // world time.
            return commerceRuntime.QuoteInnDrink(
                ActiveService ?? throw new InvalidOperationException("ACTIVE_SERVICE_REQUIRED"),
                originalDrinkId,
                request.WorldTime);
        }
    }
}
