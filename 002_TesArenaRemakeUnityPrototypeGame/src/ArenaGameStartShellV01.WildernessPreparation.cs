/*
 * Prepares wilderness maps for a partial MonoBehaviour shell that starts the game and moves the
 * player between maps. It chooses which wilderness window a settlement exit near the player leads
 * to, prepares that window's package in batches, and keeps two LRU caches: one of prepared
 * packages, trimmed to one entry, and one of windows, trimmed to six. Those caches share
 * linked-list order lists with every eviction path, and evicted packages are handed back to the
 * map loader. It also records prewarm failures under an authority identity and clears all
 * wilderness state when a session resets. Map transition triggers are checked here before a
 * transition coroutine starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Returns "" when no package or generated root is loaded or no exit-wilderness gate
        /// exists. Otherwise it takes the gate nearest the player, steps one cell in from that
        /// gate's boundary side, and projects the exit into a window block whose coordinates,
        /// together with the location id, build the map id.
        /// </summary>
        private string ResolvePreferredSettlementWildernessRuntimeMapId(ArenaWorldLocationDefinitionV02 location, ArenaPoint2 point)
        {
            ArenaNormalizedMapPackage package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package is null || MapLoader.CurrentGenerator.GeneratedRoot == null)
            {
                return "";
            }
            // The gate list is rebuilt when the loaded map id changes or any cached gate has been
            // destroyed. Unity's overloaded == makes destroyed components compare equal to null.
            // The reset method sets the array to empty rather than null, so Any can run.
            if (!string.Equals(cachedSettlementWildernessGateMapId, MapLoader.CurrentMapId, StringComparison.Ordinal)
                || cachedSettlementWildernessGates.Any(value => value == null))
            {
                cachedSettlementWildernessGateMapId = MapLoader.CurrentMapId;
                // Passing true to GetComponentsInChildren also collects gates on inactive objects.
                cachedSettlementWildernessGates = MapLoader.CurrentGenerator.GeneratedRoot
                    .GetComponentsInChildren<ArenaWildernessGateRuntimeV01>(true)
                    .Where(value => value.Direction == ArenaWildernessGateDirectionV01.ExitWilderness)
                    .ToArray();
            }
            if (cachedSettlementWildernessGates.Length == 0)
            {
                return "";
            }
            int playerCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.X);
            int playerCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.Y);
            // Gates are ranked by Manhattan distance in cells, with ties broken by SourceY and
            // then SourceX. With the player at (10,5), gates at (12,5) and (9,6) both score 2, and
            // (12,5) wins because its Y is lower.
            ArenaWildernessGateRuntimeV01 gate = cachedSettlementWildernessGates
                .OrderBy(value => Math.Abs(value.SourceX - playerCellX) + Math.Abs(value.SourceY - playerCellY))
                .ThenBy(value => value.SourceY)
                .ThenBy(value => value.SourceX)
                .First();
            string first = ArenaWildernessProductRuntimeV01.ResolveBoundarySide(package, gate.LevelId, gate.SourceX, gate.SourceY);
            int targetCellX = gate.SourceX;
            int targetCellY = gate.SourceY;
            // Each side moves the target one cell the other way, for example side "W" with a gate
            // at (0,20) gives (1,20). Any other side string leaves the target on the gate cell.
            switch (first)
            {
                case "N": targetCellY += 1; break;
                case "E": targetCellX -= 1; break;
                case "S": targetCellY -= 1; break;
                case "W": targetCellX += 1; break;
            }
            var destination = new ArenaMapPositionV01(
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(targetCellX),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(targetCellY));
            var exit = ArenaWildernessProductRuntimeV01.ProjectSettlementExitSourceState(
                first, gate.SourceX, gate.SourceY, targetCellX, targetCellY, destination);
            return ArenaWildernessProductRuntimeV01.BuildMapId(
                location.LocationId, exit.WindowBlockX, exit.WindowBlockY);
        }
        /// <summary>
        /// Only one preparation runs at a time, and ids already in the prepared cache are skipped.
        /// The result field is cleared before the call, so an earlier result is not read as this
        /// window's. The callback fills it in when the incremental preparation finishes.
        /// </summary>
        private void StartWildernessRuntimePreparation(ArenaWildernessRuntimeWindowV01 window)
        {
            if (MapLoader == null || activeWildernessRuntimePreparation is not null
                || wildernessRuntimePreparedCache.ContainsKey(window.MapId))
            {
                return;
            }
            activeWildernessRuntimePreparationMapId = window.MapId;
            activeWildernessRuntimePreparedResult = null;
            activeWildernessRuntimePreparation = MapLoader.PrepareVerifiedWildernessPackageIncrementally(
                window,
                window.LevelId,
                true,
                WildernessRuntimePreparationBatchSize,
                value => activeWildernessRuntimePreparedResult = value);
        }
        /// <summary>
        /// After this call the cache holds just the newest package. Any package stored under the
        /// same id, and every older entry, is released to the loader.
        /// </summary>
        private void StorePreparedWildernessRuntime(ArenaPreparedProductionMapUnityV01 prepared)
        {
            if (MapLoader == null)
            {
                throw new InvalidOperationException("MAP_LOADER_REQUIRED");
            }
            // Overwriting the entry without this release would drop the old package from the
            // dictionary without ReleasePreparedPackage being called for it.
            if (wildernessRuntimePreparedCache.TryGetValue(prepared.MapId, out var replaced))
            {
                MapLoader.ReleasePreparedPackage(replaced);
            }
            wildernessRuntimePreparedCache[prepared.MapId] = prepared;
            TouchPreparedWildernessRuntime(prepared.MapId);
            // The stored id has just been moved to the end of the order list, so entries are
            // evicted from the front, oldest first. The loop also stops if the list runs empty
            // before the count falls to one.
            while (wildernessRuntimePreparedCache.Count > 1 && wildernessRuntimePreparedOrder.First is not null)
            {
                string candidate = wildernessRuntimePreparedOrder.First.Value;
                wildernessRuntimePreparedOrder.RemoveFirst();
                if (wildernessRuntimePreparedCache.Remove(candidate, out var stale))
                {
                    MapLoader.ReleasePreparedPackage(stale);
                }
            }
        }
        /// <summary>
        /// Removes the package from the cache and its order entry without releasing it, so the
        /// caller owns it from here on. Returns null when nothing is prepared under that id.
        /// </summary>
        private ArenaPreparedProductionMapUnityV01 TakePreparedWildernessRuntime(string mapId)
        {
            if (!wildernessRuntimePreparedCache.Remove(mapId, out var prepared))
            {
                return null;
            }
            var node = wildernessRuntimePreparedOrder.Find(mapId);
            if (node is not null)
            {
                wildernessRuntimePreparedOrder.Remove(node);
            }
            return prepared;
        }
        /// <summary>
        /// Moves the id to the end of the list, the most recently used end. Find is a linear scan,
        /// which stays cheap because the cache is trimmed to one entry.
        /// </summary>
        private void TouchPreparedWildernessRuntime(string mapId)
        {
            var node = wildernessRuntimePreparedOrder.Find(mapId);
            if (node is not null)
            {
                wildernessRuntimePreparedOrder.Remove(node);
            }
            wildernessRuntimePreparedOrder.AddLast(mapId);
        }
        /// <summary>
        /// The authority is checked first, so failures recorded under an earlier source session are
        /// cleared before this one is counted. A repeated identity returns early, so each identity
        /// is counted, traced and logged once.
        /// </summary>
        private void RecordWildernessPrewarmFailure(string identity, Exception error)
        {
            EnsureWildernessFailureAuthorityCurrent();
            if (!wildernessPrewarmFailures.TryAdd(identity, error))
            {
                return;
            }
            wildernessPrewarmFailureCount++;
            ArenaWildernessTransitionTraceV01.Fail(error, false, true, identity);
            Debug.LogWarning("WILDERNESS_PREPARATION_FAILED:" + identity + ":" + error.Message);
        }
        private void EnsureWildernessFailureAuthorityCurrent()
        {
            // When the direct-source runtime is inactive, a fixed marker stands in for its session
            // identity. Every non-direct session therefore shares one authority.
            string sourceSessionId = ArenaDirectSourceRuntimeV01.Active
                ? ArenaDirectSourceRuntimeV01.SourceSessionIdentity
                : "NON_DIRECT_SOURCE";
            string authority = "ARENA_WILDERNESS_RUNTIME_PRESENTATION_REQUIREMENTS_V02:9d0d6d8c8a25ba5dc803d818b82a62ddb243ee16eaec0de2f19988b7e5f65807:" + sourceSessionId;
            // If the composed authority differs from the stored one, the failure set and count are
            // wiped before the new authority is stored.
            if (string.Equals(wildernessFailureAuthorityIdentity, authority, StringComparison.Ordinal))
            {
                return;
            }
            wildernessPrewarmFailures.Clear();
            wildernessPrewarmFailureCount = 0;
            wildernessFailureAuthorityIdentity = authority;
        }
        /// <summary>
        /// A cache hit also marks the window as recently used, so windows that are read often
        /// survive eviction in StoreWildernessWindow.
        /// </summary>
        private bool TryGetCachedWildernessWindow(string mapId, out ArenaWildernessRuntimeWindowV01 window)
        {
            if (!wildernessWindowCache.TryGetValue(mapId, out window))
            {
                return false;
            }
            TouchWildernessWindow(mapId);
            return true;
        }
        /// <summary>
        /// At most six windows are kept. Evicting a window also removes and releases any prepared
        /// package with the same id, as long as a map loader exists.
        /// </summary>
        private void StoreWildernessWindow(ArenaWildernessRuntimeWindowV01 window)
        {
            wildernessWindowCache[window.MapId] = window;
            TouchWildernessWindow(window.MapId);
            const int retainedWindowCount = 6;
            while (wildernessWindowCache.Count > retainedWindowCount && wildernessWindowCacheOrder.First is not null)
            {
                string candidate = wildernessWindowCacheOrder.First.Value;
                // The window for the current world map is never evicted; it is moved to the back
                // instead. When there are seven entries and the oldest is the current map, it is
                // requeued and the next oldest goes. Only one id can match, so the loop ends.
                if (string.Equals(candidate, game?.Universal.WorldRuntime.CurrentMapId, StringComparison.Ordinal))
                {
                    TouchWildernessWindow(candidate);
                    continue;
                }
                wildernessWindowCacheOrder.RemoveFirst();
                wildernessWindowCache.Remove(candidate);
                if (MapLoader != null && wildernessRuntimePreparedCache.Remove(candidate, out var prepared))
                {
                    var preparedNode = wildernessRuntimePreparedOrder.Find(candidate);
                    if (preparedNode is not null)
                    {
                        wildernessRuntimePreparedOrder.Remove(preparedNode);
                    }
                    MapLoader.ReleasePreparedPackage(prepared);
                }
            }
        }
        private void TouchWildernessWindow(string mapId)
        {
            var node = wildernessWindowCacheOrder.Find(mapId);
            if (node is not null)
            {
                wildernessWindowCacheOrder.Remove(node);
            }
            wildernessWindowCacheOrder.AddLast(mapId);
        }
        /// <summary>
        /// Drops all wilderness preparation state for a new session. Prepared packages go back to
        /// the loader before the dictionaries are cleared, and the generation counters are
        /// advanced.
        /// </summary>
        private void ResetWildernessWindowPreparationForSession()
        {
            // The prewarm generation is raised before anything else is torn down.
            wildernessPrewarmGeneration++;
            ClearPendingSettlementGateActivation();
            ObserveAbandonedWildernessPrewarmTask();
            ObserveAbandonedWildernessStreamingSourceTask();
            activeWildernessRuntimePreparation = null;
            activeWildernessRuntimePreparationMapId = "";
            activeWildernessRuntimePreparedResult = null;
            if (MapLoader != null)
            {
                // A copy of the values is iterated, so the dictionary is not enumerated while
                // packages are released. Packages the loader holds but has not committed are then
                // released in one call.
                foreach (var prepared in wildernessRuntimePreparedCache.Values.ToArray())
                {
                    MapLoader.ReleasePreparedPackage(prepared);
                }
                MapLoader.ReleaseAllUncommittedPreparedPackages();
            }
            wildernessRuntimePreparedCache.Clear();
            wildernessRuntimePreparedOrder.Clear();
            wildernessInteriorCache.Clear();
            cachedSettlementWildernessGateMapId = "";
            cachedSettlementWildernessGates = Array.Empty<ArenaWildernessGateRuntimeV01>();
            cachedWildernessRuntimeSelectionSourceMapId = "";
            // int.MinValue serves as the "no selection" cell, and no real cell index equals it.
            cachedWildernessRuntimeSelectionCellX = int.MinValue;
            cachedWildernessRuntimeSelectionCellY = int.MinValue;
            cachedWildernessRuntimeSelectionHeadingX = 0;
            cachedWildernessRuntimeSelectionHeadingY = 0;
            cachedWildernessRuntimeSelectionTargetMapId = "";
            wildernessTraversalSampleMapId = "";
            wildernessTraversalSamplePoint = default;
            wildernessTraversalSamplePointValid = false;
            wildernessTraversalHeading = Vector2Int.zero;
            wildernessPrewarmQueue.Clear();
            wildernessPrewarmQueuedMapIds.Clear();
            wildernessPrewarmFailures.Clear();
            wildernessFailureAuthorityIdentity = "";
            wildernessWindowCache.Clear();
            wildernessWindowCacheOrder.Clear();
            wildernessCompileAuthority = null;
            wildernessPrewarmCompletedCount = 0;
            wildernessPrewarmFailureCount = 0;
            wildernessStreamingSource = null;
            wildernessStreamingSourceLocationId = "";
            wildernessStreamingFailure = "";
            // The streaming runtime is given an empty map id and null in place of a window,
            // detaching it from whatever window was active.
            wildernessStreamingRuntime?.BindActiveWindow("", default, null);
        }
        /// <summary>
        /// The abandoned task is neither awaited nor cancelled. A fault-only continuation reads
        /// Exception, which marks the fault as observed so it is not reported as an unobserved task
        /// exception. The task and request references are then dropped.
        /// </summary>
        private void ObserveAbandonedWildernessPrewarmTask()
        {
            if (activeWildernessPrewarmTask is not null)
            {
                activeWildernessPrewarmTask.ContinueWith(
                    static value =>
                    {
                        _ = value.Exception;
                    },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            activeWildernessPrewarmTask = null;
            activeWildernessPrewarmRequest = null;
        }
        private void ObserveAbandonedWildernessStreamingSourceTask()
        {
            // The streaming-source generation changes even when no task is pending.
            wildernessStreamingSourceGeneration++;
            if (wildernessStreamingSourceTask is not null)
            {
                wildernessStreamingSourceTask.ContinueWith(
                    static value =>
                    {
                        _ = value.Exception;
                    },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            wildernessStreamingSourceTask = null;
        }
        /// <summary>
        /// Single throws unless exactly one source record has the role PRIMARY_MAP. The text after
        /// the last '#' is reduced to a file name and upper-cased, so "bundle#dir/town.mif" gives
        /// "TOWN.MIF", and an id with no '#' is used whole.
        /// </summary>
        private static string PrimaryMifName(ArenaNormalizedMapPackage package)
        {
            ArenaNormalizedSourceRecord source = package.Provenance.SourceRecords.Single(
                value => string.Equals(value.Role, "PRIMARY_MAP", StringComparison.Ordinal));
            int separator = source.SourceId.LastIndexOf('#');
            return Path.GetFileName(separator < 0
                ? source.SourceId : source.SourceId[(separator + 1)..]).ToUpperInvariant();
        }
        /// <summary>
        /// Converts the position to a cell and requires exactly one registry cell at that level and
        /// coordinate. SingleOrDefault throws on duplicates, and a missing cell throws a named
        /// error. The cell id is returned only if the arrival cell is walkable.
        /// </summary>
        private static string CellIdAt(ArenaNormalizedMapPackage package, string levelId, ArenaMapPositionV01 position, ArenaPersistentMapStateV01 persistent = null)
        {
            int x = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.X);
            int y = ArenaCoordinateBridgeV01.ArenaUnitsToCell(position.Y);
            ArenaNormalizedCell cell = package.CellRegistry.SingleOrDefault(value =>
                string.Equals(value.LevelId, levelId, StringComparison.Ordinal) && value.X == x && value.Y == y)
                ?? throw new InvalidOperationException("WILDERNESS_ARRIVAL_CELL_NOT_FOUND");
            // Before saved state is considered, a cell is walkable when it is not solid and can be
            // walked through either without doors or with a door open.
            bool walkable = !cell.Solid && (cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen);
            if (persistent is not null)
            {
                if (!string.Equals(persistent.MapId, package.Identity.MapId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("ARRIVAL_MAP_STATE_IDENTITY_MISMATCH");
                }
                // Saved state must belong to this package's map. A saved chasm arrival or saved
                // raised support can make a blocked cell walkable before terrain magic is applied.
                walkable = walkable
                    || ArenaProductionMapLoaderRuntimeV01.IsSavedChasmArrivalCell(package, cell, position, persistent)
                    || ArenaProductionMapLoaderRuntimeV01.SavedRaisedArrivalSupport(package, cell, position, persistent) is not null;
                // The terrain-magic result replaces the value worked out so far, for this level
                // and cell.
                walkable = ArenaTerrainMagicRuntimeV01.ResolveTraversability(
                    persistent, levelId, x, y, walkable);
                // After terrain magic, a saved chasm arrival cell still counts as walkable if
                // typed chasm occupancy is allowed there.
                walkable = walkable
                    || (ArenaProductionMapLoaderRuntimeV01.IsSavedChasmArrivalCell(package, cell, position, persistent)
                    && ArenaTerrainMagicRuntimeV01.IsTypedChasmOccupancyAllowed(persistent, cell));
            }
            if (!walkable)
            {
                throw new InvalidOperationException("WILDERNESS_ARRIVAL_CELL_NOT_WALKABLE");
            }
            return cell.CellId;
        }
        /// <summary>
        /// A wilderness load is accepted only if the result is exactly "PASS", the map id matches
        /// the one requested, and unloading left no residue.
        /// </summary>
        private static void RequireWildernessLoadResult(ArenaProductionMapLoadResultUnityV01 loaded, string expectedMapId)
        {
            if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal)
                || !string.Equals(loaded.MapId, expectedMapId, StringComparison.Ordinal)
                || loaded.UnloadResidueCount != 0)
            {
                throw new InvalidOperationException("WILDERNESS_WINDOW_LOAD_POSTCONDITION_FAILED");
            }
        }
        /// <summary>
        /// Requires the game, loader and operator controller to be present. The automap fields are
        /// reset, so nothing projected for the previous map is kept after the load.
        /// </summary>
        private void CompleteWildernessLoad(string mapId, int facing, string status)
        {
            if (game is null || MapLoader == null || OperatorController == null)
            {
                throw new InvalidOperationException("WILDERNESS_LOAD_COMPLETION_STATE_REQUIRED");
            }
            ClearTransientAudioAfterDestinationLoad();
            loadedWorldMapId = mapId;
            currentAutomapPackage = null;
            currentAutomapProjection = null;
            currentAutomapPackageMapId = "";
            game.Universal.WorldMap.State = ArenaWorldMapStateV01.Closed;
            // Masking with 511 keeps the low nine bits, giving a heading between 0 and 511. A
            // facing of 600 becomes 88.
            OperatorController.SetSourceHeading(facing & 511);
            PlayableController?.SynchronizePlayerTransformProjection();
            ApplyClassicWorldViewport(true);
            Status = status;
        }
        /// <summary>
        /// Returns false unless every check passes: the entrant belongs to the player hierarchy, no
        /// transition is running, the world screen is showing with no panel open, and the
        /// transition is armed, owned by the current generator, on the current level and in the
        /// same scene. Campaign and building-access gates then run.
        /// </summary>
        public bool TryActivateMapTransition(ArenaMapTransitionRuntimeV01 transition, Collider entrant)
        {
            if (transition == null || entrant == null || transitionInProgress || game == null
                || MapLoader?.CurrentGenerator == null || PlayableController == null
                || OperatorController == null || ScreenState != ArenaGameStartScreenV01.World || activePanel.Length != 0
                || !ArenaMapTransitionRuntimeV01.IsOwnedByCanonicalPlayerHierarchy(OperatorController.transform, entrant)
                || !transition.Armed || !MapLoader.CurrentGenerator.TransitionRuntimes.Contains(transition)
                || !string.Equals(transition.LevelId, MapLoader.CurrentLevelId, StringComparison.Ordinal)
                || !string.Equals(transition.transform.root.gameObject.scene.name,
                    MapLoader.CurrentGenerator.gameObject.scene.name, StringComparison.Ordinal)) return false;
            ArenaMainCampaignRuntimeStateV01 mainCampaign = game.Universal.Engines.QuestRuntime.MainCampaign;
            if (IsFinalImperialPalaceEntrance(transition, mainCampaign)
                && !mainCampaign.ImperialPalaceRevealed)
            {
                Status = "IMPERIAL PALACE ENTRY RESTRICTED — MAIN CAMPAIGN GATE";
                AddMessage("ENTRY RESTRICTED", ArenaPlayerMessageTypeV03.Rejection);
                return false;
            }
            // Whenever a lockpick attempt is possible, the one-shot lockpick authorization is
            // consumed, even when the access decision already allows entry. Entry fails only when
            // access denies it and no authorization was consumed.
            bool consumedBuildingLockpick = false;
            if (transition.BuildingAccess is not null)
            {
                ArenaBuildingAccessDecisionV01 buildingAccess = transition.EvaluateBuildingAccess(game.Universal.WorldMap.WorldMinutes);
                consumedBuildingLockpick = ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                        transition.BuildingAccess, game.Universal.WorldMap.WorldMinutes)
                    && transition.ConsumeOneShotBuildingLockpickAuthorization();
                if (!buildingAccess.AllowsEntry && !consumedBuildingLockpick)
                {
                    // Only buildings that allow a lockpick attempt are reported to the playable
                    // controller as ordinary locked buildings.
                    if (ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                        transition.BuildingAccess, game.Universal.WorldMap.WorldMinutes))
                    {
                        PlayableController.ObserveOrdinaryLockedBuilding(transition);
                    }
                    Status = buildingAccess.Outcome + " — " + transition.TransitionId;
                    // A building closed by the time policy with SourceTypeCode 1 shows the
                    // registry's palace-closed notice. Every other denial adds a short rejection
                    // message.
                    if (buildingAccess.Outcome == "CLOSED_BY_TIME_POLICY"
                        && transition.BuildingAccess.SourceTypeCode == 1)
                    {
                        ShowSourceBuildingNotice(ArenaInProcessRegistryContentProviderV01.RequirePalaceClosedNotice());
                    }
                    else
                    {
                        AddMessage(ProjectBuildingAccessMessage(buildingAccess), ArenaPlayerMessageTypeV03.Rejection);
                    }
                    return false;
                }
            }
            // This single transition and destination pair opens a settlement transition trace and
            // marks its first step entered and passed.
            if (string.Equals(transition.TransitionId,
                    "ARENA-MAP-STARTING-DUNGEON-0001:L000:transition:dungeon-exit:46:48", StringComparison.Ordinal)
                && string.Equals(transition.DestinationId,
                    "ARENA-STARTING-DUNGEON-SHIFT-GATE-HOMELAND-DESTINATION-V01", StringComparison.Ordinal))
            { ArenaSettlementTransitionTraceV01.Begin(MapLoader.CurrentMapId);
                ArenaSettlementTransitionTraceV01.Enter("01 SHIFT_GATE_INTERACTION");
            ArenaSettlementTransitionTraceV01.Pass("01 SHIFT_GATE_INTERACTION"); }
            // The in-progress flag is set before the coroutine starts, so another trigger in the
            // meantime fails the first check. The session and character ids are captured now and
            // passed to the coroutine.
            transitionInProgress = true;
            ApplyProductSimulationPause(true);
            gameplayInputState = ArenaGameplayInputStateV03.Transition;
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ScreenState = ArenaGameStartScreenV01.Transitioning;
            Status = "MAP TRANSITION — " + transition.TransitionId;
            StartCoroutine(ActivateMapTransition(transition, activeSessionId, activeCharacterId, consumedBuildingLockpick));
            return true;
        }
        /// <summary>
        /// Converts an access outcome into the message shown to the player. An outcome not listed
        /// here throws, carrying the outcome in the error text.
        /// </summary>
        private static string ProjectBuildingAccessMessage(ArenaBuildingAccessDecisionV01 access)
        {
            return access.Outcome switch
            {
                "CLOSED_BY_TIME_POLICY" => "CLOSED",
                "ORDINARY_LOCKED" => "LOCKED",
                "KEY_REQUIRED" => "KEY REQUIRED",
                "SPECIAL_ACCESS_RESTRICTED" => "ENTRY RESTRICTED",
                "NONENTERABLE_SOURCE_STRUCTURE" => "That structure cannot be entered.",
                "UNRESOLVED_FAIL_CLOSED" => "That passage cannot be entered.",
                _ => throw new InvalidOperationException("BUILDING_ACCESS_MESSAGE_OUTCOME_INVALID:" + access.Outcome)
            };
        }
        /// <summary>
        /// Uses the same player-hierarchy ownership check as TryActivateMapTransition, without any
        /// of its state or screen conditions.
        /// </summary>
        public bool IsMapTransitionEntrant(Collider entrant)
        {
            return entrant != null && OperatorController != null
                && ArenaMapTransitionRuntimeV01.IsOwnedByCanonicalPlayerHierarchy(
                    OperatorController.transform, entrant);
        }
    }
}
