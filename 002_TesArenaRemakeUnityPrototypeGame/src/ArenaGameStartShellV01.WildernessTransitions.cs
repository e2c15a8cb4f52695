/*
 * Moves the player out of a settlement into a wilderness window, back from a window to its
 * settlement, and between neighbouring windows as the player crosses a window edge. Settlement
 * exits and window shifts only commit a window that is already cached and has a prepared runtime;
 * a window that isn't ready leads to a throw or a false return, not a wait. Each commit writes an
 * ArenaMapReturnContextV01 keyed by the new window's map id, and window shifts copy it forward so
 * the return path can find the settlement again. Shifts pause the simulation and set
 * transitionInProgress, and a finally block always clears that flag. Window compilation state is
 * resolved per location and cached in wildernessCompileAuthority.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01
    {
        /// <summary>
        /// Coroutine for leaving a settlement through a wilderness gate. Everything up to the
        /// single yield runs in the first step; the stability check runs one frame later. Any
        /// failed precondition throws instead of waiting, so the destination window must already be
        /// cached and prepared when this starts.
        /// </summary>
        private IEnumerator ActivateSettlementToWilderness(ArenaWildernessGateRuntimeV01 gate)
        {
            // The settlement package comes from the generator that is currently loaded; it is null
            // when game, the loader or the generator is missing, and that counts as a failed
            // precondition below.
            ArenaNormalizedMapPackage settlementPackage = game != null ? MapLoader?.CurrentGenerator?.LoadedPackage : null;
            if (settlementPackage == null || PlayableController == null || OperatorController == null)
            {
                throw new InvalidOperationException("WILDERNESS_SETTLEMENT_ENTRY_STATE_REQUIRED");
            }

            // The current world location must be a real, non-bootstrap location whose destination
            // map is the map now loaded, so the gate belongs to the settlement being left.
            ArenaWorldLocationDefinitionV02 location = travelLocations.Require(game.Universal.WorldMap.CurrentLocationId);
            if (location.IsBootstrapLocation || !string.Equals(location.DestinationMapId, MapLoader.CurrentMapId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("WILDERNESS_SETTLEMENT_LOCATION_IDENTITY_MISMATCH");
            }

            ArenaPoint2 playerPoint = PlayableController.PlayerPoint();
            ArenaMapPositionV01 sourcePosition = new ArenaMapPositionV01(playerPoint.X, playerPoint.Y);
            // The exit plan is built from the settlement package, the gate's level and source
            // cell, and the player's actual point, and gives the destination window block and the
            // boundary side used later for the heading.
            ArenaWildernessSettlementExitPlanV01 exitPlan = ArenaWildernessProductRuntimeV01.PlanSettlementExit(settlementPackage, gate.LevelId, gate.SourceX, gate.SourceY, sourcePosition);
            string destinationMapId = ArenaWildernessProductRuntimeV01.BuildMapId(location.LocationId, exitPlan.WindowBlockX, exitPlan.WindowBlockY);
            // This only queues a prewarm. The check below still needs both the cached window and
            // an entry in wildernessRuntimePreparedCache, and this method never waits for them.
            TryQueueWildernessWindowPrewarm(location.LocationId, exitPlan.WindowBlockX, exitPlan.WindowBlockY, true);

            ArenaWildernessRuntimeWindowV01 window;
            if (!TryGetCachedWildernessWindow(destinationMapId, out window) || !wildernessRuntimePreparedCache.ContainsKey(destinationMapId))
            {
                throw new InvalidOperationException("WILDERNESS_GATE_DESTINATION_NOT_PREPARED");
            }

            // The arrival cell and point are resolved against the destination window's own
            // package, so they are in window coordinates and not settlement coordinates.
            ArenaWildernessGateArrivalV01 arrival = ArenaWildernessProductRuntimeV01.ResolveSettlementExitArrival(window.Package, exitPlan);
            ArenaWildernessTransitionTraceV01.Enter("11 ARRIVAL_RESOLUTION");
            ArenaWildernessTransitionTraceV01.Pass("11 ARRIVAL_RESOLUTION");

            // The mask keeps the low nine bits, so facing is always in 0..511; for example, 515
            // becomes 3.
            int facing = game.Dungeon.Player.FacingHeading & 511;
            ArenaWorldRuntimeStateV01 world = game.Universal.WorldRuntime;
            string sourceMapId = MapLoader.CurrentMapId;
            string sourceLevelId = MapLoader.CurrentLevelId;
            // The settlement's current state is captured into the world runtime before the commit
            // replaces the loaded map.
            MapLoader.CaptureCurrentState(world);
            // Whether the window has been entered before is read before the commit, because the
            // commit may add the window to world.Maps.
            bool alreadyVisited = world.Maps.ContainsKey(window.MapId);
            ArenaProductionMapLoadRequestV01 request = new ArenaProductionMapLoadRequestV01(
                window.MapId,
                window.LocationId,
                window.LevelId,
                arrival.ArrivalCellId,
                window.PackageSha256,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                alreadyVisited,
                true,
                arrival.ArrivalPoint,
                null);
            // A missing prepared runtime throws here, before the commit, so the loader still holds
            // the settlement.
            ArenaPreparedProductionMapUnityV01 prepared = TakePreparedWildernessRuntime(window.MapId)
                ?? throw new InvalidOperationException("WILDERNESS_PREPARED_RUNTIME_NOT_AVAILABLE");
            // A failing commit throws before the return context is written, so no return context
            // can point at a window that never loaded.
            RequireWildernessLoadResult(MapLoader.CommitPreparedPackage(prepared, world, request), window.MapId);
            ArenaWildernessTransitionTraceV01.Enter("12 DESTINATION_COMMIT");
            ArenaWildernessTransitionTraceV01.Pass("12 DESTINATION_COMMIT");

            // The return context is keyed by the window's map id. ActivateWildernessToSettlement
            // looks it up by the gate's map id, and ActivateWildernessWindowShift copies it onto
            // each later window, so the settlement map, level, gate, position and facing stay
            // reachable.
            world.ReturnContextByDestinationMapId[window.MapId] = new ArenaMapReturnContextV01
            {
                DestinationMapId = window.MapId,
                SourceMapId = sourceMapId,
                SourceLocationId = location.LocationId,
                SourceLevelId = sourceLevelId,
                SourceTransitionId = gate.GateId,
                SourcePosition = sourcePosition,
                SourceFacing = facing,
                GameSessionGenerationId = activeSessionId,
                WorldGenerationId = session.WorldInstanceGenerationId
            };
            world.Validate();
            ArenaWildernessTransitionTraceV01.Enter("14 RETURN_CONTEXT_COMMIT");
            ArenaWildernessTransitionTraceV01.Pass("14 RETURN_CONTEXT_COMMIT");

            // The traversal sample fields describe the new window: a heading taken from the
            // boundary side that was crossed, the map id, and the arrival point. The valid flag is
            // set last.
            wildernessTraversalHeading = WildernessBoundaryDirection(exitPlan.BoundarySide);
            wildernessTraversalSampleMapId = window.MapId;
            wildernessTraversalSamplePoint = new ArenaPoint2(arrival.ArrivalPoint.X, arrival.ArrivalPoint.Y);
            wildernessTraversalSamplePointValid = true;
            // The facing captured before the commit is passed on, so the player keeps the heading
            // they had in the settlement.
            CompleteWildernessLoad(window.MapId, facing, "WILDERNESS ENTRY — " + location.SourceName);
            ArenaWildernessTransitionTraceV01.Enter("13 STREAMING_RUNTIME_BIND");
            ArenaWildernessTransitionTraceV01.Pass("13 STREAMING_RUNTIME_BIND");
            ArenaWildernessTransitionTraceV01.Enter("15 NEIGHBOR_PREWARM");
            QueueWildernessPrewarmCandidates();
            ArenaWildernessTransitionTraceV01.Pass("15 NEIGHBOR_PREWARM");

            // Waits one frame, and then checks that nothing in between has moved the loader or the
            // world off the committed window.
            yield return null;

            // Both the loader and the world runtime must still report the window; if either does
            // not, the step throws with the window's map id.
            if (!string.Equals(MapLoader.CurrentMapId, window.MapId, StringComparison.Ordinal)
                || !string.Equals(world.CurrentMapId, window.MapId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("WILDERNESS_POST_COMMIT_STABILITY_FAILED:" + window.MapId);
            }
            ArenaWildernessTransitionTraceV01.Enter("16 POST_COMMIT_STABILITY");
            ArenaWildernessTransitionTraceV01.Pass("16 POST_COMMIT_STABILITY");
            ArenaWildernessTransitionTraceV01.Complete();
        }

        /// <summary>
        /// Returns synchronously from a wilderness window to its settlement. When a return context
        /// exists for the gate's map, the settlement is reloaded at the recorded level and
        /// position; otherwise ActivateUnvisitedWildernessSettlement works out the settlement from
        /// the window id and checks its gates.
        /// </summary>
        private void ActivateWildernessToSettlement(ArenaWildernessGateRuntimeV01 gate)
        {
            if (game == null || MapLoader == null || OperatorController == null)
            {
                throw new InvalidOperationException("WILDERNESS_RETURN_STATE_REQUIRED");
            }

            ArenaWorldRuntimeStateV01 world = game.Universal.WorldRuntime;
            ArenaMapReturnContextV01 returnContext;
            // A window with no recorded return context goes to the fallback path, which reloads
            // the settlement at its arrival anchor instead of at a recorded position.
            if (!world.ReturnContextByDestinationMapId.TryGetValue(gate.MapId, out returnContext))
            {
                ActivateUnvisitedWildernessSettlement(gate, world);
                return;
            }

            // The context is checked against the gate's map id and the world before any of its
            // fields are used for the reload.
            returnContext.Validate(gate.MapId, world);
            ArenaPersistentMapStateV01 sourceState;
            // A settlement with no persistent state yet gets a null sourceState, and the cell id
            // is then resolved from the package alone.
            if (!world.Maps.TryGetValue(returnContext.SourceMapId, out sourceState))
            {
                sourceState = null;
            }
            string cellId = CellIdAt(
                MapLoader.RequireRegisteredMapPackage(returnContext.SourceMapId, world),
                returnContext.SourceLevelId,
                returnContext.SourcePosition,
                sourceState);
            int facing = game.Dungeon.Player.FacingHeading & 511;
            // The settlement is reloaded at the recorded level, the cell worked out above and the
            // recorded position, using a fresh map generation id.
            ArenaProductionMapLoadResultUnityV01 result = MapLoader.LoadRegisteredMap(
                world,
                returnContext.SourceMapId,
                returnContext.SourceLevelId,
                cellId,
                returnContext.SourcePosition,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                true,
                true,
                true,
                null,
                null);
            // The load counts as a success only with a "PASS" result, the expected map id and zero
            // unload residue; anything else throws.
            if (!string.Equals(result.Result, "PASS", StringComparison.Ordinal)
                || !string.Equals(result.MapId, returnContext.SourceMapId, StringComparison.Ordinal)
                || result.UnloadResidueCount != 0)
            {
                throw new InvalidOperationException("WILDERNESS_SETTLEMENT_RETURN_LOAD_FAILED");
            }

            // The current location is changed only after a load has been accepted, so a failed
            // return leaves the world's location as it was.
            game.Universal.WorldMap.CurrentLocationId = returnContext.SourceLocationId;
            CompleteWildernessLoad(returnContext.SourceMapId, facing, "SETTLEMENT RETURN — " + travelLocations.Require(returnContext.SourceLocationId).SourceName);
        }

        /// <summary>
        /// Fallback return path. It parses the gate's map id into a location and window block, maps
        /// the gate's window cell back onto the settlement grid, and requires a settlement-gate
        /// wall at that cell on the starting level before it loads the settlement at its arrival
        /// anchor.
        /// </summary>
        private void ActivateUnvisitedWildernessSettlement(ArenaWildernessGateRuntimeV01 gate, ArenaWorldRuntimeStateV01 world)
        {
            string locationId;
            int blockX;
            int blockY;
            // The parsed location must match the world's current location, so a gate from another
            // location's window is rejected.
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(gate.MapId, out locationId, out blockX, out blockY)
                || !string.Equals(world.CurrentLocationId, locationId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("WILDERNESS_SETTLEMENT_RETURN_IDENTITY_INVALID");
            }

            ArenaWorldLocationDefinitionV02 location = travelLocations.Require(locationId);
            ArenaNormalizedMapPackage settlementPackage = MapLoader.RequireRegisteredMapPackage(location.DestinationMapId, world);
            int blockSize = WildernessSeamArrivalInsetArenaUnits;
            // The offset scales with the block's distance from 31. For example, with blockX 33,
            // SourceX 100 and a block size of 10, gateX = 100 + 2 * 10 = 120. checked makes an
            // overflow throw OverflowException instead of wrapping.
            int gateX = checked(gate.SourceX + (blockX - 31) * blockSize);
            int gateY = checked(gate.SourceY + (blockY - 31) * blockSize);
            // Single throws unless exactly one level is marked as the starting level.
            string townLevel = settlementPackage.Levels.Single(level => level.IsStartingLevel).LevelId;
            // Collects, by ordinal id, the surface bindings on the town level whose source asset
            // is a settlement gate.
            HashSet<string> sourceGateBindings = settlementPackage.SurfaceBindings
                .Where(binding => string.Equals(binding.LevelId, townLevel, StringComparison.Ordinal)
                    && ArenaWildernessProductRuntimeV01.IsSettlementGateAssetId(binding.SourceAssetId))
                .Select(binding => binding.SurfaceBindingId)
                .ToHashSet(StringComparer.Ordinal);
            // At least one wall on the town level at (gateX, gateY) must use one of those gate
            // bindings; otherwise the window is not treated as belonging to this settlement.
            if (!settlementPackage.WallDescriptors.Any(wall => wall.LevelId == townLevel
                && wall.X == gateX
                && wall.Y == gateY
                && sourceGateBindings.Contains(wall.SurfaceBindingId)))
            {
                throw new InvalidOperationException("WILDERNESS_PARENT_SETTLEMENT_GATE_NOT_BOUND");
            }

            int facing = game.Dungeon.Player.FacingHeading & 511;
            // With no recorded position, the settlement loads with a null level and position at
            // the location's arrival anchor, and the visited flag comes from whether world.Maps
            // already holds it.
            ArenaProductionMapLoadResultUnityV01 result = MapLoader.LoadRegisteredMap(
                world,
                location.DestinationMapId,
                null,
                location.ArrivalAnchorId,
                null,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                world.Maps.ContainsKey(location.DestinationMapId),
                true,
                true,
                null,
                null);
            if (!string.Equals(result.Result, "PASS", StringComparison.Ordinal)
                || !string.Equals(result.MapId, location.DestinationMapId, StringComparison.Ordinal)
                || result.UnloadResidueCount != 0)
            {
                throw new InvalidOperationException("WILDERNESS_SETTLEMENT_RETURN_LOAD_FAILED");
            }

            game.Universal.WorldMap.CurrentLocationId = locationId;
            CompleteWildernessLoad(location.DestinationMapId, facing, "SETTLEMENT RETURN — " + location.SourceName);
        }

        /// <summary>
        /// Starts a shift to the neighbouring window when the player's position calls for one.
        /// Returns false, with no state change, if a transition is already running, a component is
        /// missing, the current map is not a wilderness window, or no shift is planned. It also
        /// returns false, setting only the status text, while preparation has failed or is
        /// unfinished.
        /// </summary>
        private bool TryBeginWildernessWindowShift()
        {
            ArenaWildernessWindowShiftV01 shift;
            if (transitionInProgress
                || game == null
                || MapLoader == null
                || PlayableController == null
                || OperatorController == null
                || !ArenaWildernessProductRuntimeV01.TryParseMapId(MapLoader.CurrentMapId, out _, out _, out _)
                || !ArenaWildernessProductRuntimeV01.TryPlanWindowShift(
                    MapLoader.CurrentMapId,
                    new ArenaMapPositionV01(PlayableController.PlayerPoint().X, PlayableController.PlayerPoint().Y),
                    out shift))
            {
                return false;
            }

            // Queues the destination, then advances the prewarm once, so a failure recorded in
            // that step is seen just below.
            TryQueueWildernessWindowPrewarm(shift.LocationId, shift.DestinationBlockX, shift.DestinationBlockY, true);
            AdvanceWildernessPrewarm();
            Exception failure;
            if (wildernessPrewarmFailures.TryGetValue(shift.DestinationMapId, out failure))
            {
                Status = "WILDERNESS PREPARATION FAILED: " + failure.Message;
                return false;
            }

            ArenaWildernessRuntimeWindowV01 window;
            // Runtime preparation can start only once the window itself is cached; the
            // prepared-cache check that follows decides whether the shift goes ahead.
            if (TryGetCachedWildernessWindow(shift.DestinationMapId, out window))
            {
                StartWildernessRuntimePreparation(window);
            }
            if (!wildernessRuntimePreparedCache.ContainsKey(shift.DestinationMapId))
            {
                Status = "PREPARING THE WILDERNESS";
                return false;
            }

            TouchPreparedWildernessRuntime(shift.DestinationMapId);
            // Setting transitionInProgress makes the first guard above reject further calls until
            // the coroutine's finally clears it.
            transitionInProgress = true;
            ApplyProductSimulationPause(true);
            gameplayInputState = ArenaGameplayInputStateV03.TransitionBoundary;
            attackInputEdge.EnterBoundary(AttackInputHeld());
            Status = "PREPARING THE WILDERNESS";
            // The session and character ids are captured now, so the coroutine can tell whether
            // the session changed while it ran.
            StartCoroutine(ActivateWildernessWindowShift(shift, activeSessionId, activeCharacterId));
            return true;
        }

        /// <summary>
        /// Clamps the wrapped arrival only on each axis that changed block, and toward the side the
        /// player came from. For example, moving to a higher X block with wrapped X 100 gives 4160,
        /// and moving to a lower X block with wrapped X 16000 gives 12224. An axis whose block is
        /// unchanged keeps its wrapped value.
        /// </summary>
        public static ArenaMapPositionV01 CollisionSafeWildernessArrival(ArenaWildernessWindowShiftV01 shift)
        {
            if (shift == null)
            {
                throw new ArgumentNullException("shift");
            }

            int lowerSafeEdge = 4160;
            int upperSafeEdge = 12224;
            int x = shift.WrappedPosition.X;
            int y = shift.WrappedPosition.Y;
            if (shift.DestinationBlockX > shift.SourceBlockX)
            {
                x = Math.Max(x, lowerSafeEdge);
            }
            else if (shift.DestinationBlockX < shift.SourceBlockX)
            {
                x = Math.Min(x, upperSafeEdge);
            }
            if (shift.DestinationBlockY > shift.SourceBlockY)
            {
                y = Math.Max(y, lowerSafeEdge);
            }
            else if (shift.DestinationBlockY < shift.SourceBlockY)
            {
                y = Math.Min(y, upperSafeEdge);
            }
            return new ArenaMapPositionV01(x, y);
        }

        /// <summary>
        /// Runs the committed window shift. The body has no yield return, so StartCoroutine runs it
        /// to completion in one call. Exceptions are stored in failure rather than thrown, so one
        /// failure path reports them, and the finally block always clears transitionInProgress.
        /// </summary>
        private IEnumerator ActivateWildernessWindowShift(ArenaWildernessWindowShiftV01 shift, long expectedSession, long expectedCharacter)
        {
            ArenaPoint2? departurePosition = null;
            Exception failure = null;
            ArenaWorldRuntimeStateV01 world = null;
            ArenaMapReturnContextV01 returnContext = null;
            ArenaWildernessRuntimeWindowV01 window = null;
            int facing = 0;

            // Checked before each major step: the session and character must still be the ones
            // captured when the shift started, and every runtime component must still exist.
            bool ShiftStillCurrent()
            {
                return session.IsCurrent(expectedSession, expectedCharacter)
                    && game != null
                    && MapLoader != null
                    && PlayableController != null
                    && OperatorController != null;
            }

            try
            {
                if (!ShiftStillCurrent())
                {
                    // A yield break here still runs the finally block, but because the session is
                    // no longer current, only transitionInProgress is reset.
                    yield break;
                }

                try
                {
                    world = game.Universal.WorldRuntime;
                    // A return context on the source window is validated so it can be copied onto
                    // the destination after the commit.
                    if (world.ReturnContextByDestinationMapId.TryGetValue(shift.SourceMapId, out returnContext))
                    {
                        returnContext.Validate(shift.SourceMapId, world);
                    }
                    facing = game.Dungeon.Player.FacingHeading & 511;
                    // The departure position is saved so the failure path can put the player back.
                    departurePosition = PlayableController.State.Player.Position;
                    TryQueueWildernessWindowPrewarm(shift.LocationId, shift.DestinationBlockX, shift.DestinationBlockY, true);
                }
                catch (Exception exception)
                {
                    failure = exception;
                }

                if (failure == null)
                {
                    try
                    {
                        if (!TryGetCachedWildernessWindow(shift.DestinationMapId, out window)
                            || !wildernessRuntimePreparedCache.ContainsKey(shift.DestinationMapId))
                        {
                            throw new InvalidOperationException("WILDERNESS_SHIFT_DESTINATION_NOT_PREPARED");
                        }
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                }

                if (!ShiftStillCurrent())
                {
                    yield break;
                }

                // Guards against a window or world left null without an exception being recorded.
                if (failure == null && (window == null || world == null))
                {
                    failure = new InvalidOperationException("WILDERNESS_WINDOW_PREPARATION_INCOMPLETE");
                }
                if (failure == null)
                {
                    Status = "TRAVERSING THE WILDERNESS";
                }

                if (!ShiftStillCurrent())
                {
                    yield break;
                }

                if (failure == null)
                {
                    try
                    {
                        // The player is moved to the clamped arrival before the commit, and both
                        // player records get the same point.
                        ArenaMapPositionV01 arrival = CollisionSafeWildernessArrival(shift);
                        PlayableController.State.Player.Position = new ArenaPoint2(arrival.X, arrival.Y);
                        game.Dungeon.Player.Position = PlayableController.State.Player.Position;
                        PlayableController.RestoreCanonicalPlayerTransformProjection();
                        // The wilderness windows are synchronized before the terrain view is read,
                        // so the cell id and the initial mutations reflect the current terrain
                        // state.
                        ArenaTerrainMagicRuntimeV01.SynchronizeWildernessWindows(world);
                        ArenaPersistentMapStateV01 terrainView = ArenaTerrainMagicRuntimeV01.WildernessTerrainView(world, window.MapId);
                        string cellId = CellIdAt(window.Package, window.LevelId, arrival, terrainView);
                        bool alreadyVisited = world.Maps.ContainsKey(window.MapId);
                        ArenaProductionMapLoadRequestV01 request = new ArenaProductionMapLoadRequestV01(
                            window.MapId,
                            window.LocationId,
                            window.LevelId,
                            cellId,
                            window.PackageSha256,
                            activeSessionId,
                            session.WorldInstanceGenerationId,
                            NextMapGenerationId(),
                            alreadyVisited,
                            true,
                            arrival,
                            null)
                        {
                            InitialTerrainMutations = (IReadOnlyDictionary<string, string>)(!alreadyVisited && terrainView.TerrainMutationByKey.Count != 0
                                ? terrainView.TerrainMutationByKey
                                : null)
                        };
                        ArenaPreparedProductionMapUnityV01 prepared = TakePreparedWildernessRuntime(window.MapId)
                            ?? throw new InvalidOperationException("WILDERNESS_PREPARED_RUNTIME_NOT_AVAILABLE");
                        RequireWildernessLoadResult(MapLoader.CommitPreparedPackage(prepared, world, request), window.MapId);
                        // Copying the context forward with the current session and world ids means
                        // that after any number of shifts, the latest window still leads back to
                        // the same settlement.
                        if (returnContext != null)
                        {
                            world.ReturnContextByDestinationMapId[window.MapId] = new ArenaMapReturnContextV01
                            {
                                DestinationMapId = window.MapId,
                                SourceMapId = returnContext.SourceMapId,
                                SourceLocationId = returnContext.SourceLocationId,
                                SourceLevelId = returnContext.SourceLevelId,
                                SourceTransitionId = returnContext.SourceTransitionId,
                                SourcePosition = returnContext.SourcePosition,
                                SourceFacing = returnContext.SourceFacing,
                                PreserveCurrentFacingOnReturn = returnContext.PreserveCurrentFacingOnReturn,
                                GameSessionGenerationId = activeSessionId,
                                WorldGenerationId = session.WorldInstanceGenerationId
                            };
                        }
                        world.Validate();
                        // The heading uses the per-axis sign of the block change; for example,
                        // source (31,31) to destination (32,31) gives (1,0).
                        wildernessTraversalHeading = PreferredWildernessRuntimeDirection(
                            new ArenaPoint2(arrival.X, arrival.Y),
                            new Vector2Int(
                                Math.Sign(shift.DestinationBlockX - shift.SourceBlockX),
                                Math.Sign(shift.DestinationBlockY - shift.SourceBlockY)));
                        wildernessTraversalSampleMapId = window.MapId;
                        wildernessTraversalSamplePoint = new ArenaPoint2(arrival.X, arrival.Y);
                        wildernessTraversalSamplePointValid = true;
                        // D2 pads the block numbers, so blocks 5 and 32 give "WILDERNESS WINDOW
                        // 05,32".
                        CompleteWildernessLoad(window.MapId, facing, string.Format("WILDERNESS WINDOW {0:D2},{1:D2}", window.WindowBlockX, window.WindowBlockY));
                        ClearDepartedMapDescriptiveText();
                        // The counter goes up only after a shift has committed and completed.
                        acceptedTransitionSequence++;
                        PlayableController.SynchronizePlayerTransformProjection();
                        SynchronizeCanonicalPlayerState();
                        CommitCurrentMapTransitionBoundary();
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                }

                if (failure != null)
                {
                    Status = "WILDERNESS TRAVERSAL FAILED: " + failure.Message;
                    AddMessage("The wilderness route is blocked.", ArenaPlayerMessageTypeV03.Warning, 0L, "SYSTEM", "PLAYER", null);
                    // The player is moved back only if a departure point was captured and the
                    // loader is still on the source window; after a successful commit the player
                    // is left where they are.
                    if (departurePosition.HasValue
                        && game != null
                        && MapLoader != null
                        && PlayableController != null
                        && string.Equals(MapLoader.CurrentMapId, shift.SourceMapId, StringComparison.Ordinal))
                    {
                        PlayableController.State.Player.Position = departurePosition.Value;
                        game.Dungeon.Player.Position = departurePosition.Value;
                        PlayableController.RestoreCanonicalPlayerTransformProjection();
                    }
                }
            }
            finally
            {
                // transitionInProgress is always cleared. The screen, panel and simulation pause
                // are restored only for the session that started the shift.
                transitionInProgress = false;
                if (session.IsCurrent(expectedSession, expectedCharacter) && game != null)
                {
                    ScreenState = ArenaGameStartScreenV01.Gameplay;
                    activePanel = "";
                    RefreshCitizenDialogueContext();
                    ApplyClassicWorldViewport(true);
                    ApplyProductSimulationPause(false);
                }
            }
        }

        /// <summary>
        /// Returns a cached window, or drives the prewarm synchronously until one is cached. A
        /// recorded failure for the map id, or no active prewarm task, throws with the map id;
        /// otherwise the active task is completed in place and the loop checks the cache again.
        /// </summary>
        private ArenaWildernessRuntimeWindowV01 RequireWildernessWindow(string locationId, int blockX, int blockY)
        {
            string mapId = ArenaWildernessProductRuntimeV01.BuildMapId(locationId, blockX, blockY);
            ArenaWildernessRuntimeWindowV01 window;
            if (TryGetCachedWildernessWindow(mapId, out window))
            {
                return window;
            }

            Exception failure;
            if (wildernessPrewarmFailures.TryGetValue(mapId, out failure))
            {
                throw new InvalidOperationException("WILDERNESS_WINDOW_PREPARATION_FAILED:" + mapId, failure);
            }

            TryQueueWildernessWindowPrewarm(locationId, blockX, blockY, true);
            while (!TryGetCachedWildernessWindow(mapId, out window))
            {
                AdvanceWildernessPrewarm();
                if (TryGetCachedWildernessWindow(mapId, out window))
                {
                    break;
                }
                if (wildernessPrewarmFailures.TryGetValue(mapId, out failure))
                {
                    throw new InvalidOperationException("WILDERNESS_WINDOW_PREPARATION_FAILED:" + mapId, failure);
                }
                if (activeWildernessPrewarmTask == null)
                {
                    throw new InvalidOperationException("WILDERNESS_WINDOW_PREPARATION_NOT_SCHEDULED:" + mapId);
                }
                CompleteActiveWildernessPrewarm(true);
            }
            return window ?? throw new InvalidOperationException("WILDERNESS_WINDOW_PREPARATION_INCOMPLETE:" + mapId);
        }

        /// <summary>
        /// Returns the compile authority for a location, reusing the cached one when its location
        /// matches, and still ensuring streaming for it. A different location builds a new
        /// authority, which replaces the cached one.
        /// </summary>
        private WildernessWindowCompileAuthority ResolveWildernessCompileAuthority(string locationId)
        {
            WildernessWindowCompileAuthority existing = wildernessCompileAuthority;
            if (existing != null && string.Equals(existing.LocationId, locationId, StringComparison.Ordinal))
            {
                EnsureWildernessContinuousStreaming(existing);
                return existing;
            }

            if (MapLoader == null || travelTerrain == null)
            {
                throw new InvalidOperationException("WILDERNESS_RUNTIME_AUTHORITY_REQUIRED");
            }

            ArenaWorldLocationDefinitionV02 location = travelLocations.Require(locationId);
            // The location must be active, non-bootstrap and have a registered destination map
            // before any window can be compiled for it.
            if (location.IsBootstrapLocation || !location.Active || !MapLoader.HasRegisteredMap(location.DestinationMapId))
            {
                throw new InvalidOperationException("WILDERNESS_LOCATION_NOT_PRODUCT_BOUND:" + locationId);
            }

            ArenaNormalizedMapPackage settlementPackage = null;
            // The loaded package is used only when the current map is the settlement and the
            // package's own identity matches it; otherwise the registered package is required.
            if (string.Equals(MapLoader.CurrentMapId, location.DestinationMapId, StringComparison.Ordinal))
            {
                ArenaNormalizedMapPackage loaded = MapLoader.CurrentGenerator?.LoadedPackage;
                if (loaded != null && string.Equals(loaded.Identity.MapId, location.DestinationMapId, StringComparison.Ordinal))
                {
                    settlementPackage = loaded;
                }
            }
            if (settlementPackage == null)
            {
                settlementPackage = MapLoader.RequireRegisteredMapPackage(location.DestinationMapId, null);
            }

            // The location's seed is used unless the DOS import resume state has a wilderness seed
            // for this same location, in which case that seed wins.
            uint seed = location.SourceSeed;
            ArenaDosImportResumeStateV01 resume = game?.Universal.DosImportResume;
            if (resume != null
                && resume.WildernessGeneratorSeed.HasValue
                && string.Equals(resume.LocationId, location.LocationId, StringComparison.Ordinal))
            {
                seed = resume.WildernessGeneratorSeed.Value;
            }

            WildernessWindowCompileAuthority authority = new WildernessWindowCompileAuthority(
                location.LocationId,
                seed,
                PrimaryMifName(settlementPackage),
                travelTerrain.TerrainFamilyAt(location.WorldX, location.WorldY),
                settlementPackage);
            wildernessCompileAuthority = authority;
            EnsureWildernessContinuousStreaming(authority);
            return authority;
        }
    }
}
