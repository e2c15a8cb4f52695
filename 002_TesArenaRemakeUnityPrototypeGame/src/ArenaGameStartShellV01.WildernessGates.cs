/*
 * Handles the player's interact and inspect actions, rebuilds the world context that citizen
 * dialogue draws on, and runs gate transitions between a settlement and its wilderness.
 * TryActivateWildernessGate decides whether a gate fires. Leaving a settlement first needs a
 * prepared wilderness runtime for the destination window; while it is still being prepared, the
 * activation is remembered and retried by AdvancePendingSettlementGateActivation until the runtime
 * is cached or conditions change. An accepted activation sets transitionInProgress, pauses
 * simulation, blocks input and starts ActivateWildernessGate. That coroutine drives nested
 * enumerators through RunWildernessTransitionCoroutine, so exceptions land in a shared failure
 * object instead of escaping the coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 :
        MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Pending terrain magic takes priority over ordinary interaction. If the controller
        /// consumes the click at the given screen point (the mouse position when none is given),
        /// any message is shown and the method stops, leaving open containers, services and
        /// dialogue untouched.
        /// </summary>
        void TryProductInteraction(Vector2? screenPosition = null)
        {
            if (gameplayAdapter == null || PlayableController == null)
            {
                return;
            }

            if (PlayableController.TryApplyPendingTerrainMagic(
                screenPosition ?? Input.mousePosition,
                out var terrainMagicMessage))
            {
                if (!string.IsNullOrWhiteSpace(terrainMagicMessage))
                {
                    AddMessage(terrainMagicMessage);
                }
                return;
            }

            // Any open container, service or dialogue is closed before interacting. The panel
            // opened below then reflects only what this interaction set on the controller.
            PlayableController.CloseActiveContainer();
            PlayableController.CloseActiveService();
            PlayableController.CloseCitizenDialogue();
            // Direct is true only when the game's interaction mode is DirectAction; a null game
            // makes the comparison false, so the interaction is treated as indirect.
            var direct = game?.Universal.Engines.InteractionMode.Mode ==
                ArenaInteractionModeV01.DirectAction;
            // Snapshotting the transaction count lets the failure branch tell "nothing was
            // attempted" apart from "an attempt ran and failed".
            var beforeTransactions = gameplayAdapter.InteractionTransactionCount;
            if (!gameplayAdapter.TryInteract(direct, screenPosition))
            {
                // The out-of-reach message appears only when the count did not change and the
                // current map family starts with WILDERNESS (ordinal comparison). A failed
                // interaction on any other map is silent.
                if (gameplayAdapter.InteractionTransactionCount ==
                    beforeTransactions &&
                    MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.MapFamily
                    .StartsWith("WILDERNESS", StringComparison.Ordinal) == true)
                {
                    Status = "NO INTERACTION TARGET IN REACH";
                    AddMessage("No entrance or object is within reach.");
                }
                return;
            }

            // Only one panel is toggled, in priority order: container, then service, then citizen
            // dialogue.
            if (PlayableController.ActiveContainer != null)
            {
                TogglePanel("CONTAINER");
            }
            else if (PlayableController.ActiveService is
                     { } service)
            {
                // The menu state for this service is reset before the panel is toggled.
                ResetSourceServiceMenu(service);
                TogglePanel("SERVICE");
            }
            else if (PlayableController.ActiveCitizenDialogue.Length != 0)
            {
                TogglePanel("DIALOGUE");
            }

            // The boat hint follows any successful interaction whose target kind was BOAT, even
            // when a panel was also toggled.
            if (gameplayAdapter.LastInteractionTargetKind == "BOAT")
            {
                AddMessage("Press Jump to exit the boat.");
            }
        }

        /// <summary>
        /// The status line and the message log both receive the adapter's last inspection message.
        /// Nothing happens when there is no adapter or the inspection fails.
        /// </summary>
        void TryProductInspection(Vector2? screenPosition = null)
        {
            if (gameplayAdapter == null ||
                !gameplayAdapter.TryInspect(screenPosition))
            {
                return;
            }
            Status = gameplayAdapter.LastInspectionMessage;
            AddMessage(gameplayAdapter.LastInspectionMessage);
        }

        /// <summary>
        /// Rebinds the controller's dialogue inputs from the current world-map location. The
        /// directions parent context is cleared first, so a stale one cannot survive any of the
        /// early returns below.
        /// </summary>
        void RefreshCitizenDialogueContext()
        {
            if (game == null || PlayableController == null)
            {
                return;
            }
            PlayableController.ClearCitizenDirectionsParentContext();
            PlayableController.BindAutomapAnnotations(
                game.Universal.AutomapAnnotations);
            // SingleOrDefault throws if two locations share the current id, and yields null when
            // none matches.
            var location = travelLocations.Locations.SingleOrDefault(value =>
                string.Equals(value.LocationId,
                    game.Universal.WorldMap.CurrentLocationId,
                    StringComparison.Ordinal));
            // Bootstrap and wilderness locations, a province index outside 0..8, or an unnamed
            // source location all clear the world context, so dialogue is left with no settlement
            // to describe.
            if (location == null || location.IsBootstrapLocation ||
                location.LocationClass ==
                    ArenaWorldLocationClassV02.Wilderness ||
                location.ProvinceIndex is < 0 or > 8 ||
                string.IsNullOrWhiteSpace(location.SourceName))
            {
                PlayableController.ClearCitizenDialogueWorldContext();
                return;
            }
            var province = travelLocations.RequireProvince(location.ProvinceId);
            // Only city, town and village are valid at this point; any other class throws, with
            // the class appended to the message.
            var kind = location.LocationClass switch
            {
                ArenaWorldLocationClassV02.City => "city",
                ArenaWorldLocationClassV02.Town => "town",
                ArenaWorldLocationClassV02.Village => "village",
                _ => throw new InvalidOperationException(
                    "CITIZEN_DIALOGUE_LOCATION_CLASS_INVALID:" +
                    location.LocationClass),
            };
            // The world map's weather is validated before WeatherByBand is passed to the
            // controller below.
            ArenaOriginalWeatherRuntimeV01.Validate(game.Universal.WorldMap);
            var (continentalX, continentalY) =
                ArenaOriginalTravelRuntimeV03.Continental(province, location);
            var weatherBand =
                ArenaOriginalTravelRuntimeV03.WeatherBand(travelLocations,
                    continentalX, continentalY);
            // Picks the source name of the named city with the lowest SourceSlot in the same
            // province, falling back to this location's own name. Example: named cities in slots 3
            // and 1 give slot 1's name; a province with no named city gives location.SourceName.
            var provinceCity = travelLocations.Locations
                .Where(value => value.ProvinceIndex == location.ProvinceIndex &&
                       value.LocationClass ==
                           ArenaWorldLocationClassV02.City &&
                       !string.IsNullOrWhiteSpace(value.SourceName))
                .OrderBy(value => value.SourceSlot)
                .Select(value => value.SourceName)
                .FirstOrDefault() ?? location.SourceName;
            var palace = ArenaPalaceRegistryV01.Build(travelLocations)
                .Require(location.LocationId);
            var rulerName = ArenaPalaceRegistryV01.ResolveRulerName(
                ResolvePalaceRulerSpeaker(palace), location.SourceName);
            // Province index 8 is passed as provinceNumber 0, while the raw ProvinceIndex is still
            // passed as the last argument. Example: 8 gives 0, 3 gives 3.
            var provinceNumber = location.ProvinceIndex == 8
                ? 0
                : location.ProvinceIndex;
            // The checked cast throws OverflowException if the weather band is above 255.
            PlayableController.BindCitizenDialogueWorldContext(
                game.CharacterName,
                game.SexVariant,
                game.Rpg.RaceId,
                registry.Race(game.Rpg.RaceId).OriginalName,
                provinceNumber,
                location.SourceName,
                kind,
                province.SourceName,
                location.SourceSeed,
                checked((byte)weatherBand),
                game.Universal.WorldMap.WeatherByBand,
                location.DestinationMapId,
                provinceCity,
                palace.RulerTitle,
                rulerName,
                location.ProvinceIndex);
            // A directions parent context is bound only when the current map is an interior listed
            // in the direct source index whose parent is this location's destination map.
            // Otherwise the context stays cleared from the start of the method.
            if (MapLoader == null ||
                !ArenaDirectSourceRuntimeV01.Active ||
                !ArenaDirectSourceRuntimeV01.SettlementSourceIndex.TryGetInterior(
                    MapLoader.CurrentMapId, out var interior) ||
                !string.Equals(interior.ParentMapId,
                    location.DestinationMapId, StringComparison.Ordinal))
            {
                return;
            }
            var runtime = game.Universal.WorldRuntime;
            var package = MapLoader.RequireRegisteredMapPackage(
                interior.ParentMapId, runtime);
            // The entrance prefers the recorded return context: the position the player left the
            // parent map from, used only when that context points back to the same parent.
            ArenaPoint2? entrance = null;
            if (runtime.ReturnContextByDestinationMapId.TryGetValue(
                    MapLoader.CurrentMapId, out var recordedContext) &&
                string.Equals(recordedContext.SourceMapId,
                    interior.ParentMapId, StringComparison.Ordinal))
            {
                entrance = new ArenaPoint2(
                    recordedContext.SourcePosition.X,
                    recordedContext.SourcePosition.Y);
            }
            else
            {
                // Otherwise, collects the distinct cells of parent-package transitions whose ids
                // are listed as this interior's entrances. Exactly one distinct cell is converted
                // from its cell center to arena units; zero or several cells leave the entrance
                // null.
                var entrances = interior.EntranceTransitionIds
                    .SelectMany(transitionId =>
                        package.EntrancesAndExits.Where(transition =>
                            string.Equals(transition.TransitionId, transitionId,
                                StringComparison.Ordinal)))
                    .Select(transition => (transition.X, transition.Y))
                    .Distinct()
                    .ToArray();
                if (entrances.Length == 1)
                {
                    entrance = new ArenaPoint2(
                        ArenaCoordinateBridgeV01
                            .CanonicalCellCenterToArenaUnits(entrances[0].X),
                        ArenaCoordinateBridgeV01
                            .CanonicalCellCenterToArenaUnits(entrances[0].Y));
                }
            }
            // When the parent map has no runtime state, TryGetValue leaves parentSemanticState at
            // its default, and that value is passed on as is.
            runtime.Maps.TryGetValue(interior.ParentMapId,
                out var parentSemanticState);
            PlayableController.BindCitizenDirectionsParentContext(
                MapLoader.CurrentMapId, package, entrance,
                parentSemanticState);
        }

        /// <summary>
        /// An entrant counts only when it belongs to the operator controller's canonical player
        /// hierarchy.
        /// </summary>
        public bool IsWildernessGateEntrant(Collider entrant) =>
            entrant != null && OperatorController != null &&
            ArenaMapTransitionRuntimeV01.IsOwnedByCanonicalPlayerHierarchy(
                OperatorController.transform, entrant);

        /// <summary>
        /// Returns true only when the transition coroutine was started. The guard rejects null
        /// inputs, a transition already running, any open panel, any screen other than Playing, and
        /// foreign entrants. It also rejects gates that do not belong to the currently loaded map,
        /// level and generated root, so gate objects left from an earlier map cannot fire.
        /// </summary>
        public bool TryActivateWildernessGate(
            ArenaWildernessGateRuntimeV01 gate, Collider entrant)
        {
            if (gate == null || entrant == null ||
                transitionInProgress || game == null ||
                MapLoader?.CurrentGenerator?.GeneratedRoot == null ||
                PlayableController == null || OperatorController == null ||
                ScreenState != ArenaGameStartScreenV01.Playing ||
                activePanel.Length != 0 ||
                !IsWildernessGateEntrant(entrant) ||
                !string.Equals(gate.MapId, MapLoader.CurrentMapId,
                    StringComparison.Ordinal) ||
                !string.Equals(gate.LevelId, MapLoader.CurrentLevelId,
                    StringComparison.Ordinal) ||
                !gate.transform.IsChildOf(
                    MapLoader.CurrentGenerator.GeneratedRoot))
            {
                return false;
            }
            // The current map counts as wilderness exactly when its id parses as a wilderness id.
            // Exit gates may fire only in wilderness and entry gates only in settlements; for
            // example, a parsed wilderness id with an entry gate returns false.
            var currentIsWilderness =
                ArenaWildernessProductRuntimeV01.TryParseMapId(
                    MapLoader.CurrentMapId, out var semanticId, out _, out _);
            if (currentIsWilderness !=
                (gate.Direction ==
                    ArenaWildernessGateDirectionV01.WildernessExit))
            {
                return false;
            }
            // The trace is begun before any preparation, so stage passes and failures are recorded
            // against this route.
            ArenaWildernessTransitionTraceV01.Begin(
                MapLoader.CurrentMapId, game.Universal.WorldMap.CurrentLocationId,
                gate.Direction.ToString());
            ArenaWildernessTransitionTraceV01.Enter("01 ROUTE_INTERACTION");
            ArenaWildernessTransitionTraceV01.Pass("01 ROUTE_INTERACTION");
            // Only the settlement side needs destination preparation; a wilderness exit proceeds
            // straight to the transition.
            if (!currentIsWilderness &&
                !TryPrepareSettlementGateDestination(
                    gate, out var settlementGateDestinationMapId))
            {
                // The PREPARING THE WILDERNESS status is the marker set when preparation is still
                // pending, and in that case the activation is kept for retry. Any other failure
                // drops a previously pending activation.
                if (string.Equals(Status,
                        "PREPARING THE WILDERNESS",
                        StringComparison.Ordinal))
                {
                    RememberPendingSettlementGateActivation(
                        gate, entrant, settlementGateDestinationMapId);
                }
                else
                {
                    ClearPendingSettlementGateActivation();
                }
                return false;
            }
            ClearPendingSettlementGateActivation();
            // The flag is set before the coroutine starts, so the guard above rejects re-entry.
            // Simulation is then paused, input is blocked at the boundary, and the attack input
            // edge is given the attack state held at this moment.
            transitionInProgress = true;
            ApplyProductSimulationPause(true);
            gameplayInputState = ArenaGameplayInputStateV03.BoundaryBlocked;
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ScreenState = ArenaGameStartScreenV01.TransitioningMap;
            Status = gate.Direction ==
                ArenaWildernessGateDirectionV01.WildernessEntry
                ? "ENTERING THE WILDERNESS" : "RETURNING TO THE SETTLEMENT";
            // Session and character ids are captured now, so the coroutine can detect a change
            // after its first frame.
            StartCoroutine(ActivateWildernessGate(
                gate, activeSessionId, activeCharacterId));
            return true;
        }

        /// <summary>
        /// Plans the wilderness window from the gate's source cell and the player position, queues
        /// a priority prewarm and advances prewarming once. Returns true only when the prepared
        /// runtime for that window is cached. destinationMapId is set as soon as the plan exists,
        /// so the caller can remember it on a pending false; it stays empty when the method fails
        /// earlier.
        /// </summary>
        bool TryPrepareSettlementGateDestination(
            ArenaWildernessGateRuntimeV01 gate,
            out string destinationMapId)
        {
            destinationMapId = "";
            if (game == null) return false;
            var package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package == null) return false;
            if (PlayableController == null) return false;
            try
            {
                ArenaWildernessTransitionTraceV01.Enter(
                    "02 SOURCE_LOCATION_RESOLUTION");
                var source = travelLocations.Require(
                    game.Universal.WorldMap.CurrentLocationId);
                ArenaWildernessTransitionTraceV01.Pass(
                    "02 SOURCE_LOCATION_RESOLUTION");
                var position = PlayableController.PlayerPoint();
                ArenaWildernessTransitionTraceV01.Enter(
                    "03 EXIT_OR_RETURN_PLAN");
                var plan = ArenaWildernessProductRuntimeV01
                    .PlanSettlementExit(
                        package, gate.LevelId, gate.SourceX, gate.SourceY,
                        new ArenaMapPositionV01(position.X, position.Y));
                ArenaWildernessTransitionTraceV01.BindDestination(
                    source.LocationId, plan.WindowBlockX, plan.WindowBlockY);
                ArenaWildernessTransitionTraceV01.Pass(
                    "03 EXIT_OR_RETURN_PLAN");
                var destination = ArenaWildernessProductRuntimeV01.BuildMapId(
                    source.LocationId, plan.WindowBlockX, plan.WindowBlockY);
                destinationMapId = destination;
                ArenaWildernessTransitionTraceV01.Enter(
                    "04 SOURCE_SESSION_VALIDATION");
                TryQueueWildernessWindowPrewarm(
                    source.LocationId, plan.WindowBlockX,
                    plan.WindowBlockY, priority: true);
                // Prewarming is advanced synchronously, so a quick preparation can finish within
                // this same call.
                AdvanceWildernessPrewarm();
                // A recorded prewarm failure for this destination is rethrown, wrapped with the
                // destination id, and reaches the catch below.
                if (wildernessPrewarmFailures.TryGetValue(
                        destination, out var prewarmException))
                {
                    throw new InvalidOperationException(
                        "WILDERNESS_WINDOW_PREPARATION_FAILED:" + destination,
                        prewarmException);
                }
                // When the compiled window is already cached, runtime preparation is started from
                // it. Trace stages 04 and 05 are marked passed with no work between them.
                if (TryGetCachedWildernessWindow(
                        destination, out var preparedWindow))
                {
                    ArenaWildernessTransitionTraceV01.Pass(
                        "04 SOURCE_SESSION_VALIDATION");
                    ArenaWildernessTransitionTraceV01.Enter(
                        "05 WINDOW_PRODUCT_COMPILE");
                    ArenaWildernessTransitionTraceV01.Pass(
                        "05 WINDOW_PRODUCT_COMPILE");
                    StartWildernessRuntimePreparation(preparedWindow);
                }
                // Until the destination appears in the prepared cache, the status holds the
                // pending marker that TryActivateWildernessGate checks.
                if (!wildernessRuntimePreparedCache.ContainsKey(destination))
                {
                    Status = "PREPARING THE WILDERNESS";
                    return false;
                }
                TouchPreparedWildernessRuntime(destination);
                return true;
            }
            catch (Exception exception)
            {
                ArenaWildernessTransitionTraceV01.Fail(
                    exception, false, true,
                    "WILDERNESS_PREPARATION");
                var failure = "WILDERNESS PREPARATION FAILED: " +
                    exception.Message;
                // The log message is added only when the status text changes, so repeated attempts
                // against the same failure do not flood the log. The status itself is updated
                // every time.
                if (!string.Equals(Status, failure, StringComparison.Ordinal))
                {
                    AddMessage("That route cannot be entered.");
                }
                Status = failure;
                return false;
            }
        }

        /// <summary>
        /// Ignored when the destination id is empty, which happens when preparation failed before a
        /// plan existed. Map, level, session and character are stored so a retry can confirm
        /// nothing has moved on.
        /// </summary>
        void RememberPendingSettlementGateActivation(
            ArenaWildernessGateRuntimeV01 gate, Collider entrant,
            string destinationMapId)
        {
            if (string.IsNullOrWhiteSpace(destinationMapId))
            {
                return;
            }
            pendingSettlementGate = gate;
            pendingSettlementGateEntrant = entrant;
            pendingSettlementGateMapId = gate.MapId;
            pendingSettlementGateLevelId = gate.LevelId;
            pendingSettlementGateDestinationMapId = destinationMapId;
            pendingSettlementGateSessionId = activeSessionId;
            pendingSettlementGateCharacterId = activeCharacterId;
        }

        /// <summary>
        /// Retries a remembered settlement gate activation. It uses the same guards as activation
        /// plus equality of session, map and level with the stored values, and any mismatch drops
        /// the pending activation.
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
                PlayableController == null ||
                OperatorController == null ||
                ScreenState != ArenaGameStartScreenV01.Playing ||
                activePanel.Length != 0 ||
                !session.IsCurrent(
                    pendingSettlementGateSessionId,
                    pendingSettlementGateCharacterId) ||
                !string.Equals(MapLoader.CurrentMapId,
                    pendingSettlementGateMapId,
                    StringComparison.Ordinal) ||
                !string.Equals(MapLoader.CurrentLevelId,
                    pendingSettlementGateLevelId,
                    StringComparison.Ordinal) ||
                !string.Equals(gate.MapId, pendingSettlementGateMapId,
                    StringComparison.Ordinal) ||
                !string.Equals(gate.LevelId, pendingSettlementGateLevelId,
                    StringComparison.Ordinal) ||
                !gate.transform.IsChildOf(
                    MapLoader.CurrentGenerator.GeneratedRoot) ||
                !IsWildernessGateEntrant(entrant))
            {
                ClearPendingSettlementGateActivation();
                return;
            }
            // The entrant must still be within 1.9300001 units of the gate trigger, measured from
            // the entrant's bounds center to the trigger's closest point. Example: at 2.0 units
            // away, or with no collider on the gate, the pending activation is dropped.
            var trigger = gate.GetComponent<Collider>();
            if (trigger == null ||
                Vector3.Distance(entrant.bounds.center,
                    trigger.ClosestPoint(entrant.bounds.center)) >
                1.9300001f)
            {
                ClearPendingSettlementGateActivation();
                return;
            }
            // A preparation failure for the remembered destination drops the activation and
            // reports it once.
            if (wildernessPrewarmFailures.TryGetValue(
                    pendingSettlementGateDestinationMapId,
                    out var exception))
            {
                ClearPendingSettlementGateActivation();
                Status = "WILDERNESS PREPARATION FAILED: " +
                    exception.Message;
                AddMessage("That route cannot be entered.");
                return;
            }
            // Not ready yet: the activation stays pending for a later call.
            if (!wildernessRuntimePreparedCache.ContainsKey(
                    pendingSettlementGateDestinationMapId))
            {
                return;
            }
            // Pending state is cleared before the gate is triggered again through its own
            // interaction entry point.
            ClearPendingSettlementGateActivation();
            gate.TryActivateFromInteraction(entrant);
        }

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
        /// Flattens nested enumerators with an explicit stack. A yielded IEnumerator is pushed and
        /// runs to completion before its parent resumes; any other yielded value is passed through
        /// to the caller. Exceptions from MoveNext or Dispose are stored in failure.Error and stop
        /// iteration instead of propagating.
        /// </summary>
        static IEnumerator RunWildernessTransitionCoroutine(
            IEnumerator root, ArenaCoroutineFailureV01 failure)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }
            if (failure == null)
            {
                throw new ArgumentNullException(nameof(failure));
            }
            var stack = new Stack<IEnumerator>();
            stack.Push(root);
            try
            {
                // The loop ends as soon as any error has been recorded.
                while (stack.Count > 0 && failure.Error == null)
                {
                    var enumerator = stack.Peek();
                    var hasNext = false;
                    object current = null;
                    try
                    {
                        hasNext = enumerator.MoveNext();
                        if (hasNext) current = enumerator.Current;
                    }
                    catch (Exception exception)
                    {
                        failure.Error = exception;
                    }
                    if (failure.Error != null) break;
                    // A finished enumerator is disposed and popped, so the parent's next MoveNext
                    // continues after the point where it yielded the nested one.
                    if (!hasNext)
                    {
                        try
                        {
                            if (enumerator is IDisposable disposable)
                            {
                                disposable.Dispose();
                            }
                        }
                        catch (Exception exception)
                        {
                            failure.Error = exception;
                        }
                        stack.Pop();
                        continue;
                    }
                    if (current is IEnumerator nested)
                    {
                        stack.Push(nested);
                        continue;
                    }
                    yield return current;
                }
            }
            finally
            {
                // Disposes whatever is still on the stack, innermost first, after an error or when
                // the outer iteration is abandoned. A dispose error is recorded only when no
                // earlier error exists, so the first failure is kept.
                while (stack.Count > 0)
                {
                    var enumerator = stack.Pop();
                    try
                    {
                        (enumerator as IDisposable)?.Dispose();
                    }
                    catch (Exception exception)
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
        /// Waits one frame before acting. It then ends without changes, apart from its finally
        /// block, if the session changed or a required component is gone.
        /// </summary>
        IEnumerator ActivateWildernessGate(
            ArenaWildernessGateRuntimeV01 gate,
            long expectedSession, long expectedCharacter)
        {
            yield return null;
            var failure = new ArenaCoroutineFailureV01();
            try
            {
                if (!session.IsCurrent(expectedSession, expectedCharacter) ||
                    game == null || MapLoader == null ||
                    PlayableController == null || OperatorController == null)
                {
                    yield break;
                }
                if (gate.Direction ==
                    ArenaWildernessGateDirectionV01.WildernessEntry)
                {
                    // Obtaining the enumerator is wrapped so that an exception from this call is
                    // captured the same way as one raised while the enumerator runs.
                    IEnumerator activation = null;
                    try
                    {
                        activation = ActivateSettlementToWilderness(gate);
                    }
                    catch (Exception exception) { failure.Error = exception; }
                    if (activation != null && failure.Error == null)
                    {
                        // Yielding the wrapper IEnumerator makes Unity run it as a nested
                        // coroutine, and this method resumes when it finishes.
                        yield return RunWildernessTransitionCoroutine(
                            activation, failure);
                    }
                }
                else
                {
                    // Returning to the settlement runs synchronously inside this frame.
                    try
                    {
                        ActivateWildernessToSettlement(gate);
                    }
                    catch (Exception exception) { failure.Error = exception; }
                }
                // The post-transition steps run only after a successful transition: departed-map
                // text is cleared, the accepted transition counter is advanced, player projection
                // and canonical state are synchronized, and then the map boundary is committed.
                if (failure.Error == null)
                {
                    try
                    {
                        ClearDepartedMapDescriptiveText();
                        acceptedTransitionSequence++;
                        PlayableController.SynchronizePlayerTransformProjection();
                        SynchronizeCanonicalPlayerState();
                        CommitCurrentMapTransitionBoundary();
                    }
                    catch (Exception exception) { failure.Error = exception; }
                }
                // A failure from any stage is reported once, through both the status line and the
                // message log.
                if (failure.Error != null)
                {
                    Status = "WILDERNESS TRANSITION FAILED: " +
                             failure.Error.Message;
                    AddMessage("That route cannot be entered.");
                }
            }
            finally
            {
                // transitionInProgress is cleared even after an early exit or an error. Screen
                // state, panel, dialogue context, viewport and pause are restored only while the
                // same session and character are current, so a newer session is left untouched.
                transitionInProgress = false;
                if (session.IsCurrent(expectedSession, expectedCharacter) &&
                    game != null)
                {
                    ScreenState = ArenaGameStartScreenV01.Playing;
                    activePanel = "";
                    RefreshCitizenDialogueContext();
                    ApplyClassicWorldViewport(true);
                    ApplyProductSimulationPause(false);
                }
            }
        }
    }
}
