/*
 * Handles the activation of a map transition trigger: it picks the handler for the trigger, moves
 * the player to the destination and records the transition in shared world state.
 * ActivateMapTransition is a coroutine that waits one frame and then checks that the session and
 * character tokens are still current. It sends the exact starting-dungeon shift-gate trigger to
 * its own handler and every other trigger by its Kind string. After a handler returns, it clears
 * map-local text, syncs player state and commits the map boundary. The handlers shown here signal
 * failure by throwing InvalidOperationException with a code string. The coroutine's catch reports
 * the error and may rearm the trigger, and its finally always clears transitionInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Coroutine driven by the caller. expectedSession and expectedCharacter are checked against
    /// session after the first frame. buildingLockpickAuthorized only reaches the ordinary
    /// interior-enter handler.
    /// </summary>
    private IEnumerator ActivateMapTransition(
        ArenaMapTransitionRuntimeV01 transition,
        long expectedSession,
        long expectedCharacter,
        bool buildingLockpickAuthorized)
    {
        var transitionId = transition.TransitionId;
        var transitionKind = transition.Kind;
        var destinationId = transition.DestinationId;
        // The source map id is captured so a failed transition can rearm its trigger.
        var sourceMapId = MapLoader?.CurrentMapId ?? "";
        // Only the dungeon-exit branch sets this. The finally block then opens the world map
        // panel.
        var openWorldMapAfterTransition = false;
        // Defers the work by one frame. Session, game or controllers may change during that frame,
        // so the state check below runs after the yield and not before it.
        yield return null;

        try
        {
            // A stale session or a missing component ends the coroutine silently, with no message
            // and no rearm. The finally block still clears transitionInProgress but skips the UI
            // restore when the session is stale.
            if (!session.IsCurrent(expectedSession, expectedCharacter)
                || game == null
                || MapLoader == null
                || PlayableController == null)
            {
                yield break;
            }

            // Both ids must match ordinally. This test comes before the Kind checks, so this one
            // trigger goes to the shift gate whatever its Kind is.
            if (string.Equals(
                    transitionId,
                    "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48",
                    System.StringComparison.Ordinal)
                && string.Equals(
                    destinationId,
                    "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01",
                    System.StringComparison.Ordinal))
            {
                ActivateStartingDungeonShiftGate(transitionId);
            }
            else if (transitionKind == "LEVEL_UP" || transitionKind == "LEVEL_DOWN")
            {
                // LEVEL_UP and LEVEL_DOWN share one handler. The direction comes from the
                // transition's destination cell and heading delta, not from the Kind.
                ActivateLevelTransition(transition);
            }
            else if (transitionKind == "DUNGEON_EXIT")
            {
                ActivateFixedStoryDungeonExit(transition);
                openWorldMapAfterTransition = true;
            }
            else if (transitionKind == "INTERIOR_ENTER")
            {
                // The palace route is taken only while the main campaign has revealed the palace
                // and is not complete. Otherwise the same entrance is handled as an ordinary
                // interior.
                if (IsFinalImperialPalaceEntrance(transition, game.Universal.Engines.QuestRuntime.MainCampaign))
                {
                    ActivateFinalImperialPalaceEnter(transition);
                }
                else
                {
                    ActivateInteriorEnter(transition, buildingLockpickAuthorized);
                }
            }
            else if (transitionKind == "INTERIOR_EXIT")
            {
                ActivateInteriorExit(transition);
            }
            else
            {
                // An unknown Kind lands in the catch below like any other failure, so the trigger
                // can be rearmed there.
                throw new System.InvalidOperationException(
                    "TRANSITION_KIND_PRODUCT_ROUTE_UNBOUND:" + transitionKind);
            }

            // These steps run only after a handler returned without throwing. The transform
            // projection is synchronized before the canonical player state is, and the boundary is
            // committed last.
            ClearDepartedMapDescriptiveText();
            acceptedTransitionSequence++;
            PlayableController.SynchronizePlayerTransformProjection();
            SynchronizeCanonicalPlayerState();
            CommitCurrentMapTransitionBoundary();

            // Settlement-threshold trace: record the pass and close the log.
            if (ArenaSettlementTransitionTraceV01.Active)
            {
                ArenaSettlementTransitionTraceV01.Enter("17 POST_COMMIT_STABILITY");
                // The destination id was bound by the trace at stage 02 in the shift-gate handler.
                // All three owners of the current map id must agree with it. If this throws, the
                // catch will not rearm, because the loader is no longer on the source map.
                if (game == null
                    || MapLoader == null
                    || PlayableController == null
                    || !string.Equals(
                        MapLoader.CurrentMapId,
                        ArenaSettlementTransitionTraceV01.DestinationMapId,
                        System.StringComparison.Ordinal)
                    || !string.Equals(
                        game.Universal.WorldRuntime.CurrentMapId,
                        ArenaSettlementTransitionTraceV01.DestinationMapId,
                        System.StringComparison.Ordinal)
                    || !string.Equals(
                        PlayableController.ActiveMapId,
                        ArenaSettlementTransitionTraceV01.DestinationMapId,
                        System.StringComparison.Ordinal))
                {
                    throw new System.InvalidOperationException("SHIFT_GATE_POST_COMMIT_DESTINATION_OWNERSHIP_LOST");
                }
                ArenaSettlementTransitionTraceV01.Pass("17 POST_COMMIT_STABILITY");
                ArenaSettlementTransitionTraceV01.Complete();
            }
            // Leaving the try this way still runs the finally block.
            yield break;
        }
        catch (System.Exception failure)
        {
            // Cleared so the finally block never opens the world map after a failure, even if the
            // dungeon-exit handler had already run.
            openWorldMapAfterTransition = false;
            ArenaSettlementTransitionTraceV01.Fail(failure, false);
            Debug.LogError("SHIFT_GATE_TRANSITION_FAILED:" + failure);
            // The failure text goes to Status for the operator, while the player only sees the
            // generic notice below.
            Status = "TRANSITION FAILED: " + failure.Message;
            AddMessage(
                "That passage cannot be entered.",
                ArenaPlayerMessageTypeV03.SystemNotice,
                0L,
                "SYSTEM",
                "PLAYER",
                null);
            // The trigger is rearmed only if the failure left everything on the source map. That
            // means the loader and world runtime still report the source id and the current
            // generator still owns this transition object. If a destination had already loaded,
            // the transition belongs to a replaced map and is left alone.
            if (transition != null
                && MapLoader != null
                && game != null
                && string.Equals(MapLoader.CurrentMapId, sourceMapId, System.StringComparison.Ordinal)
                && string.Equals(game.Universal.WorldRuntime.CurrentMapId, sourceMapId, System.StringComparison.Ordinal)
                && MapLoader.CurrentGenerator?.TransitionRuntimes.Contains(transition) == true)
            {
                transition.RearmAfterFailedActivation();
            }
            yield break;
        }
        finally
        {
            // Cleared on every exit path, including the silent stale-session exit, so a later
            // trigger can start.
            transitionInProgress = false;
            // The UI is restored only for the session that started the transition. A newer session
            // keeps its own screen state.
            if (session.IsCurrent(expectedSession, expectedCharacter) && game != null)
            {
                ScreenState = ArenaGameStartScreenV01.Provenance;
                activePanel = "";
                RefreshCitizenDialogueContext();
                ApplyClassicWorldViewport(true);
                ApplyProductSimulationPause(false);
                if (openWorldMapAfterTransition)
                {
                    // The dungeon-exit handler moves the player without loading another map.
                    // Rearming lets the same exit trigger fire again while that map stays loaded
                    // behind the world map panel.
                    transition.RearmAfterFailedActivation();
                    TogglePanel("WORLDMAP");
                }
            }
        }
    }

    /// <summary>
    /// Puts the player back on the cell in front of the dungeon exit and switches the world map to
    /// the overworld with an empty selection and search. No map load happens here.
    /// </summary>
    private void ActivateFixedStoryDungeonExit(
        TesArenaRemake.UnityPrototype.DevRoom.MapImport.ArenaMapTransitionRuntimeV01 transition)
    {
        // Binds the loaded package as pkg. A missing generator or package throws the same state
        // error as missing controllers.
        if (game == null || MapLoader?.CurrentGenerator?.LoadedPackage is not { } pkg ||
            PlayableController == null || OperatorController == null)
        {
            throw new System.InvalidOperationException("FIXED_STORY_DUNGEON_EXIT_STATE_REQUIRED");
        }

        // The first half rejects packages that are neither FIXED_STORY_DUNGEON nor a
        // RANDOM_DUNGEON_INSTANCE bound to the current world location. The second half rejects
        // triggers whose id lacks the "mapId:" prefix, whose destination is not this map's exit
        // id, or whose approach cell is negative. For example, a RANDOM_DUNGEON_INSTANCE that is
        // not world-bound fails even with a valid trigger.
        if (!string.Equals(pkg.Identity.MapFamily, "FIXED_STORY_DUNGEON", System.StringComparison.Ordinal)
            && (!string.Equals(
                    pkg.Identity.MapFamily,
                    "RANDOM_DUNGEON_INSTANCE",
                    System.StringComparison.Ordinal)
                || !ArenaWorldDungeonLocationCompilerV01.IsWorldBoundProceduralDungeon(
                    pkg.Identity.MapId,
                    MapLoader.CurrentLocationId))
            || (!transition.TransitionId.StartsWith(pkg.Identity.MapId + ":", System.StringComparison.Ordinal)
                || !string.Equals(
                    transition.DestinationId,
                    ArenaWorldDungeonLocationCompilerV01.FixedStoryWorldMapExitDestinationId(pkg.Identity.MapId),
                    System.StringComparison.Ordinal)
                || transition.SourceApproachX < 0
                || transition.SourceApproachY < 0))
        {
            throw new System.InvalidOperationException("FIXED_STORY_DUNGEON_EXIT_IDENTITY_INVALID");
        }

        // The approach cell indices become cell-centre arena units. The same point is written to
        // both the playable state and the dungeon player so they agree.
        var restoredPosition = new ArenaPoint2(
            ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(transition.SourceApproachX),
            ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(transition.SourceApproachY));
        PlayableController.State.Player.Position = restoredPosition;
        game.Dungeon.Player.Position = restoredPosition;
        // Runs after both position records hold the restored point, so the projection is built
        // from the new position.
        PlayableController.RestoreCanonicalPlayerTransformProjection();
        game.Universal.WorldMap.State = ArenaWorldMapStateV01.InOverworld;
        game.Universal.WorldMap.SelectedProvinceId = "";
        game.Universal.WorldMap.SelectedLocationId = "";
        game.Universal.WorldMap.SearchText = "";
        game.Universal.WorldMap.SearchResultIndex = 0;
        Status = "DUNGEON EXIT — WORLD MAP";
    }

    /// <summary>
    /// Clears all queued and active descriptive text from the map being left, together with its
    /// expiry, last cell and riddle state. Nothing from the old map shows after arrival.
    /// </summary>
    private void ClearDepartedMapDescriptiveText()
    {
        descriptiveTextQueue.Clear();
        descriptiveTextPageQueue.Clear();
        activeDescriptiveTextBlock = "";
        activeDescriptiveText = "";
        activeDescriptiveTextExpiresAt = 0f;
        lastDescriptiveTextCell = "";
        ResetDescriptiveRiddle();
    }

    /// <summary>
    /// Runs in a fixed order: resolve the plan, bind it to the trace, validate the source map,
    /// confirm the destination is registered, load it, and commit the gate before activating the
    /// dungeon exit. A throw before the load leaves the source map current, so the caller can rearm
    /// the trigger.
    /// </summary>
    private void ActivateStartingDungeonShiftGate(string transitionId)
    {
        if (game == null || MapLoader == null)
        {
            throw new System.InvalidOperationException("SHIFT_GATE_PRODUCT_STATE_REQUIRED");
        }

        ArenaSettlementTransitionTraceV01.Enter("02 DESTINATION_IDENTITY_RESOLUTION");
        var plan = ArenaStartingDungeonShiftGateRuntimeV01.ResolvePlan(
            game.Universal.ShiftGate,
            travelLocations,
            transitionId);
        ArenaSettlementTransitionTraceV01.BindDestination(plan.DestinationMapId);
        ArenaSettlementTransitionTraceV01.Pass("02 DESTINATION_IDENTITY_RESOLUTION");
        // For "ARENA-MAP-STARTING-DUNGEON-0001:L000:…" the separator sits just after "0001", so
        // the source map id is "ARENA-MAP-STARTING-DUNGEON-0001". An index of -1 (no separator) or
        // 0 (empty prefix) is rejected.
        var sourceSeparator = transitionId.IndexOf(
            ":L",
            System.StringComparison.Ordinal);
        if (sourceSeparator <= 0)
        {
            throw new System.InvalidOperationException("SHIFT_GATE_SOURCE_MAP_ID_INVALID");
        }

        var sourceMapId = transitionId[..sourceSeparator];
        var world = game.Universal.WorldRuntime;
        // Any earlier activation blocks this one, whether through the dungeon exit flag, the
        // committed gate or a recorded state for this trigger. A second activation therefore
        // throws instead of loading twice.
        if (game.Dungeon.ExitActivated
            || game.Universal.ShiftGate.ActivationCommitted
            || !string.Equals(world.CurrentMapId, sourceMapId, System.StringComparison.Ordinal)
            || !world.Maps.TryGetValue(sourceMapId, out var sourceState)
            || !sourceState.IsLoaded
            || sourceState.TransitionStateById.ContainsKey(transitionId))
        {
            throw new System.InvalidOperationException("SHIFT_GATE_SOURCE_STATE_NOT_ACTIVATABLE");
        }

        // Resolved before the load, so an unknown location fails while the source map is still
        // current.
        var destinationLocation = travelLocations.Require(plan.DestinationLocationId);

        ArenaSettlementTransitionTraceV01.Enter("03 DESTINATION_RUNTIME_PROVIDER_RESOLUTION");
        if (!MapLoader.HasRegisteredMap(plan.DestinationMapId))
        {
            throw new System.InvalidOperationException("SHIFT_GATE_DESTINATION_NOT_REGISTERED");
        }

        ArenaSettlementTransitionTraceV01.Pass("03 DESTINATION_RUNTIME_PROVIDER_RESOLUTION");

        // Persistent state is reused when the world runtime already holds an entry for the
        // destination map.
        var reusesExistingMap = game.Universal.WorldRuntime.Maps.ContainsKey(
            plan.DestinationMapId);
        var load = MapLoader.LoadRegisteredMap(
            world,
            plan.DestinationMapId,
            null,
            plan.DestinationArrivalAnchorId,
            default(ArenaMapPositionV01?),
            activeSessionId,
            session.WorldInstanceGenerationId,
            NextMapGenerationId(),
            reusesExistingMap,
            true,
            true,
            null,
            null);
        // Any result other than the exact string "PASS" is a failure.
        if (!string.Equals(load.Result, "PASS", System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("SHIFT_GATE_DESTINATION_LOAD_FAILED");
        }

        ArenaSettlementTransitionTraceV01.Enter("16 TRANSITION_COMMIT");
        ClearTransientAudioAfterDestinationLoad();
        var committed = ArenaStartingDungeonShiftGateRuntimeV01.Commit(
            game.Universal.ShiftGate,
            plan,
            true);
        // The exit activation runs only if the gate commit reports Committed. Either one failing
        // throws.
        if (!committed.Committed || !game.Dungeon.ActivateExit(plan.DestinationAlgorithmId))
        {
            throw new System.InvalidOperationException("SHIFT_GATE_PRODUCT_COMMIT_FAILED");
        }

        // The recorded "COMMITTED:location:map" value also makes the check above reject this
        // trigger from now on.
        sourceState.TransitionStateById[transitionId] =
            "COMMITTED:" + plan.DestinationLocationId + ":" + plan.DestinationMapId;
        // Every change to a map state's records is followed by a MutationSequence increment, here
        // and in the other handlers.
        sourceState.MutationSequence++;
        game.Universal.WorldMap.CurrentLocationId = plan.DestinationLocationId;
        game.Universal.WorldMap.SelectedProvinceId = destinationLocation.ProvinceId;
        game.Universal.WorldMap.SelectedLocationId = plan.DestinationLocationId;
        game.Universal.WorldMap.State = ArenaWorldMapStateV01.NearGeneratedDungeon;
        // Quest listeners first receive the generic commit event, then the arrival for the loaded
        // map.
        DispatchQuestEvent(ArenaQuestEventKindV01.TransitionCommitted, null);
        DispatchQuestLocationArrival(load);
        ArenaSettlementTransitionTraceV01.Pass("16 TRANSITION_COMMIT");
        Status = "SHIFT GATE ARRIVAL — " + plan.DestinationSourceName;
    }

    /// <summary>
    /// Moves between levels of the current map, carrying the player's heading across the move.
    /// </summary>
    private void ActivateLevelTransition(ArenaMapTransitionRuntimeV01 transition)
    {
        if (game == null || MapLoader == null || OperatorController == null)
        {
            throw new System.InvalidOperationException("LEVEL_TRANSITION_PRODUCT_STATE_REQUIRED");
        }

        var transitionId = transition.TransitionId;
        var transitionKind = transition.Kind;
        var destinationId = transition.DestinationId;

        // Captured before the destination load. Yaw is normalised to 0–360 and scaled to 512
        // units, masked, offset by HeadingDelta512 and masked again. For example, yaw 90 gives
        // 128, and with a delta of 384 the result is 512 & 511 = 0. Yaw 359.9 rounds to 512 and
        // masks to 0.
        var sourceYaw = Mathf.Repeat(OperatorController.transform.eulerAngles.y, 360f);
        var sourceHeading = ((Mathf.RoundToInt(sourceYaw * 512f / 360f) & 511)
            + transition.HeadingDelta512) & 511;
        var destination = ArenaMapTransitionDestinationRuntimeV01.ParseCell(destinationId);
        // A level transition must name the map that is already current. Cross-map moves go through
        // the other handlers.
        if (!string.Equals(destination.MapId, MapLoader.CurrentMapId, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("LEVEL_TRANSITION_MAP_OWNER_MISMATCH");
        }

        ArenaProductionMapLoadResultUnityV01 levelLoad;
        // Loaders are tried in this order: artifact quest dungeon, registered map, cached
        // wilderness interior. A map found in none of them throws.
        if (IsArtifactQuestDungeonMap(destination.MapId))
        {
            levelLoad = LoadArtifactDungeonRuntimeMap(
                game.Universal.WorldRuntime,
                destination.MapId,
                destination.LevelId,
                destination.CellId,
                default(ArenaMapPositionV01?),
                true,
                true,
                "");
        }
        else if (MapLoader.HasRegisteredMap(destination.MapId))
        {
            levelLoad = MapLoader.LoadRegisteredMap(
                game.Universal.WorldRuntime,
                destination.MapId,
                destination.LevelId,
                destination.CellId,
                default(ArenaMapPositionV01?),
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                true,
                true,
                true,
                null,
                null);
        }
        else if (wildernessInteriorCache.TryGetValue(destination.MapId, out var wildernessInterior))
        {
            var arrival = ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(
                wildernessInterior.Package,
                destination);
            // The final argument passes the destination cell id only when the package has a level
            // transition at that level and cell. Otherwise it passes null.
            var request = new ArenaProductionMapLoadRequestV01(
                wildernessInterior.MapId,
                wildernessInterior.LocationId,
                destination.LevelId,
                arrival.ArrivalCellId,
                wildernessInterior.PackageSha256,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                ReusePersistentMapState: true,
                RestoreAuthoritativeRuntimeState: true,
                OriginalWldArrivalPoint: arrival.ArrivalPoint,
                wildernessInterior.Package.LevelTransitions.Any(value =>
                        string.Equals(value.LevelId, destination.LevelId, System.StringComparison.Ordinal)
                        && value.X == destination.CellX
                        && value.Y == destination.CellY)
                    ? destination.CellId
                    : null);
            levelLoad = MapLoader.LoadPackage(
                wildernessInterior.Package,
                wildernessInterior.Manifest,
                wildernessInterior.PackageJson,
                game.Universal.WorldRuntime,
                request,
                true);
        }
        else
        {
            throw new System.InvalidOperationException(
                "LEVEL_TRANSITION_RUNTIME_PACKAGE_NOT_FOUND:" + destination.MapId);
        }

        if (!string.Equals(levelLoad.Result, "PASS", System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("LEVEL_TRANSITION_DESTINATION_LOAD_FAILED");
        }

        ClearTransientAudioAfterDestinationLoad();
        // Applied only after a successful load, so a failed load leaves the operator's heading
        // unchanged.
        OperatorController.SetSourceHeading(sourceHeading);
        var world = game.Universal.WorldRuntime.RequireCurrent();
        // The destination map equals the source map (checked above), so the current state after
        // the load is the same map state that owns this trigger.
        world.TransitionStateById[transitionId] = "COMMITTED:" + destinationId;
        world.MutationSequence++;
        DispatchQuestLocationArrival(levelLoad);
        Status = transitionKind + " — " + destination.LevelId;
    }

    /// <summary>
    /// Enters a building interior, either from a registered map or from a wilderness interior
    /// compiled on first entry. A return context is stored so the matching exit can restore the
    /// source position and facing.
    /// </summary>
    private void ActivateInteriorEnter(
        ArenaMapTransitionRuntimeV01 transition,
        bool buildingLockpickAuthorized)
    {
        if (game == null
            || MapLoader == null
            || PlayableController == null
            || OperatorController == null)
        {
            throw new System.InvalidOperationException("INTERIOR_ENTER_PRODUCT_STATE_REQUIRED");
        }

        var destination = ArenaMapTransitionDestinationRuntimeV01.ParseMapArrival(transition.DestinationId);
        var world = game.Universal.WorldRuntime;
        var originatesInWilderness =
            ArenaWildernessProductRuntimeV01.TryParseMapId(
                world.CurrentMapId,
                out var wildernessLocationId,
                out var wildernessX,
                out var wildernessY);
        var destinationAlreadyLoaded = MapLoader.HasRegisteredMap(destination.MapId);
        // Rejects a disagreement between loader and world about the current map, a destination
        // equal to the current map, and an unregistered destination outside the wilderness.
        if (!string.Equals(
                world.CurrentMapId,
                MapLoader.CurrentMapId,
                System.StringComparison.Ordinal)
            || string.Equals(destination.MapId, world.CurrentMapId, System.StringComparison.Ordinal)
            || (!destinationAlreadyLoaded && !originatesInWilderness))
        {
            throw new System.InvalidOperationException("INTERIOR_ENTER_DESTINATION_NOT_REGISTERED");
        }

        ArenaWildernessInteriorRuntimeMapV01 wildernessInterior = null;
        ArenaWildernessRuntimeWindowV01 currentWildernessWindow = null;
        if (!destinationAlreadyLoaded)
        {
            var currentWilderness = RequireWildernessWindow(wildernessLocationId, wildernessX, wildernessY);
            currentWildernessWindow = currentWilderness;
            // Single throws unless exactly one entrance matches both the trigger id and the
            // destination map. The outer catch then handles it.
            var entrance = currentWilderness.InteriorEntrances.Single(value =>
                string.Equals(value.EntranceId, transition.TransitionId, System.StringComparison.Ordinal)
                && string.Equals(
                    value.DestinationMapId,
                    destination.MapId,
                    System.StringComparison.Ordinal));
            if (!wildernessInteriorCache.TryGetValue(destination.MapId, out wildernessInterior))
            {
                var location = travelLocations.Require(currentWilderness.LocationId);
                var province = travelLocations.RequireProvince(location.ProvinceId);
                // The shift binds tighter than the OR. For X=2, Y=3 and province index 4: (131072
                // | 3) * 4 = 524300. The ushort cast keeps only the low 16 bits of Y, and a
                // province index of 0 gives 0.
                var continentalCellIndex =
                    (uint)((province.ContinentalX << 16 | (ushort)province.ContinentalY)
                    * location.ProvinceIndex);
                wildernessInterior = ArenaWildernessInteriorProductRuntimeV01.CompileInterior(
                    wildernessSourceRoot,
                    entrance,
                    continentalCellIndex);
                // Cached by destination map id, so a later entry to the same interior skips
                // compilation.
                wildernessInteriorCache.Add(destination.MapId, wildernessInterior);
            }
        }

        // The transform is synced before the capture, so the stored source position used as the
        // return cell is the player's current one.
        PlayableController.SynchronizePlayerTransformProjection();
        MapLoader.CaptureCurrentState(world);
        var source = world.RequireCurrent();
        var hasSelectedReturn = transition.TryResolveSelectedReciprocalReturn(out var selectedReturn);
        // Outside the wilderness a doorway return is required. From the wilderness the captured
        // player facing is used instead.
        if (!hasSelectedReturn && !originatesInWilderness)
        {
            throw new System.InvalidOperationException(
                "INTERIOR_ENTER_SELECTED_DOORWAY_APPROACH_REQUIRED");
        }

        var returnCell = source.PlayerPosition;
        var returnFacing = hasSelectedReturn
            ? selectedReturn.FacingHeading512
            : source.PlayerFacing;
        var returnContext = new ArenaMapReturnContextV01
        {
            DestinationMapId = destination.MapId,
            SourceMapId = source.MapId,
            SourceLocationId = source.LocationId,
            SourceLevelId = source.LastLevelId,
            SourceTransitionId = transition.TransitionId,
            SourcePosition = returnCell,
            SourceFacing = returnFacing,
            GameSessionGenerationId = source.GameSessionGenerationId,
            WorldGenerationId = source.WorldGenerationId,
        };
        var reusesInteriorState = world.Maps.ContainsKey(destination.MapId);
        ArenaProductionMapLoadResultUnityV01 load;
        if (destinationAlreadyLoaded)
        {
            load = MapLoader.LoadRegisteredMap(
                world,
                destination.MapId,
                null,
                destination.ArrivalAnchorId,
                default(ArenaMapPositionV01?),
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                reusesInteriorState,
                true,
                true,
                null,
                null);
        }
        else
        {
            var interior = wildernessInterior
                ?? throw new System.InvalidOperationException("WILDERNESS_INTERIOR_RUNTIME_NOT_COMPILED");
            // Single requires exactly one starting level in the compiled package.
            var enteredLevel = interior.Package.Levels.Single(value => value.IsStartingLevel).LevelId;
            var request = new ArenaProductionMapLoadRequestV01(
                interior.MapId,
                interior.LocationId,
                enteredLevel,
                interior.ArrivalAnchorId,
                interior.PackageSha256,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                ReusePersistentMapState: reusesInteriorState,
                RestoreAuthoritativeRuntimeState: true);
            load = MapLoader.LoadPackage(
                interior.Package,
                interior.Manifest,
                interior.PackageJson,
                world,
                request,
                true);
        }

        if (!string.Equals(load.Result, "PASS", System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("INTERIOR_ENTER_DESTINATION_LOAD_FAILED");
        }

        ClearTransientAudioAfterDestinationLoad();
        FaceAwayFromLoadedInteriorExit();
        var destinationState = world.RequireCurrent();
        // Written and counted as a mutation only when the stored flag differs from the
        // authorization passed in.
        if (destinationState.Mode4Availability191D != buildingLockpickAuthorized)
        {
            destinationState.Mode4Availability191D = buildingLockpickAuthorized;
            destinationState.MutationSequence++;
        }
        // Stored under the destination map id, replacing any earlier context, then validated
        // against the world. Unlike the other handlers, the source state uses "LAST_COMMITTED",
        // which each entry overwrites.
        world.ReturnContextByDestinationMapId[destination.MapId] = returnContext;
        returnContext.Validate(destination.MapId, world);
        source.TransitionStateById[transition.TransitionId] =
            "LAST_COMMITTED:" + destination.MapId;
        source.MutationSequence++;
        world.Validate();
        // Set only when the destination was not registered, that is, entered from the wilderness.
        if (currentWildernessWindow != null)
        {
            StartWildernessRuntimePreparation(currentWildernessWindow);
        }
        DispatchQuestLocationArrival(load);
        Status = "ENTERED — " + destination.MapId;
        originalAudio?.PlaySemanticEvent("DOOR_OPEN");
    }

    /// <summary>
    /// True only when a loader exists, the transition carries building access, the compiler
    /// identifies the Imperial City palace entrance, and the campaign has revealed the palace
    /// without being complete.
    /// </summary>
    private bool IsFinalImperialPalaceEntrance(
        ArenaMapTransitionRuntimeV01 transition,
        ArenaMainCampaignRuntimeStateV01 campaign)
    {
        return MapLoader != null
            && transition.BuildingAccess is { } access
            && ArenaQuestPalaceMapCompilerV01.IsImperialCityPalaceEntrance(
                MapLoader.CurrentMapId,
                transition.TransitionId,
                transition.DestinationId,
                transition.SourceAssetId,
                access.BuildingInstanceId,
                access.BuildingFamily)
            && campaign.ImperialPalaceRevealed && !campaign.CampaignComplete;
    }
}
