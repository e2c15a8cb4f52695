/*
 * Moves the player between a generated settlement map and its wilderness windows through gate
 * colliders, and rebuilds the citizen dialogue context after each arrival.
 * TryActivateWildernessGate checks the gate, the entrant and the screen state. For a settlement
 * exit it first asks TryPrepareSettlementGateDestination whether the destination window's runtime
 * is prepared; if not, the attempt is remembered and AdvancePendingSettlementGateActivation
 * re-fires it once preparation finishes and the player is still near the gate. An accepted
 * activation sets transitionInProgress, pauses simulation and starts ActivateWildernessGate. That
 * coroutine runs either the settlement-to-wilderness iterator, through a flattening runner that
 * records exceptions in a shared failure object, or the synchronous return to the settlement, and
 * its finally block clears transitionInProgress.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Rebinds automap annotations, then the world context used by citizen dialogue for the
        /// current location. A location that is missing, bootstrap, outside province indices 0 to 7
        /// or without a source name clears the context instead. Otherwise it derives a community
        /// word, a weather band from the location's continental tile, a town name and the palace
        /// ruler, and passes them with the character's name, sex, race and the world map's per-band
        /// weather.
        /// </summary>
        void RefreshCitizenDialogueContext()
        {
            if (game == null || PlayableController == null)
            {
                return;
            }
            // Annotations are bound before the location checks, so they are refreshed even when
            // the dialogue context is then cleared.
            PlayableController.BindAutomapAnnotations(
                game.Universal.AutomapAnnotations);
            // SingleOrDefault gives null when no location has the current id and throws when more
            // than one does.
            var location = travelLocations.Locations.SingleOrDefault(value =>
                string.Equals(
                    value.LocationId,
                    game.Universal.WorldMap.CurrentLocationId,
                    System.StringComparison.Ordinal));
            if (location == null || location.IsBootstrapLocation ||
                location.ProvinceIndex < 0 ||
                location.ProvinceIndex > 7 ||
                string.IsNullOrWhiteSpace(location.SourceName))
            {
                PlayableController.ClearCitizenDialogueWorldContext();
                return;
            }
            var province = travelLocations.RequireProvince(location.ProvinceId);
            // Only the four settlement classes have a community word; any other class throws, with
            // the class in the message.
            string community = location.LocationClass switch
            {
                ArenaWorldLocationClassV02.City => "city",
                ArenaWorldLocationClassV02.Town => "town",
                ArenaWorldLocationClassV02.Village => "village",
                ArenaWorldLocationClassV02.Settlement => "settlement",
                _ => throw new System.InvalidOperationException(
                    "CITIZEN_DIALOGUE_LOCATION_CLASS_INVALID:" +
                    location.LocationClass),
            };
            // The world map's weather state is validated before its WeatherByBand table is handed
            // to the controller below.
            ArenaOriginalWeatherRuntimeV01.Validate(game.Universal.WorldMap);
            var tile = ArenaOriginalTravelRuntimeV03.Continental(
                province, location);
            // The band comes from the tile pair returned by Continental. It reaches the controller
            // through a checked byte cast, so a band outside 0 to 255 throws OverflowException
            // rather than wrapping.
            int weather = ArenaOriginalTravelRuntimeV03.WeatherBand(
                travelLocations, tile.Item1, tile.Item2);
            // Picks the named city of the same province with the lowest SourceSlot. Example:
            // cities in slots 3 and 1 give the slot-1 name; with no named city in the province,
            // the current location's own name is used.
            string townName = travelLocations.Locations
                .Where(value =>
                    value.ProvinceIndex == location.ProvinceIndex &&
                    value.LocationClass ==
                        ArenaWorldLocationClassV02.City &&
                    !string.IsNullOrWhiteSpace(value.SourceName))
                .OrderBy(value => value.SourceSlot)
                .Select(value => value.SourceName)
                .FirstOrDefault() ?? location.SourceName;
            // The registry is rebuilt from travelLocations on every refresh, and Require applies
            // to the current location id.
            var palaceRegistry = ArenaPalaceRegistryV01.Build(travelLocations);
            var palace = palaceRegistry.Require(location.LocationId);
            string ruler = ArenaPalaceRegistryV01.ResolveRulerName(
                ResolvePalaceRulerSpeaker(palace),
                location.SourceName);
            PlayableController.BindCitizenDialogueWorldContext(
                game.CharacterName, game.SexVariant, game.Rpg.RaceId,
                registry.Race(game.Rpg.RaceId).OriginalName,
                location.ProvinceIndex, location.SourceName, community,
                province.SourceName, location.SourceSeed,
                checked((byte)weather),
                game.Universal.WorldMap.WeatherByBand,
                location.DestinationMapId, townName, palace.RulerTitle, ruler);
        }

        /// <summary>
        /// Accepts a collider only when it sits in the canonical player hierarchy under the
        /// operator controller's transform; a null entrant or a missing operator controller rejects
        /// it.
        /// </summary>
        public bool IsWildernessGateEntrant(Collider entrant)
        {
            return entrant != null && OperatorController != null &&
                ArenaMapTransitionRuntimeV01
                    .IsOwnedByCanonicalPlayerHierarchy(
                        OperatorController.transform,
                        entrant);
        }

        /// <summary>
        /// Returns true only when it has started the transition coroutine. A false return may still
        /// leave a pending activation behind, a failure status, or a cleared pending state.
        /// </summary>
        public bool TryActivateWildernessGate(
            ArenaWildernessGateRuntimeV01 gate,
            Collider entrant)
        {
            // The gate must belong to the map and level the loader currently holds and lie under
            // its generated root. No panel may be open, the screen must be the playable dungeon,
            // and no other transition may be running.
            if (gate == null || entrant == null || transitionInProgress ||
                game == null ||
                MapLoader?.CurrentGenerator?.GeneratedRoot == null ||
                PlayableController == null || OperatorController == null ||
                ScreenState !=
                    ArenaGameStartScreenV01.GeneratedDungeonPlayable ||
                activePanel.Length != 0 ||
                !IsWildernessGateEntrant(entrant) ||
                !string.Equals(gate.MapId, MapLoader.CurrentMapId,
                    System.StringComparison.Ordinal) ||
                !string.Equals(gate.LevelId, MapLoader.CurrentLevelId,
                    System.StringComparison.Ordinal) ||
                !gate.transform.IsChildOf(
                    MapLoader.CurrentGenerator.GeneratedRoot))
            {
                return false;
            }

            // Whether the current map id parses as a wilderness id tells which side the player is
            // on. Only Return gates are accepted on a wilderness map, and only non-Return gates on
            // a settlement map. Example: on a settlement map the parse gives false while a Return
            // gate gives true, so the gate is rejected.
            bool sourceCurrent = ArenaWildernessProductRuntimeV01
                .TryParseMapId(
                    MapLoader.CurrentMapId,
                    out _, out _, out _);
            if (sourceCurrent !=
                (gate.Direction == ArenaWildernessGateDirectionV01.Return))
            {
                return false;
            }

            // The trace starts here so that the preparation stages 02 to 05 below are recorded in
            // the same transition trace.
            ArenaWildernessTransitionTraceV01.Begin(
                MapLoader.CurrentMapId,
                game.Universal.WorldMap.CurrentLocationId,
                gate.Direction.ToString());
            ArenaWildernessTransitionTraceV01.Enter("01 ROUTE_INTERACTION");
            ArenaWildernessTransitionTraceV01.Pass("01 ROUTE_INTERACTION");

            // A settlement gate can be valid before its paired wilderness
            // package has crossed the background preparation boundary. That is
            // not a route failure and must not execute the settlement exit or
            // immediately erase the visual departure proof mid-preparation.
            // Keep the interaction arrested as a bounded, retryable state.
            if (!sourceCurrent &&
                !TryPrepareSettlementGateDestination(
                    gate, out string pendingDestinationMapId))
            {
                // A remembered retry happens only while preparation itself reports the waiting
                // status. A failure status set by the preparation catch block drops any pending
                // activation instead.
                if (string.Equals(
                        Status, "PREPARING THE WILDERNESS",
                        System.StringComparison.Ordinal))
                {
                    RememberPendingSettlementGateActivation(
                        gate, entrant, pendingDestinationMapId);
                }
                else
                {
                    ClearPendingSettlementGateActivation();
                }
                return false;
            }
            // Reached after successful preparation or for any return gate, so no older pending
            // gate can fire after this transition begins.
            ClearPendingSettlementGateActivation();

            // The flag is set first so that any further activation attempt fails the guard above
            // while the coroutine waits for its first frame.
            transitionInProgress = true;
            ApplyProductSimulationPause(true);
            gameplayInputState = ArenaGameplayInputStateV03.Transition;
            // The attack edge tracker is told whether attack is held at the moment the boundary is
            // crossed.
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ScreenState =
                ArenaGameStartScreenV01.CentralDungeonRouteTransition;
            Status = gate.Direction == ArenaWildernessGateDirectionV01.Exit
                ? "ENTERING THE WILDERNESS"
                : "RETURNING TO THE SETTLEMENT";
            // Session and character ids are captured now, so the coroutine can detect a session
            // change across its yields.
            StartCoroutine(ActivateWildernessGate(
                gate, activeSessionId, activeCharacterId));
            return true;
        }

        /// <summary>
        /// Plans the settlement exit from the gate's source cell and the player's current point,
        /// derives the destination window id, queues and advances its prewarm, and starts runtime
        /// preparation once the window is cached. Returns true only when the prepared-runtime cache
        /// holds that id. destinationMapId stays empty until the plan and id are built; after that
        /// it holds the planned id even on a false return.
        /// </summary>
        bool TryPrepareSettlementGateDestination(
            ArenaWildernessGateRuntimeV01 gate, out string destinationMapId)
        {
            // An empty id here means nothing was planned; RememberPendingSettlementGateActivation
            // ignores blank ids, so an early failure is not remembered.
            destinationMapId = "";
            // The property pattern rejects a null loader, generator or loaded package in one test
            // and binds the package for planning.
            if (game == null ||
                MapLoader?.CurrentGenerator?.LoadedPackage is not
                    { } sourcePackage ||
                PlayableController == null)
            {
                return false;
            }

            try
            {
                ArenaWildernessTransitionTraceV01.Enter(
                    "02 SOURCE_LOCATION_RESOLUTION");
                var sourceLocation = travelLocations.Require(
                    game.Universal.WorldMap.CurrentLocationId);
                ArenaWildernessTransitionTraceV01.Pass(
                    "02 SOURCE_LOCATION_RESOLUTION");
                // The player's point is part of the plan, so the same gate can lead to different
                // window blocks depending on where the player stands.
                var playerPoint = PlayableController.PlayerPoint();
                ArenaWildernessTransitionTraceV01.Enter(
                    "03 EXIT_OR_RETURN_PLAN");
                ArenaWildernessSettlementExitPlanV01 plan =
                    ArenaWildernessProductRuntimeV01.PlanSettlementExit(
                        sourcePackage, gate.LevelId,
                        gate.SourceX, gate.SourceY,
                        new ArenaMapPositionV01(
                            playerPoint.X, playerPoint.Y));
                ArenaWildernessTransitionTraceV01.BindDestination(
                    sourceLocation.LocationId,
                    plan.WindowBlockX, plan.WindowBlockY);
                ArenaWildernessTransitionTraceV01.Pass(
                    "03 EXIT_OR_RETURN_PLAN");
                // ActivateSettlementToWilderness rebuilds this id from the same location and
                // window block, and that id must match the prepared entry found here.
                destinationMapId = ArenaWildernessProductRuntimeV01.BuildMapId(
                    sourceLocation.LocationId,
                    plan.WindowBlockX, plan.WindowBlockY);

                ArenaWildernessTransitionTraceV01.Enter(
                    "04 SOURCE_SESSION_VALIDATION");
                // Queuing may be repeated on every retry; AdvanceWildernessPrewarm then gets one
                // step inside this call.
                TryQueueWildernessWindowPrewarm(
                    sourceLocation.LocationId,
                    plan.WindowBlockX, plan.WindowBlockY,
                    gameplayDemandForecastAccepted: true);
                AdvanceWildernessPrewarm();
                // A recorded prewarm failure for this window is turned into an exception. The
                // catch below then reports it as a failure status instead of leaving the player
                // waiting indefinitely.
                if (wildernessPrewarmFailures.TryGetValue(
                        destinationMapId, out var prewarmException))
                {
                    throw new System.InvalidOperationException(
                        "WILDERNESS_WINDOW_PREPARATION_FAILED:" +
                        destinationMapId, prewarmException);
                }
                // Runtime preparation is started whenever the window is already cached, and this
                // call repeats on each retry until the prepared cache is filled.
                if (TryGetCachedWildernessWindow(
                        destinationMapId, out var window))
                {
                    ArenaWildernessTransitionTraceV01.Pass(
                        "04 SOURCE_SESSION_VALIDATION");
                    ArenaWildernessTransitionTraceV01.Enter(
                        "05 WINDOW_PRODUCT_COMPILE");
                    ArenaWildernessTransitionTraceV01.Pass(
                        "05 WINDOW_PRODUCT_COMPILE");
                    StartWildernessRuntimePreparation(window);
                }
                // Readiness is judged by the prepared-runtime cache, not the window cache, so a
                // compiled window whose runtime is not yet prepared still counts as not ready.
                if (!wildernessRuntimePreparedCache.ContainsKey(
                        destinationMapId))
                {
                    // Keep the player in the interaction state until the
                    // current window is ready.
                    Status = "PREPARING THE WILDERNESS";
                    return false;
                }
                TouchPreparedWildernessRuntime(destinationMapId);
                return true;
            }
            catch (System.Exception exception)
            {
                // The trace failure is recorded with runtime checking on and connection checking
                // off, under the WILDERNESS_PREPARATION label.
                ArenaWildernessTransitionTraceV01.Fail(
                    exception, checkConnection: false,
                    checkRuntime: true, "WILDERNESS_PREPARATION");
                string message =
                    "WILDERNESS PREPARATION FAILED: " +
                    exception.Message;
                // The player message is added only when the status text changes. Walking into the
                // gate again with the same error therefore updates nothing visible and does not
                // stack identical failure messages.
                if (!string.Equals(
                        Status, message, System.StringComparison.Ordinal))
                {
                    AddMessage("That route cannot be entered.",
                        ArenaPlayerMessageTypeV03.Failure, 0L);
                }
                Status = message;
                return false;
            }
        }

        /// <summary>
        /// Stores the gate, the entrant, the gate's map and level ids, the planned destination id
        /// and the active session and character ids. AdvancePendingSettlementGateActivation can
        /// then re-check that the same attempt still applies; a blank destination stores nothing.
        /// </summary>
        void RememberPendingSettlementGateActivation(
            ArenaWildernessGateRuntimeV01 gate,
            Collider entrant,
            string destinationMapId)
        {
            if (string.IsNullOrWhiteSpace(destinationMapId))
            {
                return;
            }

            pendingSettlementGate = gate;
            pendingSettlementGateEntrant = entrant;
            // Map and level are copied as strings, so a later change to the gate's own ids is
            // detected by comparing against these copies.
            pendingSettlementGateMapId = gate.MapId;
            pendingSettlementGateLevelId = gate.LevelId;
            pendingSettlementGateDestinationMapId = destinationMapId;
            pendingSettlementGateSessionId = activeSessionId;
            pendingSettlementGateCharacterId = activeCharacterId;
        }

        /// <summary>
        /// Retries a remembered settlement exit. It discards the attempt when any activation
        /// condition, the session identity or the stored map and level no longer hold, or when the
        /// entrant has moved away from the gate. It reports a recorded prewarm failure once, waits
        /// while the destination is unprepared, and re-enters through the gate's
        /// TryActivateFromInteraction when the runtime is ready.
        /// </summary>
        void AdvancePendingSettlementGateActivation()
        {
            var gate = pendingSettlementGate;
            var entrant = pendingSettlementGateEntrant;
            if (gate == null || entrant == null)
            {
                return;
            }
            if (transitionInProgress || game == null ||
                MapLoader?.CurrentGenerator?.GeneratedRoot == null ||
                PlayableController == null || OperatorController == null ||
                ScreenState !=
                    ArenaGameStartScreenV01.GeneratedDungeonPlayable ||
                activePanel.Length != 0 ||
                !session.IsCurrent(
                    pendingSettlementGateSessionId,
                    pendingSettlementGateCharacterId) ||
                !string.Equals(MapLoader.CurrentMapId,
                    pendingSettlementGateMapId,
                    System.StringComparison.Ordinal) ||
                !string.Equals(MapLoader.CurrentLevelId,
                    pendingSettlementGateLevelId,
                    System.StringComparison.Ordinal) ||
                !string.Equals(gate.MapId, pendingSettlementGateMapId,
                    System.StringComparison.Ordinal) ||
                !string.Equals(gate.LevelId, pendingSettlementGateLevelId,
                    System.StringComparison.Ordinal) ||
                !gate.transform.IsChildOf(
                    MapLoader.CurrentGenerator.GeneratedRoot) ||
                !IsWildernessGateEntrant(entrant))
            {
                ClearPendingSettlementGateActivation();
                return;
            }

            // Example: an entrant whose bounds centre is more than 1.93 units from the closest
            // point of the gate collider loses the pending activation, as does a gate without a
            // collider.
            var gateCollider = gate.GetComponent<Collider>();
            if (gateCollider == null ||
                Vector3.Distance(entrant.bounds.center,
                    gateCollider.ClosestPoint(entrant.bounds.center)) >
                    1.93f)
            {
                // Continued sideways movement detaches the interaction from
                // every portal. Waiting for streaming must not keep an old
                // gate armed against a later body edge encounter.
                ClearPendingSettlementGateActivation();
                return;
            }

            // The failure is shown once and the pending state is cleared, so it is not reported
            // again on the next retry.
            if (wildernessPrewarmFailures.TryGetValue(
                    pendingSettlementGateDestinationMapId, out var exception))
            {
                ClearPendingSettlementGateActivation();
                Status = "WILDERNESS PREPARATION FAILED: " +
                    exception.Message;
                AddMessage("That route cannot be entered.",
                    ArenaPlayerMessageTypeV03.Failure, 0L);
                return;
            }
            // Still preparing: the pending state is kept unchanged for a later call.
            if (!wildernessRuntimePreparedCache.ContainsKey(
                    pendingSettlementGateDestinationMapId))
            {
                return;
            }

            // Cleared before re-entry so that TryActivateWildernessGate starts with no pending
            // state. It can remember the attempt again if preparation is still incomplete.
            ClearPendingSettlementGateActivation();
            gate.TryActivateFromInteraction(entrant);
        }

        /// <summary>
        /// Resets all pending fields to null, empty strings or zero;
        /// AdvancePendingSettlementGateActivation treats a null gate or entrant as nothing pending.
        /// </summary>
        void ClearPendingSettlementGateActivation()
        {
            pendingSettlementGate = null;
            pendingSettlementGateEntrant = null;
            pendingSettlementGateMapId = "";
            pendingSettlementGateLevelId = "";
            pendingSettlementGateDestinationMapId = "";
            pendingSettlementGateSessionId = 0;
            pendingSettlementGateCharacterId = 0;
        }

        /// <summary>
        /// Runs a coroutine tree of nested IEnumerators with an explicit stack, yielding every
        /// non-enumerator value outward in order. Exceptions from MoveNext or Dispose are stored in
        /// failure.Error instead of propagating, and the loop stops once an error is stored. The
        /// finally block disposes every remaining frame and keeps the first error.
        /// </summary>
        static IEnumerator RunWildernessTransitionCoroutine(
            IEnumerator root,
            ArenaCoroutineFailureV01 failure)
        {
            if (root == null)
            {
                throw new System.ArgumentNullException(nameof(root));
            }
            if (failure == null)
            {
                throw new System.ArgumentNullException(nameof(failure));
            }

            // Traverse nested iterators without recursive calls. An explicit
            // cursor preserves the same ordered yields and gives every frame a
            // bounded call path. A pre-yield throw tears down the paused
            // descendants before it is converted into controlled failure
            // cleanup.
            var frames = new System.Collections.Generic.Stack<
                IEnumerator>();
            frames.Push(root);
            try
            {
                // The loop ends when the root finishes or any error has been stored, including one
                // thrown by Dispose of a finished frame.
                while (frames.Count > 0 && failure.Error == null)
                {
                    var frame = frames.Peek();
                    bool advanced = false;
                    object value = null;
                    try
                    {
                        // MoveNext and Current are staged inside the try because C# forbids yield
                        // return in a try block that has a catch clause; the value is yielded
                        // after it.
                        advanced = frame.MoveNext();
                        if (advanced)
                        {
                            value = frame.Current;
                        }
                    }
                    catch (System.Exception exception)
                    {
                        failure.Error = exception;
                    }
                    if (failure.Error != null)
                    {
                        break;
                    }

                    // A finished frame is disposed and popped, and its parent resumes on the next
                    // loop pass.
                    if (!advanced)
                    {
                        try
                        {
                            (frame as System.IDisposable)?.Dispose();
                        }
                        catch (System.Exception exception)
                        {
                            failure.Error = exception;
                        }
                        frames.Pop();
                        continue;
                    }
                    // Example: the root yields null, which goes outward, then yields a nested
                    // iterator, which is pushed. The nested one's yields go outward until it ends
                    // and is popped, after which the root continues after that yield.
                    if (value is IEnumerator nested)
                    {
                        frames.Push(nested);
                    }
                    else
                    {
                        yield return value;
                    }
                }
            }
            finally
            {
                // Runs after normal completion, after an error break, or when this runner is
                // disposed. Remaining frames are disposed innermost first, and a Dispose exception
                // is kept only if no earlier error exists.
                while (frames.Count > 0)
                {
                    var frame = frames.Pop();
                    try
                    {
                        (frame as System.IDisposable)?.Dispose();
                    }
                    catch (System.Exception exception)
                    {
                        if (failure.Error == null)
                        {
                            failure.Error = exception;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the accepted transition one frame after activation: it re-checks the session and
        /// dependencies, moves the player in the gate's direction, then commits the arrival. Any
        /// exception becomes a failure status and message, and the finally block ends the
        /// transition and restores the playable screen for the still-current session.
        /// </summary>
        IEnumerator ActivateWildernessGate(
            ArenaWildernessGateRuntimeV01 gate,
            long expectedSession,
            long expectedCharacter)
        {
            // Present the walk-off gate interaction away from both map loads.
            // The account identity below is still the pre-load proof; capture
            // it once so a coroutine failure can settle the hierarchy it owns.
            yield return null;
            // Shared with the runner, which records errors instead of throwing them, so the
            // outcome is read from this object after the nested yield.
            var failure = new ArenaCoroutineFailureV01();
            try
            {
                // A session change during the first frame ends the coroutine; the finally block
                // still clears the transition flag but leaves the screen alone for a non-current
                // session.
                if (!session.IsCurrent(
                        expectedSession, expectedCharacter) ||
                    game == null || MapLoader == null ||
                    PlayableController == null ||
                    OperatorController == null)
                {
                    yield break;
                }

            if (gate.Direction == ArenaWildernessGateDirectionV01.Exit)
            {
                // ActivateSettlementToWilderness is an iterator, so calling it only creates the
                // enumerator. Its guard throws and everything else surface later through the
                // runner's MoveNext into failure.Error.
                IEnumerator exitRoutine = null;
                try
                {
                    exitRoutine = ActivateSettlementToWilderness(gate);
                }
                catch (System.Exception exception)
                {
                    failure.Error = exception;
                }
                if (exitRoutine != null && failure.Error == null)
                {
                    yield return RunWildernessTransitionCoroutine(
                        exitRoutine, failure);
                }
            }
            else
            {
                try
                {
                    // The return direction is synchronous and completes within this frame, so its
                    // exceptions are caught directly here.
                    ActivateWildernessToSettlement(gate);
                }
                catch (System.Exception exception)
                {
                    failure.Error = exception;
                }
            }
            if (failure.Error == null)
            {
                try
                {
                    // These commit steps run only after a move without error, and any throw among
                    // them leads to the same failure status as a failed move.
                    ClearDepartedMapDescriptiveText();
                    // Workload and presentation must not observe the source
                    // origin after authoritative arrival has committed. Keep
                    // the provisional destination pause locked while Unity
                    // commits the destination transform projection.
                    acceptedTransitionSequence++;
                    PlayableController
                        .SynchronizePlayerTransformProjection();
                    SynchronizeCanonicalPlayerState();
                    CommitCurrentMapTransitionBoundary();
                }
                catch (System.Exception exception)
                {
                    failure.Error = exception;
                }
            }
            // The failure text replaces the ENTERING or RETURNING status set when the activation
            // was accepted.
            if (failure.Error != null)
            {
                Status = "WILDERNESS TRANSITION FAILED: " +
                    failure.Error.Message;
                AddMessage("That route cannot be entered.",
                    ArenaPlayerMessageTypeV03.Failure, 0L);
            }
            }
            finally
            {
                // Cleared before the session check so that a stale or failed transition never
                // blocks later gate activations.
                transitionInProgress = false;
                if (session.IsCurrent(
                        expectedSession, expectedCharacter) &&
                    game != null)
                {
                    // A committed gate transition presents playable arrival.
                    // A failed source-readiness preflight deliberately returns
                    // to the source map's station instead of a destroyed
                    // destination. Fatal player-message authority is signalled
                    // by the failure path; ordinary map arrival never implies a
                    // failure toast.
                    ScreenState = ArenaGameStartScreenV01.GeneratedDungeonPlayable;
                    activePanel = "";
                    // Rebuilt after arrival so citizen dialogue reflects the location now current,
                    // or is cleared in the wilderness if no settlement location matches.
                    RefreshCitizenDialogueContext();
                    ApplyClassicWorldViewport(force: true);
                    ApplyProductSimulationPause(productPanelActive: false);
                }
            }
        }

        /// <summary>
        /// Moves the player from the settlement into the prepared wilderness window. It checks that
        /// the current location owns the loaded map, rebuilds the exit plan and window id, and
        /// requires that window's runtime to be prepared already. Then it commits the prepared
        /// package, records the return context, seeds the traversal sample and completes the load,
        /// and after one frame verifies that the loader and world still hold the destination.
        /// </summary>
        IEnumerator ActivateSettlementToWilderness(
            ArenaWildernessGateRuntimeV01 gate)
        {
            if (game == null || MapLoader?.CurrentGenerator?.LoadedPackage is not
                    { } sourcePackage ||
                PlayableController == null ||
                OperatorController == null)
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_SETTLEMENT_ENTRY_STATE_REQUIRED");
            }
            var sourceLocation = travelLocations.Require(
                game.Universal.WorldMap.CurrentLocationId);
            // A bootstrap location, or one whose destination map is not the loaded map, has no
            // settlement exit and throws.
            if (sourceLocation.IsBootstrapLocation ||
                !string.Equals(sourceLocation.DestinationMapId,
                    MapLoader.CurrentMapId,
                    System.StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_SETTLEMENT_LOCATION_IDENTITY_MISMATCH");
            }
            var playerPoint = PlayableController.PlayerPoint();
            ArenaMapPositionV01 sourcePosition =
                new ArenaMapPositionV01(
                    playerPoint.X, playerPoint.Y);
            ArenaWildernessSettlementExitPlanV01 plan =
                ArenaWildernessProductRuntimeV01.PlanSettlementExit(
                    sourcePackage, gate.LevelId,
                    gate.SourceX, gate.SourceY,
                    sourcePosition);
            string destinationMapId = ArenaWildernessProductRuntimeV01.BuildMapId(
                sourceLocation.LocationId,
                plan.WindowBlockX, plan.WindowBlockY);
            // Queuing is repeated, but this path never waits; the destination must already have
            // been prepared during TryActivateWildernessGate.
            TryQueueWildernessWindowPrewarm(
                sourceLocation.LocationId,
                plan.WindowBlockX, plan.WindowBlockY,
                gameplayDemandForecastAccepted: true);
            if (!TryGetCachedWildernessWindow(
                    destinationMapId, out var window) ||
                !wildernessRuntimePreparedCache.ContainsKey(
                    destinationMapId))
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_GATE_DESTINATION_NOT_PREPARED");
            }
            ArenaWildernessGateArrivalV01 arrival =
                ArenaWildernessProductRuntimeV01.ResolveSettlementExitArrival(
                    window.Package, plan);
            ArenaWildernessTransitionTraceV01.Enter("11 ARRIVAL_RESOLUTION");
            ArenaWildernessTransitionTraceV01.Pass("11 ARRIVAL_RESOLUTION");
            // The mask keeps the low nine bits, giving 0 to 511. Example: 515 becomes 3, and -1
            // becomes 511.
            int sourceFacing = game.Dungeon.Player.FacingHeading & 511;

            var world = game.Universal.WorldRuntime;
            string sourceMapId = MapLoader.CurrentMapId;
            string sourceLevelId = MapLoader.CurrentLevelId;

            // The source map's state is captured into the world before the previously-loaded check
            // and before the destination commit replaces the current map.
            MapLoader.CaptureCurrentState(world);
            bool destinationPreviouslyLoaded =
                world.Maps.ContainsKey(window.MapId);
            var request = new ArenaProductionMapLoadRequestV01(
                window.MapId, window.LocationId, window.LevelId,
                arrival.ArrivalCellId, window.PackageSha256,
                activeSessionId, session.WorldInstanceGenerationId,
                NextMapGenerationId(), destinationPreviouslyLoaded,
                explicitArrivalPosition: arrival.ArrivalPoint);
            // A missing prepared runtime throws, so the commit below only ever receives a prepared
            // package.
            ArenaPreparedProductionMapUnityV01 prepared =
                TakePreparedWildernessRuntime(window.MapId) ??
                    throw new System.InvalidOperationException(
                        "WILDERNESS_PREPARED_RUNTIME_NOT_AVAILABLE");
            RequireWildernessLoadResult(
                MapLoader.CommitPreparedPackage(prepared, world, request),
                window.MapId);

            // Exact return context for a source position. Bindings for
            // unrelated destinations are left untouched.
            ArenaWildernessTransitionTraceV01.Enter(
                "12 DESTINATION_COMMIT");
            ArenaWildernessTransitionTraceV01.Pass(
                "12 DESTINATION_COMMIT");
            // Assigning through the indexer replaces any earlier context for this destination and
            // leaves contexts for other destinations unchanged.
            world.ReturnContextByDestinationMapId[window.MapId] =
                new ArenaMapReturnContextV01
                {
                    DestinationMapId = window.MapId,
                    SourceMapId = sourceMapId,
                    SourceLocationId = sourceLocation.LocationId,
                    SourceLevelId = sourceLevelId,
                    SourceTransitionId = gate.GateId,
                    SourcePosition = sourcePosition,
                    SourceFacing = sourceFacing,
                    GameSessionGenerationId = activeSessionId,
                    WorldGenerationId =
                        session.WorldInstanceGenerationId,
                };
            // Validating after the context is written makes an inconsistent world fail inside the
            // transition, where it becomes a failure status.
            world.Validate();
            ArenaWildernessTransitionTraceV01.Enter(
                "14 RETURN_CONTEXT_COMMIT");
            ArenaWildernessTransitionTraceV01.Pass(
                "14 RETURN_CONTEXT_COMMIT");
            // The traversal sample starts at the arrival point on the new map, heading in the
            // direction of the boundary side the plan crossed.
            wildernessTraversalHeading =
                WildernessBoundaryDirection(plan.BoundarySide);
            wildernessTraversalSampleMapId = window.MapId;
            wildernessTraversalSamplePoint =
                new ArenaPoint2(
                    arrival.ArrivalPoint.X,
                    arrival.ArrivalPoint.Y);
            wildernessTraversalSamplePointValid = true;

            CompleteWildernessLoad(
                window.MapId, sourceFacing,
                "WILDERNESS ENTRY — " + sourceLocation.SourceName);
            ArenaWildernessTransitionTraceV01.Enter(
                "13 STREAMING_RUNTIME_BIND");
            ArenaWildernessTransitionTraceV01.Pass(
                "13 STREAMING_RUNTIME_BIND");
            ArenaWildernessTransitionTraceV01.Enter(
                "15 NEIGHBOR_PREWARM");
            QueueWildernessPrewarmCandidates();
            ArenaWildernessTransitionTraceV01.Pass(
                "15 NEIGHBOR_PREWARM");
            // One frame passes before the stability check; both the loader's and the world's
            // current map must still be this window, or the transition fails.
            yield return null;
            if (!string.Equals(MapLoader.CurrentMapId, window.MapId,
                    System.StringComparison.Ordinal) ||
                !string.Equals(world.CurrentMapId, window.MapId,
                    System.StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_POST_COMMIT_STABILITY_FAILED:" +
                    window.MapId);
            }
            ArenaWildernessTransitionTraceV01.Enter(
                "16 POST_COMMIT_STABILITY");
            ArenaWildernessTransitionTraceV01.Pass(
                "16 POST_COMMIT_STABILITY");
            // The trace is completed only after the stability check has passed.
            ArenaWildernessTransitionTraceV01.Complete();
        }

        /// <summary>
        /// Returns synchronously from a wilderness window to its settlement. It looks up the return
        /// context stored under the gate's map id, validates it against the world, and loads the
        /// registered source map at the stored position. The load must report PASS for the expected
        /// map with no unload residue; only then are the current location restored and the load
        /// completed.
        /// </summary>
        void ActivateWildernessToSettlement(
            ArenaWildernessGateRuntimeV01 gate)
        {
            if (game == null || MapLoader == null ||
                OperatorController == null)
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_RETURN_STATE_REQUIRED");
            }
            var world = game.Universal.WorldRuntime;
            if (!world.ReturnContextByDestinationMapId.TryGetValue(
                    gate.MapId, out var context))
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_SETTLEMENT_RETURN_CONTEXT_MISSING");
            }
            context.Validate(gate.MapId, world);
            var sourcePackage = MapLoader.RequireRegisteredMapPackage(
                context.SourceMapId);
            // The arrival cell is the cell of the source package's level that contains the stored
            // source position.
            string arrival = CellIdAt(
                sourcePackage, context.SourceLevelId, context.SourcePosition);
            // Facing comes from the player's current heading, masked to 0 to 511, not from the
            // SourceFacing stored in the context.
            int returnFacing = game.Dungeon.Player.FacingHeading & 511;
            var result = MapLoader.LoadRegisteredMap(
                world, context.SourceMapId, context.SourceLevelId,
                arrival, context.SourcePosition,
                activeSessionId, session.WorldInstanceGenerationId,
                NextMapGenerationId());
            if (!string.Equals(result.Result, "PASS",
                    System.StringComparison.Ordinal) ||
                !string.Equals(result.MapId, context.SourceMapId,
                    System.StringComparison.Ordinal) ||
                result.UnloadResidueCount != 0)
            {
                throw new System.InvalidOperationException(
                    "WILDERNESS_SETTLEMENT_RETURN_LOAD_FAILED");
            }
            // Restore the exact settlement station/citizen identity recorded
            // before the account last left that settlement map.
            game.Universal.WorldMap.CurrentLocationId =
                context.SourceLocationId;
            CompleteWildernessLoad(
                context.SourceMapId, returnFacing,
                "SETTLEMENT RETURN — " +
                    travelLocations.Require(
                        context.SourceLocationId).SourceName);
        }
    }
}
