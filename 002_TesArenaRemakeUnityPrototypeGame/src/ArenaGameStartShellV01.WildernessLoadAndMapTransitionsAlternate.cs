/*
 * Moves the player between maps. TryActivateMapTransition is called when a collider enters a
 * transition trigger. It turns away invalid or blocked entries, applies the palace and
 * building-access rules, and then pauses play and starts the ActivateMapTransition coroutine. One
 * frame later the coroutine sends the transition to a handler chosen by its ids and Kind: the
 * shift gate, a level change, a dungeon exit, the palace, or an interior enter or exit. It then
 * commits the boundary. On any exception it posts a failure message and may rearm the trigger. The
 * shared transitionInProgress flag keeps a second activation from starting while one is running.
 * The first three helpers check and finish wilderness loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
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
        /// Converts an arena-unit position to cell coordinates and returns the id of the single
        /// matching cell on the given level. It throws when no cell matches, or when the cell
        /// cannot be stood on.
        /// </summary>
        static string CellIdAt(ArenaNormalizedMapPackage package, string levelId, ArenaMapPositionV01 position)
        {
            int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.X);
            int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.Y);
            // SingleOrDefault also throws if two registry cells share the same level and
            // coordinates. The registry must therefore hold at most one cell per (LevelId, X, Y).
            ArenaNormalizedCell cell = package.CellRegistry.SingleOrDefault(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal) && value.X == cellX && value.Y == cellY)
                ?? throw new InvalidOperationException("WILDERNESS_ARRIVAL_CELL_NOT_FOUND");
            // A non-solid cell passes if either walkable flag is set. A door cell that is walkable
            // only with its door open is still a valid arrival cell.
            if (cell.Solid || (!cell.WalkableWithoutDoors && !cell.WalkableWhenDoorOpen)) throw new InvalidOperationException("WILDERNESS_ARRIVAL_CELL_NOT_WALKABLE");
            return cell.CellId;
        }

        /// <summary>
        /// Load postcondition: the Result must be exactly "PASS" (ordinal, so case-sensitive), the
        /// loaded map must be the one asked for, and no residue may remain from the unload.
        /// </summary>
        static void RequireWildernessLoadResult(ArenaProductionMapLoadResultUnityV01 loaded, string expectedMapId)
        {
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)
                || !string.Equals(loaded.MapId, expectedMapId, StringComparison.Ordinal)
                || loaded.UnloadResidueCount != 0) throw new InvalidOperationException("WILDERNESS_WINDOW_LOAD_POSTCONDITION_FAILED");
        }

        /// <summary>
        /// Finishes a wilderness load that has already succeeded. It records the new map id and
        /// drops the cached automap package, projection and map id, so nothing from the previous
        /// map stays cached. It then closes the world map, applies the facing and refreshes the
        /// viewport.
        /// </summary>
        void CompleteWildernessLoad(string mapId, int facing, string status)
        {
            if (game == null || MapLoader == null || OperatorController == null) throw new InvalidOperationException("WILDERNESS_LOAD_COMPLETION_STATE_REQUIRED");
            ClearTransientAudioAfterDestinationLoad();
            loadedWorldMapId = mapId;
            currentAutomapPackage = null;
            currentAutomapProjection = null;
            currentAutomapPackageMapId = "";
            game.Universal.WorldMap.State = ArenaWorldMapStateV01.Closed;
            // Masking with 511 wraps any facing into 0..511. For example, 600 becomes 88 and -1
            // becomes 511.
            OperatorController.SetSourceHeading(facing & 511);
            // PlayableController is optional here. The guard above only requires game, MapLoader
            // and OperatorController.
            PlayableController?.SynchronizePlayerTransformProjection();
            ApplyClassicWorldViewport(true);
            Status = status;
        }

        /// <summary>
        /// Returns false with no state change unless every condition holds. No transition may be
        /// running, the screen must be InGame with no panel open, the entrant must belong to the
        /// player's own hierarchy, and the trigger must be armed. The trigger must also belong to
        /// the current generator, lie on the current level and sit in the same scene as the
        /// generator.
        /// </summary>
        public bool TryActivateMapTransition(ArenaMapTransitionRuntimeV01 transition, Collider entrant)
        {
            if (transition == null || entrant == null || transitionInProgress || game == null || MapLoader?.CurrentGenerator == null
                || PlayableController == null || OperatorController == null || ScreenState != ArenaGameStartScreenV01.InGame
                || activePanel.Length != 0
                || !ArenaMapTransitionRuntimeV01.IsOwnedByCanonicalPlayerHierarchy(OperatorController.transform, entrant)
                || !transition.Armed
                || !MapLoader.CurrentGenerator.TransitionRuntimes.Contains(transition)
                || !string.Equals(transition.LevelId, MapLoader.CurrentLevelId, StringComparison.Ordinal)
                || !string.Equals(transition.transform.root.gameObject.scene.name, MapLoader.CurrentGenerator.gameObject.scene.name, StringComparison.Ordinal)) return false;
            // The Imperial City palace entrance is refused until the main campaign has revealed
            // the palace. Refusal sets a status and a message but does not start a transition.
            if (transition.BuildingAccess != null
                && ArenaQuestPalaceMapCompilerV01.IsImperialCityPalaceEntrance(
                    MapLoader.CurrentMapId, transition.TransitionId, transition.DestinationId, transition.SourceAssetId,
                    transition.BuildingAccess.BuildingInstanceId, transition.BuildingAccess.BuildingFamily)
                && !game.Universal.Engines.QuestRuntime.MainCampaign.ImperialPalaceRevealed)
            {
                Status = "IMPERIAL PALACE ENTRY RESTRICTED — MAIN CAMPAIGN GATE";
                AddMessage("ENTRY RESTRICTED", ArenaPlayerMessageTypeV03.MapLabel, 0, "SYSTEM", "PLAYER");
                return false;
            }
            // The one-shot lockpick authorization is consumed only when the policy allows a
            // lockpick attempt at the current world minute. Because && short-circuits, it is also
            // consumed when access already allows entry.
            bool lockpickAuthorized = false;
            if (transition.BuildingAccess != null)
            {
                ArenaBuildingAccessDecisionV01 access = transition.EvaluateBuildingAccess(game.Universal.WorldMap.WorldMinutes);
                lockpickAuthorized = ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(transition.BuildingAccess, game.Universal.WorldMap.WorldMinutes)
                    && transition.ConsumeOneShotBuildingLockpickAuthorization();
                // Entry is refused when access denies it and no lockpick was authorized. When a
                // lockpick could be attempted, the controller is told about the locked building
                // first. The status shows the outcome code and the transition id.
                if (!access.AllowsEntry && !lockpickAuthorized)
                {
                    if (ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(transition.BuildingAccess, game.Universal.WorldMap.WorldMinutes))
                    {
                        PlayableController.ObserveOrdinaryLockedBuilding(transition);
                    }
                    Status = access.Outcome + " — " + transition.TransitionId;
                    // A building closed by time with source type code 1 shows the registry's
                    // palace-closed notice. Every other refusal shows the short text chosen by
                    // ProjectBuildingAccessMessage.
                    if (access.Outcome == "CLOSED_BY_TIME_POLICY" && transition.BuildingAccess.SourceTypeCode == 1)
                    {
                        ShowSourceBuildingNotice(ArenaInProcessRegistryContentProviderV01.RequirePalaceClosedNotice());
                    }
                    else
                    {
                        AddMessage(ProjectBuildingAccessMessage(access), ArenaPlayerMessageTypeV03.MapLabel, 0, "SYSTEM", "PLAYER");
                    }
                    return false;
                }
            }
            // Only this exact pair of transition id and destination id counts as the
            // starting-dungeon shift gate. That pair begins the settlement trace here. The
            // coroutine's post-commit check then runs only while the trace reports Active.
            bool shiftGateActivation = string.Equals(
                transition.TransitionId,
                "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48",
                StringComparison.Ordinal)
                && string.Equals(
                    transition.DestinationId,
                    "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01",
                    StringComparison.Ordinal);
            if (shiftGateActivation)
            {
                ArenaSettlementTransitionTraceV01.Begin(MapLoader.CurrentMapId);
                ArenaSettlementTransitionTraceV01.Enter("01 SHIFT_GATE_INTERACTION");
                ArenaSettlementTransitionTraceV01.Pass("01 SHIFT_GATE_INTERACTION");
            }
            // Setting transitionInProgress first makes any further trigger contact fail the guard
            // above until the coroutine's finally block clears it. The session and character ids
            // are captured now, so the coroutine can tell whether the session changed while it
            // waited.
            transitionInProgress = true;
            ApplyProductSimulationPause(true);
            gameplayInputState = ArenaGameplayInputStateV03.TransitionInProgress;
            // Enters the attack-input boundary with the button's current held state.
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ScreenState = ArenaGameStartScreenV01.IntroTransition;
            Status = "MAP TRANSITION — " + transition.TransitionId;
            StartCoroutine(ActivateMapTransition(transition, activeSessionId, activeCharacterId, lockpickAuthorized));
            return true;
        }

        /// <summary>
        /// Maps a building-access outcome code to the text shown to the player. An unknown outcome
        /// throws. From TryActivateMapTransition that exception reaches the caller, because the
        /// coroutine has not started yet.
        /// </summary>
        static string ProjectBuildingAccessMessage(ArenaBuildingAccessDecisionV01 access)
            => access.Outcome switch
            {
                "CLOSED_BY_TIME_POLICY" => "CLOSED",
                "ORDINARY_LOCKED" => "LOCKED",
                "KEY_REQUIRED" => "KEY REQUIRED",
                "SPECIAL_ACCESS_RESTRICTED" => "ENTRY RESTRICTED",
                "NONENTERABLE_SOURCE_STRUCTURE" => "That structure cannot be entered.",
                "UNRESOLVED_FAIL_CLOSED" => "That passage cannot be entered.",
                _ => throw new InvalidOperationException("BUILDING_ACCESS_MESSAGE_OUTCOME_INVALID:" + access.Outcome)
            };

        /// <summary>
        /// Same ownership test as the guard in TryActivateMapTransition, without any of its
        /// transition or screen checks.
        /// </summary>
        public bool IsMapTransitionEntrant(Collider entrant)
            => entrant != null && OperatorController != null
                && ArenaMapTransitionRuntimeV01.IsOwnedByCanonicalPlayerHierarchy(OperatorController.transform, entrant);

        /// <summary>
        /// Runs a transition that has already been accepted. Id, kind and destination are read
        /// before the first yield, so routing uses the values from activation time. The source map
        /// id is kept so the catch block can tell whether the map has changed since.
        /// </summary>
        IEnumerator ActivateMapTransition(ArenaMapTransitionRuntimeV01 transition, long expectedSession, long expectedCharacter,
            bool buildingLockpickAuthorized)
        {
            string transitionId = transition.TransitionId;
            string transitionKind = transition.Kind;
            string destinationId = transition.DestinationId;
            string sourceMapId = MapLoader?.CurrentMapId ?? "";
            bool openWorldMapAfterTransition = false;
            // Defers all loading by one frame after the trigger fires.
            yield return null;
            try
            {
                // If the session or character changed, or required state is gone, the coroutine
                // exits without error. The finally block still clears transitionInProgress.
                if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null || MapLoader == null || PlayableController == null) yield break;
                // Order matters. The shift-gate pair is tested before any Kind check, and the
                // palace entrance before plain INTERIOR_ENTER, so those ids never reach the
                // generic handlers. An unknown Kind throws and is handled by the catch below.
                if (string.Equals(
                        transitionId,
                        "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48",
                        StringComparison.Ordinal)
                    && string.Equals(
                        destinationId,
                        "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01",
                        StringComparison.Ordinal))
                {
                    ActivateStartingDungeonShiftGate(transitionId);
                }
                else if (transitionKind == "LEVEL_UP" || transitionKind == "LEVEL_DOWN")
                {
                    ActivateLevelTransition(transition);
                }
                else if (transitionKind == "DUNGEON_EXIT")
                {
                    ActivateFixedStoryDungeonExit(transition);
                    // Only a dungeon exit opens the world map panel, and only after the finally
                    // block has restored the in-game screen.
                    openWorldMapAfterTransition = true;
                }
                else if (transitionKind == "INTERIOR_ENTER"
                    && transition.BuildingAccess != null
                    && ArenaQuestPalaceMapCompilerV01.IsImperialCityPalaceEntrance(
                        MapLoader.CurrentMapId, transition.TransitionId, transition.DestinationId, transition.SourceAssetId,
                        transition.BuildingAccess.BuildingInstanceId, transition.BuildingAccess.BuildingFamily))
                {
                    ActivateFinalImperialPalaceEnter(transition);
                }
                else if (transitionKind == "INTERIOR_ENTER")
                {
                    ActivateInteriorEnter(transition, buildingLockpickAuthorized);
                }
                else if (transitionKind == "INTERIOR_EXIT")
                {
                    ActivateInteriorExit(transition);
                }
                else
                {
                    throw new InvalidOperationException("TRANSITION_KIND_PRODUCT_ROUTE_UNBOUND:" + transitionKind);
                }
                // Runs after every successful route. Text from the departed map is dropped, the
                // accepted sequence is bumped, and the player's transform and canonical state are
                // synced before the boundary is committed.
                ClearDepartedMapDescriptiveText();
                acceptedTransitionSequence++;
                PlayableController.SynchronizePlayerTransformProjection();
                SynchronizeCanonicalPlayerState();
                CommitCurrentMapTransitionBoundary();
                // While tracing, checks that the loader, the world runtime and the playable
                // controller all report the destination map bound at step 02. If any one of them
                // does not, it throws.
                if (ArenaSettlementTransitionTraceV01.Active)
                {
                    ArenaSettlementTransitionTraceV01.Enter("17 POST_COMMIT_STABILITY");
                    if (game == null || MapLoader == null || PlayableController == null
                        || !string.Equals(MapLoader.CurrentMapId, ArenaSettlementTransitionTraceV01.DestinationMapId, StringComparison.Ordinal)
                        || !string.Equals(game.Universal.WorldRuntime.CurrentMapId, ArenaSettlementTransitionTraceV01.DestinationMapId, StringComparison.Ordinal)
                        || !string.Equals(PlayableController.ActiveMapId, ArenaSettlementTransitionTraceV01.DestinationMapId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("SHIFT_GATE_POST_COMMIT_DESTINATION_OWNERSHIP_LOST");
                    }
                    ArenaSettlementTransitionTraceV01.Pass("17 POST_COMMIT_STABILITY");
                    ArenaSettlementTransitionTraceV01.Complete();
                }
            }
            catch (Exception exception)
            {
                // On failure the world map stays closed, and the player sees a generic passage
                // message. The trigger is rearmed only if the loader and the world runtime both
                // still report the source map, and the current generator still owns this
                // transition. That way the same trigger can fire again.
                openWorldMapAfterTransition = false;
                ArenaSettlementTransitionTraceV01.Fail(exception);
                Debug.LogError("SHIFT_GATE_TRANSITION_FAILED:" + exception);
                Status = "TRANSITION FAILED: " + exception.Message;
                AddMessage("That passage cannot be entered.", ArenaPlayerMessageTypeV03.MapLabel, 0, "SYSTEM", "PLAYER");
                if (transition != null && MapLoader != null && game != null
                    && string.Equals(MapLoader.CurrentMapId, sourceMapId, StringComparison.Ordinal)
                    && string.Equals(game.Universal.WorldRuntime.CurrentMapId, sourceMapId, StringComparison.Ordinal)
                    && MapLoader.CurrentGenerator?.TransitionRuntimes.Contains(transition) == true)
                {
                    transition.RearmAfterFailedActivation();
                }
            }
            finally
            {
                // transitionInProgress is always cleared. Screen, panel, viewport and pause are
                // restored only while the captured session is still current. activePanel is
                // emptied before TogglePanel is called, so the toggle starts with no panel open.
                transitionInProgress = false;
                if (session.IsCurrent(expectedSession, expectedCharacter) && game != null)
                {
                    ScreenState = ArenaGameStartScreenV01.InGame;
                    activePanel = "";
                    RefreshCitizenDialogueContext();
                    ApplyClassicWorldViewport(true);
                    ApplyProductSimulationPause(false);
                    if (openWorldMapAfterTransition)
                    {
                        TogglePanel("WORLDMAP");
                    }
                }
            }
        }

        /// <summary>
        /// Leaves a fixed story dungeon without loading a new map. It checks that the package
        /// family, the transition id prefix, the expected exit destination and a non-negative
        /// approach cell all match. It then puts the player at the centre of the approach cell and
        /// opens the world map with no selection and no search.
        /// </summary>
        void ActivateFixedStoryDungeonExit(ArenaMapTransitionRuntimeV01 transition)
        {
            if (game == null || MapLoader?.CurrentGenerator?.LoadedPackage is not { } package || PlayableController == null || OperatorController == null)
                throw new InvalidOperationException("FIXED_STORY_DUNGEON_EXIT_STATE_REQUIRED");
            if (!string.Equals(package.Identity.MapFamily, "FIXED_STORY_DUNGEON", StringComparison.Ordinal)
                || !transition.TransitionId.StartsWith(package.Identity.MapId + ":", StringComparison.Ordinal)
                || !string.Equals(transition.DestinationId, ArenaWorldDungeonLocationCompilerV01.FixedStoryWorldMapExitDestinationId(package.Identity.MapId), StringComparison.Ordinal)
                || transition.SourceApproachX < 0 || transition.SourceApproachY < 0)
                throw new InvalidOperationException("FIXED_STORY_DUNGEON_EXIT_IDENTITY_INVALID");
            var approachPoint = new ArenaPoint2(
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(transition.SourceApproachX),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(transition.SourceApproachY));
            // The position is written to both the playable state and the dungeon state before the
            // transform is rebuilt from the canonical state, so the two agree.
            PlayableController.State.Player.Position = approachPoint;
            game.Dungeon.Player.Position = approachPoint;
            PlayableController.RestoreCanonicalPlayerTransformProjection();
            game.Universal.WorldMap.State = ArenaWorldMapStateV01.Open;
            game.Universal.WorldMap.SelectedProvinceId = "";
            game.Universal.WorldMap.SelectedLocationId = "";
            game.Universal.WorldMap.SearchText = "";
            game.Universal.WorldMap.SearchResultIndex = 0;
            Status = "DUNGEON EXIT — WORLD MAP";
        }

        /// <summary>
        /// Empties the queued and active descriptive text, its expiry and the riddle. No text from
        /// the map being left can show after arrival, and no cell from that map is kept as the last
        /// one shown.
        /// </summary>
        void ClearDepartedMapDescriptiveText()
        {
            descriptiveTextQueue.Clear();
            descriptiveTextPageQueue.Clear();
            activeDescriptiveText = "";
            activeDescriptiveTextExpiresAt = 0f;
            lastDescriptiveTextCell = "";
            ResetDescriptiveRiddle();
        }

        /// <summary>
        /// Runs the one-time shift gate out of the starting dungeon. It resolves a plan and checks
        /// that the source map can still be activated. It then loads the registered destination at
        /// its arrival anchor, commits the gate and the dungeon exit, and records the commit on the
        /// source map. Numbered trace steps wrap each phase.
        /// </summary>
        void ActivateStartingDungeonShiftGate(string transitionId)
        {
            if (game == null || MapLoader == null) throw new InvalidOperationException("SHIFT_GATE_PRODUCT_STATE_REQUIRED");
            ArenaSettlementTransitionTraceV01.Enter("02 DESTINATION_IDENTITY_RESOLUTION");
            ArenaStartingDungeonShiftGatePlanV01 plan = ArenaStartingDungeonShiftGateRuntimeV01.ResolvePlan(
                game.Universal.ShiftGate,
                travelLocations,
                transitionId);
            ArenaSettlementTransitionTraceV01.BindDestination(plan.DestinationMapId);
            ArenaSettlementTransitionTraceV01.Pass("02 DESTINATION_IDENTITY_RESOLUTION");
            // The source map id is the text before the first ":L". For example,
            // "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:..." gives
            // "ARENA-MAP-STARTING-DUNGEON-0001". A value of 0 or less rejects ids where the marker
            // is missing or comes first.
            int marker = transitionId.IndexOf(":L", StringComparison.Ordinal);
            if (marker <= 0) throw new InvalidOperationException("SHIFT_GATE_SOURCE_MAP_ID_INVALID");
            string sourceMapId = transitionId.Substring(0, marker);
            var world = game.Universal.WorldRuntime;
            ArenaPersistentMapStateV01 sourceState;
            // Refuses a repeat or out-of-place activation. The checks cover: dungeon exit already
            // activated, gate already committed, current map not the source, source state missing
            // or not loaded, or a state already recorded for this transition.
            if (game.Dungeon.ExitActivated
                || game.Universal.ShiftGate.ActivationCommitted
                || !string.Equals(world.CurrentMapId, sourceMapId, StringComparison.Ordinal)
                || !world.Maps.TryGetValue(sourceMapId, out sourceState)
                || !sourceState.IsLoaded
                || sourceState.TransitionStateById.ContainsKey(transitionId))
            {
                throw new InvalidOperationException("SHIFT_GATE_SOURCE_STATE_NOT_ACTIVATABLE");
            }

            ArenaWorldLocationDefinitionV02 destination = travelLocations.Require(plan.DestinationLocationId);
            ArenaSettlementTransitionTraceV01.Enter("03 DESTINATION_RUNTIME_PROVIDER_RESOLUTION");
            if (!MapLoader.HasRegisteredMap(plan.DestinationMapId)) throw new InvalidOperationException("SHIFT_GATE_DESTINATION_NOT_REGISTERED");
            ArenaSettlementTransitionTraceV01.Pass("03 DESTINATION_RUNTIME_PROVIDER_RESOLUTION");
            // Passed where the level-transition call names reuseRecord, so the persistent record
            // is reused only if the destination already has one. The level id is null, and the
            // arrival anchor takes the cell-id slot.
            bool destinationAlreadyVisited = game.Universal.WorldRuntime.Maps.ContainsKey(plan.DestinationMapId);
            ArenaProductionMapLoadResultUnityV01 loaded = MapLoader.LoadRegisteredMap(
                world,
                plan.DestinationMapId,
                null,
                plan.DestinationArrivalAnchorId,
                null,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                destinationAlreadyVisited,
                true,
                true);
            // A failed load throws before any gate, dungeon or source-state change is made.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)) throw new InvalidOperationException("SHIFT_GATE_DESTINATION_LOAD_FAILED");
            ArenaSettlementTransitionTraceV01.Enter("16 TRANSITION_COMMIT");
            ClearTransientAudioAfterDestinationLoad();
            // Both commits must succeed. If either fails, the exception is raised after the
            // destination has already loaded.
            if (!ArenaStartingDungeonShiftGateRuntimeV01.Commit(game.Universal.ShiftGate, plan, true).Committed
                || !game.Dungeon.ActivateExit(plan.DestinationAlgorithmId))
            {
                throw new InvalidOperationException("SHIFT_GATE_PRODUCT_COMMIT_FAILED");
            }
            // The recorded "COMMITTED:<location>:<map>" entry is what the ContainsKey check above
            // relies on to reject a second activation.
            sourceState.TransitionStateById[transitionId] = "COMMITTED:" + plan.DestinationLocationId + ":" + plan.DestinationMapId;
            sourceState.MutationSequence++;
            // The world map records the arrival location, selects its province and closes. The
            // world-map arrival event is sent before the location arrival event.
            game.Universal.WorldMap.CurrentLocationId = plan.DestinationLocationId;
            game.Universal.WorldMap.SelectedProvinceId = destination.ProvinceId;
            game.Universal.WorldMap.SelectedLocationId = plan.DestinationLocationId;
            game.Universal.WorldMap.State = ArenaWorldMapStateV01.Closed;
            DispatchQuestEvent(ArenaQuestEventKindV01.WorldMapArrival);
            DispatchQuestLocationArrival(loaded);
            ArenaSettlementTransitionTraceV01.Pass("16 TRANSITION_COMMIT");
            Status = "SHIFT GATE ARRIVAL — " + plan.DestinationSourceName;
        }

        /// <summary>
        /// Moves between levels of the current map. It computes the arrival facing, loads the
        /// destination level through whichever source knows the map, applies the facing, and marks
        /// the transition committed on the current map's state.
        /// </summary>
        void ActivateLevelTransition(ArenaMapTransitionRuntimeV01 transition)
        {
            if (game == null || MapLoader == null || OperatorController == null) throw new InvalidOperationException("LEVEL_TRANSITION_PRODUCT_STATE_REQUIRED");
            string transitionId = transition.TransitionId;
            string transitionKind = transition.Kind;
            string destinationId = transition.DestinationId;
            // Converts yaw to 0..511 and adds the transition's heading change. For example, yaw 90
            // gives 128, and a delta of 256 gives 384. Yaw 359.9 rounds to 512, which masks to 0.
            int facing = ((Mathf.RoundToInt(Mathf.Repeat(OperatorController.transform.eulerAngles.y, 360f) * 512f / 360f) & 511)
                + transition.HeadingDelta512) & 511;
            ArenaMapCellDestinationV01 destination = ArenaMapTransitionDestinationRuntimeV01.ParseCell(destinationId);
            // A level transition must stay inside the map now loaded.
            if (!string.Equals(destination.MapId, MapLoader.CurrentMapId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("LEVEL_TRANSITION_MAP_OWNER_MISMATCH");
            }
            ArenaProductionMapLoadResultUnityV01 loaded;
            // Sources are tried in order: artifact quest dungeon, registered map, then the cached
            // wilderness interior. A map found in none of them throws.
            if (IsArtifactQuestDungeonMap(destination.MapId))
            {
                loaded = LoadArtifactDungeonRuntimeMap(
                    game.Universal.WorldRuntime,
                    destination.MapId,
                    destination.LevelId,
                    destination.CellId,
                    null,
                    true,
                    true,
                    "");
            }
            else if (MapLoader.HasRegisteredMap(destination.MapId))
            {
                loaded = MapLoader.LoadRegisteredMap(
                    game.Universal.WorldRuntime,
                    destination.MapId,
                    destination.LevelId,
                    destination.CellId,
                    null,
                    activeSessionId,
                    session.WorldInstanceGenerationId,
                    NextMapGenerationId(),
                    reuseRecord: true,
                    preservePlayerPosition: true,
                    compactRuntime: true);
            }
            else if (wildernessInteriorCache.TryGetValue(destination.MapId, out ArenaWildernessInteriorRuntimeMapV01 locationInterior))
            {
                // A cached interior needs an explicit request. The arrival cell and point come
                // from the package, and the resident window is centred on the destination cell.
                ArenaMapTransitionArrivalV01 locationArrival =
                    ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(locationInterior.Package, destination);
                ArenaProductionMapLoadRequestV01 locationRequest = new(
                    locationInterior.MapId,
                    locationInterior.LocationId,
                    destination.LevelId,
                    locationArrival.ArrivalCellId,
                    locationInterior.PackageSha256,
                    activeSessionId,
                    session.WorldInstanceGenerationId,
                    NextMapGenerationId(),
                    reuseRecord: true,
                    preservePlayerPosition: true,
                    arrivalPoint: locationArrival.ArrivalPoint,
                    residentWindowCenterCellId: destination.CellId);
                loaded = MapLoader.LoadPackage(
                    locationInterior.Package,
                    locationInterior.Manifest,
                    locationInterior.PackageJson,
                    game.Universal.WorldRuntime,
                    locationRequest,
                    compactRuntime: true);
            }
            else throw new InvalidOperationException("LEVEL_TRANSITION_RUNTIME_PACKAGE_NOT_FOUND:" + destination.MapId);
            // The heading is applied only after a PASS load. Because the destination map equals
            // the current map, RequireCurrent returns that same map's state, and the commit is
            // recorded there.
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)) throw new InvalidOperationException("LEVEL_TRANSITION_DESTINATION_LOAD_FAILED");
            ClearTransientAudioAfterDestinationLoad();
            OperatorController.SetSourceHeading(facing);
            ArenaPersistentMapStateV01 sourceState = game.Universal.WorldRuntime.RequireCurrent();
            sourceState.TransitionStateById[transitionId] = "COMMITTED:" + destinationId;
            sourceState.MutationSequence++;
            DispatchQuestLocationArrival(loaded);
            Status = transitionKind + " — " + destination.LevelId;
        }
    }
}
