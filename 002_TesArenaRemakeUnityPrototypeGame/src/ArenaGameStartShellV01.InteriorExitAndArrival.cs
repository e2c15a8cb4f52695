/*
 * Moves the player between maps and refreshes quest stock when the player arrives. Entering the
 * final Imperial Palace records a return context keyed by the destination map id, and leaving an
 * interior uses that context to reload the parent map and then removes it. Both transitions load
 * through MapLoader, then clear the cached audio context, mark the transition as committed on the
 * map being left, bump that map's mutation sequence, validate the world and dispatch a quest
 * location arrival. A separate helper turns the player to face away from a loaded interior's
 * nearest exit. The generated quest stock refresh runs up to five request rounds, adding a
 * template for each source the quest runtime asks for, and logs any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Enters the palace quest map from the current parent map and stores what the interior
        /// exit path needs to come back to the chosen doorway.
        /// </summary>
        private void ActivateFinalImperialPalaceEnter(ArenaMapTransitionRuntimeV01 transition)
        {
            // Every condition must hold: product objects present, palace revealed, the transition
            // matching the campaign's final entrance, and the palace map registered. Otherwise it
            // throws before any world state is touched.
            if (game == null
                || MapLoader == null
                || PlayableController == null
                || !game.Universal.Engines.QuestRuntime.MainCampaign.ImperialPalaceRevealed
                || !IsFinalImperialPalaceEntrance(
                    transition,
                    game.Universal.Engines.QuestRuntime.MainCampaign)
                || !MapLoader.HasRegisteredMap(
                    "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01"))
            {
                throw new InvalidOperationException(
                    "FINAL_IMPERIAL_PALACE_ENTRY_PRECONDITION_FAILED");
            }
            var world = game.Universal.WorldRuntime;
            // The transform is synchronized before the capture so that parent.PlayerPosition, read
            // below as the return position, is the player's current spot.
            PlayableController.SynchronizePlayerTransformProjection();
            MapLoader.CaptureCurrentState(world);
            var parent = world.RequireCurrent();
            ArenaBuildingReturnPlacementV01 doorwayReturn;
            // The return facing comes from the doorway's selected reciprocal approach, while the
            // return position is the captured player position. If no approach is selected, it
            // throws before anything loads.
            if (!transition.TryResolveSelectedReciprocalReturn(
                    out doorwayReturn))
            {
                throw new InvalidOperationException(
                    "FINAL_PALACE_SELECTED_DOORWAY_APPROACH_REQUIRED");
            }
            var returnPosition = parent.PlayerPosition;
            var returnFacing = doorwayReturn.FacingHeading512;
            // Holds the source map, location, level, transition, position and facing so a later
            // exit can reload the same parent, plus the session and world generation ids of the
            // parent state.
            var returnContext = new ArenaMapReturnContextV01
            {
                DestinationMapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                SourceMapId = parent.MapId,
                SourceLocationId = parent.LocationId,
                SourceLevelId = parent.LastLevelId,
                SourceTransitionId = transition.TransitionId,
                SourcePosition = returnPosition,
                SourceFacing = returnFacing,
                GameSessionGenerationId = parent.GameSessionGenerationId,
                WorldGenerationId = parent.WorldGenerationId
            };
            // Must be read before the load, because loading registers the palace in world.Maps. It
            // is passed to the loader as the previously-visited flag.
            var destinationWasPreviouslyVisited = world.Maps.ContainsKey(
                "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01");
            // Loads at a fixed arrival id, with no level id and no explicit position.
            var loaded = MapLoader.LoadRegisteredMap(
                world,
                "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                null,
                "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01:arrival:QUEST_ENTRY",
                null,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                destinationWasPreviouslyVisited,
                true,
                true);
            // A non-PASS result, or a load that lands on another map or location, throws here,
            // before the return context or the transition state is written.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)
                || !string.Equals(
                    loaded.MapId,
                    "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                    StringComparison.Ordinal)
                || !string.Equals(
                    loaded.LocationId,
                    "ARENA-LOCATION-IMPERIAL-PALACE",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("FINAL_IMPERIAL_PALACE_LOAD_FAILED");
            }
            ClearTransientAudioAfterDestinationLoad();
            // Keyed by destination map id, so entering the palace again overwrites any earlier
            // return context for it. Validate checks the stored context against the world after
            // the write.
            world.ReturnContextByDestinationMapId[
                    "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01"] =
                returnContext;
            returnContext.Validate(
                "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                world);
            // The commit marker and the mutation bump go on the parent map state, not on the
            // palace.
            parent.TransitionStateById[transition.TransitionId] =
                "LAST_COMMITTED:ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
            parent.MutationSequence++;
            world.Validate();
            // The arrival dispatch, status text and door sound come only after world.Validate has
            // passed.
            DispatchQuestLocationArrival(loaded);
            Status = "ENTERED — FINAL IMPERIAL PALACE";
            originalAudio?.PlaySemanticEvent("DOOR_OPEN");
        }

        /// <summary>
        /// Reverses an interior entry using the return context stored under the current map id,
        /// either reloading a wilderness window or reloading a registered parent map.
        /// </summary>
        private void ActivateInteriorExit(ArenaMapTransitionRuntimeV01 transition)
        {
            if (game == null || MapLoader == null || OperatorController == null)
            {
                throw new InvalidOperationException(
                    "INTERIOR_EXIT_PRODUCT_STATE_REQUIRED");
            }
            // The transition's destination id is parsed into the interior and parent map ids. The
            // exit is only accepted if the player is currently in that interior and a return
            // context exists for it.
            var exit = ArenaMapTransitionDestinationRuntimeV01
                .ParseRuntimeReturn(transition.DestinationId);
            var world = game.Universal.WorldRuntime;
            var interiorMapId = world.CurrentMapId;
            if (!string.Equals(
                    interiorMapId,
                    exit.InteriorMapId,
                    StringComparison.Ordinal)
                || !world.ReturnContextByDestinationMapId.TryGetValue(
                    interiorMapId,
                    out var returnContext))
            {
                throw new InvalidOperationException(
                    "INTERIOR_EXIT_RETURN_CONTEXT_REQUIRED");
            }
            returnContext.Validate(interiorMapId, world);

            // Normally the recorded facing is restored. With PreserveCurrentFacingOnReturn, the
            // player's live heading is used instead, masked into the 512-step range: 515 & 511 =
            // 3, and -1 & 511 = 511.
            var sourceFacing = returnContext.SourceFacing;
            if (returnContext.PreserveCurrentFacingOnReturn)
            {
                PlayableController?.SynchronizePlayerTransformProjection();
                sourceFacing = game.Dungeon.Player.FacingHeading & 511;
            }
            var sourceMapId = returnContext.SourceMapId;
            // A source map id that parses as a wilderness id marks a wilderness return and also
            // yields the descriptor and window coordinates used below.
            var isWildernessReturn =
                ArenaWildernessProductRuntimeV01.TryParseMapId(
                    sourceMapId,
                    out var sourceDescriptor,
                    out var sourceX,
                    out var sourceY);
            var isWildernessInterior = exit.ParentMapId.StartsWith(
                "ARENA-RUNTIME-WILDERNESS-PARENT-V01:",
                StringComparison.Ordinal);
            // The parent is accepted in two ways. One is a wilderness return from a wilderness
            // interior whose parent id equals the stable runtime parent id for the descriptor. The
            // other is an exact match between the exit's parent id and the recorded source map id.
            if ((!isWildernessReturn
                    || !isWildernessInterior
                    || !string.Equals(
                        exit.ParentMapId,
                        ArenaWildernessInteriorProductRuntimeV01
                            .ResolveStableRuntimeParentMapId(
                                sourceDescriptor),
                        StringComparison.Ordinal))
                && !string.Equals(
                    sourceMapId,
                    exit.ParentMapId,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "INTERIOR_EXIT_PARENT_IDENTITY_MISMATCH");
            }
            // Both the interior and the source map must already have states in world.Maps, because
            // the interior state is written after the load.
            if (!world.Maps.TryGetValue(interiorMapId, out var interiorState)
                || !world.Maps.ContainsKey(sourceMapId))
            {
                throw new InvalidOperationException(
                    "INTERIOR_EXIT_PARENT_IDENTITY_MISMATCH");
            }
            // Both cell ids come from the recorded level: one from the saved position and one from
            // the saved transition. Every load call below receives both.
            var parentArrivalCellId = SourceCellId(
                returnContext.SourceLevelId,
                returnContext.SourcePosition);
            var transitionCellId = TransitionCellId(
                returnContext.SourceLevelId,
                returnContext.SourceTransitionId);
            ArenaProductionMapLoadResultUnityV01 loaded;
            if (isWildernessReturn)
            {
                // A wilderness return uses a runtime that was already prepared for the window's
                // map id if one can be taken. Otherwise it loads the verified wilderness package.
                var returnWindow = RequireWildernessWindow(
                    sourceDescriptor,
                    sourceX,
                    sourceY);
                var returnRequest =
                    new ArenaProductionMapLoadRequestV01(
                        returnWindow.MapId,
                        returnWindow.LocationId,
                        returnContext.SourceLevelId,
                        parentArrivalCellId,
                        returnWindow.PackageSha256,
                        activeSessionId,
                        session.WorldInstanceGenerationId,
                        NextMapGenerationId(),
                        true,
                        true,
                        returnContext.SourcePosition,
                        transitionCellId);
                var prepared = TakePreparedWildernessRuntime(
                    returnWindow.MapId);
                loaded = prepared != null
                    ? MapLoader.CommitPreparedPackage(
                        prepared,
                        world,
                        returnRequest)
                    : MapLoader.LoadVerifiedWildernessPackage(
                        returnWindow,
                        world,
                        returnRequest,
                        true);
            }
            else
            {
                // Only the loader's explicit-arrival rejection is caught and retried; any other
                // exception propagates.
                try
                {
                    loaded = MapLoader.LoadRegisteredMap(
                        world,
                        sourceMapId,
                        returnContext.SourceLevelId,
                        parentArrivalCellId,
                        returnContext.SourcePosition,
                        activeSessionId,
                        session.WorldInstanceGenerationId,
                        NextMapGenerationId(),
                        true,
                        true,
                        true,
                        transitionCellId);
                }
                catch (InvalidOperationException exception)
                    when (string.Equals(
                        exception.Message,
                        "MAP_LOAD_EXPLICIT_ARRIVAL_INVALID",
                        StringComparison.Ordinal))
                {
                    // The fallback arrives at the transition's own cell with no explicit position.
                    // For palace interiors, the cell and position are instead recomputed from the
                    // parent package's doorway approach.
                    var arrivalCellId = transitionCellId;
                    ArenaMapPositionV01? arrivalPosition = null;
                    if (ArenaPalaceRegistryV01.IsPalaceMapFamily(
                        interiorState.MapFamily))
                    {
                        var parentPackage = MapLoader
                            .RequireRegisteredMapPackage(
                                sourceMapId,
                                game?.Universal.WorldRuntime);
                        // Single throws unless exactly one transition matches both the id and the
                        // level, and the approach resolution must yield exactly one selected
                        // approach.
                        var returningTransition = parentPackage.LevelTransitions
                            .Single(value =>
                                value.TransitionId == returnContext.SourceTransitionId
                                && value.LevelId == returnContext.SourceLevelId);
                        var palaceResolution =
                            ArenaBuildingEntranceApproachResolverV01.Resolve(
                                parentPackage,
                                returningTransition);
                        var palaceReturn =
                            ArenaBuildingEntranceApproachResolverV01
                                .ResolveReciprocalReturnPlacement(
                                    palaceResolution.SelectedApproaches.Single());
                        arrivalCellId = palaceReturn.ApproachCellId;
                        arrivalPosition = new ArenaMapPositionV01(
                            palaceReturn.ArenaX,
                            palaceReturn.ArenaY);
                    }
                    // The retry draws a fresh map generation id rather than reusing the one from
                    // the failed attempt.
                    loaded = MapLoader.LoadRegisteredMap(
                        world,
                        sourceMapId,
                        returnContext.SourceLevelId,
                        arrivalCellId,
                        arrivalPosition,
                        activeSessionId,
                        session.WorldInstanceGenerationId,
                        NextMapGenerationId(),
                        true,
                        true,
                        true,
                        transitionCellId);
                }
            }
            // A non-PASS result throws before the return context is removed, so the context stays
            // in place.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("INTERIOR_EXIT_PARENT_LOAD_FAILED");
            }
            ClearTransientAudioAfterDestinationLoad();
            // The heading is applied after the parent map is loaded.
            OperatorController.SetSourceHeading(sourceFacing);
            interiorState.TransitionStateById[transition.TransitionId] =
                "LAST_COMMITTED:" + sourceMapId;
            interiorState.MutationSequence++;
            // The context is consumed here, so a second exit from the same interior fails the
            // lookup above until a new entry stores another one.
            world.ReturnContextByDestinationMapId.Remove(interiorMapId);
            world.Validate();
            DispatchQuestLocationArrival(loaded);
            Status = "RETURNED — " + sourceMapId;
            originalAudio?.PlaySemanticEvent("DOOR_OPEN");
        }

        /// <summary>
        /// Finds the INTERIOR_EXIT transitions of the current generator, then the entrance proxies
        /// with those ids, including inactive ones. It picks the proxy closest to the operator by
        /// squared distance and turns the operator away from its facade. It throws if no proxy
        /// matches.
        /// </summary>
        private void FaceAwayFromLoadedInteriorExit()
        {
            if (MapLoader?.CurrentGenerator == null
                || OperatorController == null)
            {
                throw new InvalidOperationException(
                    "INTERIOR_DOORWAY_FACING_PRODUCT_STATE_REQUIRED");
            }
            var exitIds = MapLoader.CurrentGenerator.TransitionRuntimes
                .Where(value => string.Equals(
                    value.Kind,
                    "INTERIOR_EXIT",
                    StringComparison.Ordinal))
                .Select(value => value.TransitionId)
                .ToHashSet(StringComparer.Ordinal);
            var entrance = MapLoader.CurrentGenerator
                .GetComponentsInChildren<
                    ArenaBuildingEntranceInteractionProxyV01>(
                        true)
                .Where(value => exitIds.Contains(value.TransitionId))
                .OrderBy(value =>
                    (value.transform.position
                     - OperatorController.transform.position)
                    .sqrMagnitude)
                .FirstOrDefault()
                ?? throw new InvalidOperationException(
                    "INTERIOR_EXIT_INTERACTION_PROXY_REQUIRED");
            OperatorController.SetSourceHeading(
                ArenaBuildingEntranceApproachResolverV01
                    .FacingAwayFromFacadeHeading512(entrance.Direction));
        }

        /// <summary>
        /// Drops transient sound effects and resets every cached audio context field to an empty
        /// string, a MinValue sentinel, false or null, and clears the actor states.
        /// </summary>
        private void ClearTransientAudioAfterDestinationLoad()
        {
            originalAudio?.ClearTransientSoundEffectsForTransition();
            originalAudioActorMapIdentity = "";
            originalAudioActorStates.Clear();
            originalAudioSoundTableMapId = "";
            originalAudioSoundTableLevelId = "";
            originalAudioContextMapId = "";
            originalAudioContextMapFamily = "";
            originalAudioContextDisplayName = "";
            originalAudioContextLocationId = "";
            originalAudioContextWorldMinutes = long.MinValue;
            originalAudioContextWeather = int.MinValue;
            originalAudioContextHostile = false;
            originalAudioContextPanel = "";
            originalAudioClockProjection = null;
            originalAudioClockLocationId = "";
            originalAudioClockWorldMinutes = long.MinValue;
            originalAudioCellMapId = "";
            originalAudioCellLevelId = "";
            originalAudioCellX = int.MinValue;
            originalAudioCellY = int.MinValue;
            originalAudioPlayerWasWet = false;
            originalAudioWetStateInitialized = false;
        }

        /// <summary>
        /// Scales the time of day from ticks into the range 0 to 1573039; 864000000000 is the tick
        /// count of one day. For example, noon is 432000000000 ticks, giving 432000000000 × 1573040
        /// / 864000000000 = 786520. The largest product stays below the long limit.
        /// </summary>
        private static uint OriginalGeneratedQuestClockSeed(TimeSpan localTimeOfDay)
        {
            if (localTimeOfDay < TimeSpan.Zero
                || localTimeOfDay >= TimeSpan.FromDays(1d))
            {
                throw new ArgumentOutOfRangeException(nameof(localTimeOfDay));
            }
            return (uint)(localTimeOfDay.Ticks * 1573040L / 864000000000L);
        }

        /// <summary>
        /// Returns silently unless there is a current location whose record is active, is not a
        /// bootstrap, has a source slot from 0 to 31, and whose destination map is the map just
        /// loaded.
        /// </summary>
        private void RefreshOriginalGeneratedQuestStockOnArrival(
            ArenaProductionMapLoadResultUnityV01 loaded)
        {
            if (game == null || travelLocations == null
                || string.IsNullOrWhiteSpace(
                    game.Universal.WorldMap.CurrentLocationId))
            {
                return;
            }
            var origin = travelLocations.Require(
                game.Universal.WorldMap.CurrentLocationId);
            if (!origin.Active || origin.IsBootstrapLocation
                || origin.SourceSlot < 0 || origin.SourceSlot > 31
                || loaded.MapId != origin.DestinationMapId)
            {
                return;
            }
            var runtime = game.Universal.Engines.QuestRuntime;
            // The phase is the world day number modulo 32. For example, 4320 minutes is day 3 and
            // gives phase 3, and day 33 gives phase 1.
            var phase = checked((ushort)
                ((game.Universal.WorldMap.WorldMinutes / 1440L) & 31));
            // No refresh runs if this phase was already refreshed or the quest narrative cannot be
            // ensured.
            if (runtime.OriginalGeneratedQuestRefreshPhase == phase
                || !TryEnsureQuestNarrative())
            {
                return;
            }
            try
            {
                // The factory seed comes from the wall-clock time of day, not from world time.
                var palaces = ArenaPalaceRegistryV01.Build(
                    travelLocations);
                var palace = palaces.Require(origin.LocationId);
                var request =
                    new ArenaGeneratedQuestStockRefreshRequestV01
                    {
                        OriginLocationId = origin.LocationId,
                        RoyalMapId = palace.PalaceMapId,
                        OriginProvinceIndex = origin.ProvinceIndex,
                        OriginSourceSlot = origin.SourceSlot,
                        FactorySeed = OriginalGeneratedQuestClockSeed(
                            DateTime.Now.TimeOfDay)
                    };
                // Province index 8 sends no inn list. For other provinces, the inns are the local
                // candidates from source pool 0, ordered by target row, and each must carry a
                // source building identity or the refresh throws.
                if (origin.ProvinceIndex != 8)
                {
                    request.Inns = BuildGeneratedQuestCandidates(
                            ArenaQuestFamilyV01.Local,
                            $"ARENA-STOCK-INN-CONTEXT-{runtime.GeneratedQuestStockSequence:X16}",
                            null)
                        .Where(value => value.SourcePoolIndex == 0)
                        .OrderBy(value => value.SourceTargetRowIndex)
                        .Select(value => new ArenaGeneratedQuestStockInnV01
                        {
                            MapId = value.TargetMapId,
                            SourceBuildingIdentity =
                                value.SourceBuildingRecordIdentity
                                ?? throw new InvalidOperationException(
                                    "GENERATED_STOCK_SOURCE_INN_DWORD_REQUIRED")
                        })
                        .ToList();
                }
                // Runs at most five rounds. A committed or phase-unchanged reply ends the refresh.
                // A request for a source template adds one and tries again. Any other reply
                // throws.
                for (var attempt = 0; attempt <= 4; attempt++)
                {
                    var arrivalStock = DispatchQuestEvent(
                        ArenaQuestEventKindV01
                            .GeneratedQuestStockRefreshRequested,
                        ev =>
                        {
                            ev.LocationId = origin.LocationId;
                            ev.GeneratedStockRequest = request;
                        });
                    if (arrivalStock?.Committed == true
                        || arrivalStock?.Code
                        == "GENERATED_QUEST_STOCK_PHASE_UNCHANGED")
                    {
                        return;
                    }
                    if (arrivalStock?.Code
                            != "GENERATED_QUEST_STOCK_SOURCE_REQUIRED"
                        || arrivalStock.RequiredGeneratedStockSource == null)
                    {
                        throw new InvalidOperationException(
                            "GENERATED_STOCK_REFRESH_REJECTED:"
                            + arrivalStock?.Code);
                    }
                    var requiredSource =
                        arrivalStock.RequiredGeneratedStockSource;
                    // Royal sources speak as the palace ruler. Every other family speaks as the
                    // innkeeper of the origin city.
                    var royalSpeakerName = requiredSource.Family
                        == ArenaQuestFamilyV01.Royal
                            ? ResolvePalaceRulerSpeaker(palace)
                            : "Innkeeper of " + origin.SourceName;
                    var sourcePresentation =
                        new ArenaQuestRoleProductInteractionV01
                        {
                            CityName = origin.SourceName,
                            StableInstanceId = requiredSource.QuestInstanceId,
                            SpeakerName = royalSpeakerName
                        };
                    // The template is keyed by quest instance id. The ruler role, the local rescue
                    // route days and the origin name seed are set only for Royal sources; other
                    // families get the origin map id, 0 and null.
                    request.Templates.Add(
                        requiredSource.QuestInstanceId,
                        new ArenaGeneratedQuestGenerationRequestV01
                        {
                            QuestInstanceId =
                                requiredSource.QuestInstanceId,
                            Family = requiredSource.Family,
                            WorldMinutes =
                                game.Universal.WorldMap.WorldMinutes,
                            DisplayLevel = Math.Max(1,
                                game.Rpg.DisplayLevel),
                            OriginLocationId = origin.LocationId,
                            OriginMapId =
                                requiredSource.OriginMapId,
                            OriginProvinceIndex = origin.ProvinceIndex,
                            OriginSourceSlot = origin.SourceSlot,
                            GiverRoleId =
                                requiredSource.Family
                                    == ArenaQuestFamilyV01.Royal
                                    ? palace.RulerRoleId
                                    : requiredSource.OriginMapId,
                            SpeakerName = royalSpeakerName,
                            PlayerClassCode = (int)registry
                                .Class(game.Rpg.ClassId)
                                .FullClassCode,
                            RewardContextIndex =
                                ArenaGeneratedQuestProductBindingV01
                                    .ContextIndexFor(origin.LocationId),
                            DialogueContext = BuildGeneratedQuestDialogueContext(
                                requiredSource.Family,
                                sourcePresentation,
                                royalSpeakerName),
                            EligibleCandidates = BuildGeneratedQuestCandidates(
                                requiredSource.Family,
                                requiredSource.QuestInstanceId),
                            LocalRescueInitialRouteDays =
                                requiredSource.Family
                                    == ArenaQuestFamilyV01.Royal
                                    ? QuoteLocalRescueInitialRouteDays(origin)
                                    : 0,
                            OriginalOriginNameSeed = requiredSource.Family
                                == ArenaQuestFamilyV01.Royal
                                    ? palace.RulerSeed
                                    : (uint?)null,
                            OriginalNameChunks =
                                LoadGeneratedQuestCitizenDialogueCatalog()
                                    .NameChunks,
                            OriginalCreatureSpeciesName =
                                ResolveGeneratedQuestCreatureSpeciesName
                        });
                }
                // Reached only if all five rounds kept asking for more sources.
                throw new InvalidOperationException(
                    "GENERATED_STOCK_SOURCE_PREPARATION_DID_NOT_FINISH");
            }
            catch (Exception exception)
            {
                // Every failure in the refresh, including the throws above, is logged and
                // swallowed, so arrival processing goes on without new stock.
                Debug.LogError(
                    "GENERATED QUEST ARRIVAL STOCK FAILED CLOSED — "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Arrival wrapper used by both transitions; it always passes false to the core dispatch.
        /// </summary>
        private ArenaQuestTransactionResultV01 DispatchQuestLocationArrival(
            ArenaProductionMapLoadResultUnityV01 loaded)
        {
            return DispatchQuestLocationArrivalCore(
                loaded,
                false);
        }
    }
}
