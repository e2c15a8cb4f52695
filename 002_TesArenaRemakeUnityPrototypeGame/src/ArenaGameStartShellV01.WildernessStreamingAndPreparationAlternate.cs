/*
 * Prepares neighboring wilderness maps ahead of the player, for this partial game-start shell.
 * Background prewarm tasks produce runtime windows, which are kept in a recency-ordered cache of
 * at most six entries. A stepping method picks at most one predicted neighbor map ID from the
 * player's position and observed heading. It then prepares a Unity package for that map
 * incrementally, within a two-millisecond budget per call, and keeps a single prepared package.
 * Generation counters discard results from earlier sessions, failures are recorded once per map ID
 * per session identity, and a session reset releases prepared packages and clears every cache and
 * heading sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.Bestiary;
using TesArenaRemake.UnityPrototype.Character;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.Encounters;
using TesArenaRemake.UnityPrototype.Environment;
using TesArenaRemake.UnityPrototype.Gameplay;
using TesArenaRemake.UnityPrototype.Services;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Collects the result of the active prewarm task. When waitForCompletion is false and the
        /// task is still running, it returns at once, so a caller can poll it without blocking.
        /// </summary>
        private void CompleteActiveWildernessPrewarm(bool waitForCompletion)
        {
            if (activeWildernessPrewarmTask is null || activeWildernessPrewarmRequest is null ||
                !waitForCompletion && !activeWildernessPrewarmTask.IsCompleted)
                return;
            // The task and request are copied to locals and the active fields are cleared before
            // the result is read. This frees the slot for AdvanceWildernessPrewarm even when
            // GetResult throws.
            Task<ArenaWildernessRuntimeWindowV01> task = activeWildernessPrewarmTask;
            WildernessWindowPrewarmRequest request = activeWildernessPrewarmRequest;
            activeWildernessPrewarmTask = null;
            activeWildernessPrewarmRequest = null;
            try
            {
                // GetResult blocks if the task has not finished, and rethrows the task's own
                // exception rather than an AggregateException.
                ArenaWildernessRuntimeWindowV01 window = task.GetAwaiter().GetResult();
                // A result from an earlier generation (for example one produced before
                // ResetWildernessWindowPreparationForSession) is dropped. This return also skips
                // the AdvanceWildernessPrewarm call below.
                if (request.Generation != wildernessPrewarmGeneration)
                    return;
                // A window whose MapId differs from the requested ID is thrown into the catch
                // below, so it is recorded as a failure for the requested ID instead of being
                // stored under the wrong key.
                if (!string.Equals(window.MapId, request.MapId, StringComparison.Ordinal))
                    throw new InvalidOperationException("WILDERNESS_RUNTIME_WINDOW_IDENTITY_MISMATCH");
                StoreWildernessWindow(window);
                wildernessPrewarmCompletedCount++;
            }
            catch (Exception error)
            {
                // Failures are recorded only for the current generation, so a stale task cannot
                // add entries to a new session's failure set.
                if (request.Generation == wildernessPrewarmGeneration)
                    RecordWildernessPrewarmFailure(request.MapId, error);
            }
            AdvanceWildernessPrewarm();
        }

        /// <summary>
        /// Drives the single in-flight package preparation and then starts the next one. The
        /// iterator from StartWildernessRuntimePreparation is stepped until it finishes or about 2
        /// ms have elapsed; the remaining steps resume on the next call.
        /// </summary>
        private void AdvanceWildernessRuntimePreparation()
        {
            if (MapLoader is null)
            {
                return;
            }
            if (activeWildernessRuntimePreparation is not null)
            {
                long started = Stopwatch.GetTimestamp();
                while (activeWildernessRuntimePreparation is not null)
                {
                    bool more;
                    try
                    {
                        // Each MoveNext runs one batch of the incremental preparation. The
                        // finished package arrives through the callback, which sets
                        // activeWildernessRuntimePreparedResult.
                        more = activeWildernessRuntimePreparation.MoveNext();
                    }
                    catch (Exception error)
                    {
                        // On an exception the preparation state is cleared before the failure is
                        // recorded, so the next call can move on to a different candidate.
                        string failedIdentity = activeWildernessRuntimePreparationMapId;
                        activeWildernessRuntimePreparation = null;
                        activeWildernessRuntimePreparationMapId = "";
                        activeWildernessRuntimePreparedResult = null;
                        RecordWildernessPrewarmFailure(failedIdentity, error);
                        return;
                    }
                    if (!more)
                    {
                        // When the iterator ends, the callback must already have delivered the
                        // package; a finished iterator with no result is treated as an error.
                        ArenaPreparedProductionMapUnityV01 prepared = activeWildernessRuntimePreparedResult ??
                            throw new InvalidOperationException("WILDERNESS_RUNTIME_PREPARATION_DID_NOT_COMPLETE");
                        string mapId = activeWildernessRuntimePreparationMapId;
                        activeWildernessRuntimePreparation = null;
                        activeWildernessRuntimePreparationMapId = "";
                        activeWildernessRuntimePreparedResult = null;
                        // A package prepared for a different map ID than the one requested is
                        // released before throwing, so it does not stay allocated outside the
                        // cache.
                        if (!string.Equals(prepared.MapId, mapId, StringComparison.Ordinal))
                        {
                            MapLoader.ReleasePreparedPackage(prepared);
                            throw new InvalidOperationException("WILDERNESS_PREPARED_RUNTIME_IDENTITY_MISMATCH");
                        }
                        StorePreparedWildernessRuntime(prepared);
                        break;
                    }
                    // Stopwatch ticks are converted to milliseconds. For example, a delta of
                    // 25,000 ticks at a Frequency of 10,000,000 gives 2.5 ms, which reaches the
                    // 2.0 ms budget and returns, leaving the rest for the next call.
                    double elapsed = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                    if (elapsed >= 2.0)
                        return;
                }
                if (activeWildernessRuntimePreparation is not null)
                    return;
            }
            // Reached only when no preparation is running, so a new preparation can start in the
            // same call that finished the previous one.
            IReadOnlyList<string> candidates = ResolvePredictiveWildernessRuntimeMapIds();
            foreach (string candidateMapId in candidates)
            {
                // Candidates that are already prepared are only moved to the most-recent end of
                // the order. The first unprepared candidate ends the scan: it starts a preparation
                // if its window is cached, and otherwise waits for prewarm to supply the window.
                if (wildernessRuntimePreparedCache.ContainsKey(candidateMapId))
                    TouchPreparedWildernessRuntime(candidateMapId);
                else
                {
                    ArenaWildernessRuntimeWindowV01 candidate;
                    if (!TryGetCachedWildernessWindow(candidateMapId, out candidate))
                        return;
                    StartWildernessRuntimePreparation(candidate);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the map ID of the wilderness block the player is most likely to enter next, or
        /// "" when there is no game, loader, controller or current location.
        /// </summary>
        private string ResolvePreferredWildernessRuntimeMapId()
        {
            if (game is null || MapLoader is null || PlayableController is null)
            {
                return "";
            }
            string currentLocationId = game.Universal.WorldMap.CurrentLocationId;
            if (string.IsNullOrWhiteSpace(currentLocationId))
            {
                return "";
            }
            // The position is in arena units, and it is quantized to cells only to key the
            // selection cache below.
            ArenaPoint2 point = game.Dungeon.Player.Position;
            string worldMapIdentity = MapLoader.CurrentMapId;
            Vector2Int heading = ObserveWildernessTraversalHeading(worldMapIdentity, point);
            int blockX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.X);
            int blockY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.Y);
            // Selection is a pure function of (source identity, quantized position, travel heading).
            // Avoid scanning all four boundaries on every input-driven update while the player remains in
            // the same map cell; changing cells, losing identity, or changing heading forces a recompute.
            if (string.Equals(cachedWildernessRuntimeSelectionSourceMapId, worldMapIdentity, StringComparison.Ordinal) &&
                cachedWildernessRuntimeSelectionCellX == blockX &&
                cachedWildernessRuntimeSelectionCellY == blockY &&
                cachedWildernessRuntimeSelectionHeadingX == heading.x &&
                cachedWildernessRuntimeSelectionHeadingY == heading.y)
            {
                return cachedWildernessRuntimeSelectionTargetMapId;
            }

            string preferredMapId = "";
            // On a wilderness map the target is the adjacent block in the preferred direction. On
            // a settlement map the target is derived from the nearest wilderness gate.
            if (ArenaWildernessProductRuntimeV01.TryParseMapId(
                worldMapIdentity, out string worldLocationId, out int worldBlockX, out int worldBlockY))
            {
                // Do not invent a wilderness neighbor from stale map-space coordinates when the
                // durable location identity differs from the loaded map.
                if (string.Equals(currentLocationId, worldLocationId, StringComparison.Ordinal))
                {
                    // Exits are map-space authority; no conversion from player-local arena units or the Unity root.
                    Vector2Int preferred = PreferredWildernessRuntimeDirection(point, heading);
                    // A zero direction means the player is neither moving along one axis nor near
                    // an edge, so the preferred ID stays "".
                    if (preferred != Vector2Int.zero)
                        TryResolveWildernessNeighborMapId(
                            currentLocationId,
                            worldBlockX,
                            worldBlockY,
                            preferred,
                            out preferredMapId);
                }
            }
            else
            {
                // The gate-based lookup runs only when the loaded map is this location's
                // destination map; otherwise the result stays "".
                ArenaWorldLocationDefinitionV02 location = travelLocations.Require(currentLocationId);
                if (string.Equals(worldMapIdentity, location.DestinationMapId, StringComparison.Ordinal))
                    preferredMapId = ResolvePreferredSettlementWildernessRuntimeMapId(location, point);
            }

            // An empty result is cached as well, so a failed lookup is not repeated until the
            // cell, heading or map changes.
            cachedWildernessRuntimeSelectionSourceMapId = worldMapIdentity;
            cachedWildernessRuntimeSelectionCellX = blockX;
            cachedWildernessRuntimeSelectionCellY = blockY;
            cachedWildernessRuntimeSelectionHeadingX = heading.x;
            cachedWildernessRuntimeSelectionHeadingY = heading.y;
            cachedWildernessRuntimeSelectionTargetMapId = preferredMapId;
            // Asking for a target that is already prepared refreshes its recency, which protects
            // it from eviction.
            if (preferredMapId.Length != 0 && wildernessRuntimePreparedCache.ContainsKey(preferredMapId))
            {
                TouchPreparedWildernessRuntime(preferredMapId);
            }
            return preferredMapId;
        }

        /// <summary>
        /// Offsets a block coordinate by one direction step and builds the neighbor's map ID. It
        /// returns false with an empty ID when the target falls outside the block range.
        /// </summary>
        private static bool TryResolveWildernessNeighborMapId(
            string locationId,
            int blockX,
            int blockY,
            Vector2Int direction,
            out string mapId)
        {
            // Exits are validated through the same 63x63 block domain used by the runtime
            // identity contract. Converting from Unity space here is intentionally avoided.
            int targetX = blockX + direction.x;
            // For example, block (62, 10) with direction (1, 0) gives targetX 63, which fails the
            // range check and returns false with an empty ID.
            int targetY = blockY + direction.y;
            if (targetX < 0 || targetX >= 63 ||
                targetY < 0 || targetY >= 63)
            {
                mapId = "";
                return false;
            }
            mapId = ArenaWildernessProductRuntimeV01.BuildMapId(locationId, targetX, targetY);
            return true;
        }

        /// <summary>
        /// Lists the map IDs to prepare in advance, in the order given by WildernessPreloadOffsets,
        /// limited to one entry.
        /// </summary>
        private IReadOnlyList<string> ResolvePredictiveWildernessRuntimeMapIds()
        {
            if (MapLoader is null || game is null)
                return Array.Empty<string>();
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                    MapLoader.CurrentMapId, out string locationId, out int blockX, out int blockY))
            {
                // Outside the wilderness (for example in a settlement), the single preferred
                // target from the gate-based selection is used instead.
                string fallback = ResolvePreferredWildernessRuntimeMapId();
                return fallback.Length == 0 ? Array.Empty<string>() : new[] { fallback };
            }
            ArenaPoint2 point = game.Dungeon.Player.Position;
            Vector2Int heading = ObserveWildernessTraversalHeading(MapLoader.CurrentMapId, point);
            Vector2Int preferred = PreferredWildernessRuntimeDirection(point, heading);
            // Product memory budget: keep preferred frontier at 1 neighbor max.
            const int maxPreparedNeighbors = 1;
            List<string> candidates = new List<string>(maxPreparedNeighbors);
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            foreach (Vector2Int offset in WildernessPreloadOffsets(preferred, heading))
            {
                // Distance is the Chebyshev step count of the offset. Blocks farther than one step
                // are accepted only when the offset lies straight along the current heading, up to
                // four steps away.
                int distance = Math.Max(Math.Abs(offset.x), Math.Abs(offset.y));
                bool preferredPath = heading != Vector2Int.zero &&
                    offset.x == heading.x * distance && offset.y == heading.y * distance;
                // For example, with heading (1, 0), the offset (3, 0) has distance 3 and lies on
                // the heading path, so it is allowed. The offset (2, 1) has distance 2 but is off
                // the path, so it is skipped. With a zero heading, only offsets of distance one or
                // less pass.
                bool allowedDistance = distance <= 1 || preferredPath && distance <= 4;
                if (!allowedDistance ||
                    !TryResolveWildernessNeighborMapId(locationId, blockX, blockY, offset, out string id) ||
                    !visited.Add(id))
                    continue;
                candidates.Add(id);
                if (candidates.Count >= maxPreparedNeighbors)
                    break;
            }
            return candidates;
        }

        /// <summary>
        /// Estimates the travel direction as an axis-aligned unit vector. The sample point is
        /// updated only after the player moves at least 32 arena units (Manhattan distance), so
        /// small jitter keeps the previous heading.
        /// </summary>
        private Vector2Int ObserveWildernessTraversalHeading(string sourceMapId, ArenaPoint2 point)
        {
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                    sourceMapId, out _, out _, out _))
                return Vector2Int.zero;
            if (!string.Equals(wildernessTraversalSampleMapId, sourceMapId, StringComparison.Ordinal))
            {
                // On entering a different wilderness map, only the sample point is reset. The
                // previous heading is still returned, so travel direction carries over the map
                // boundary.
                wildernessTraversalSampleMapId = sourceMapId;
                wildernessTraversalSamplePoint = point;
                wildernessTraversalSamplePointValid = true;
                return wildernessTraversalHeading;
            }
            if (!wildernessTraversalSamplePointValid)
            {
                wildernessTraversalSamplePoint = point;
                wildernessTraversalSamplePointValid = true;
                return wildernessTraversalHeading;
            }
            int dx = point.X - wildernessTraversalSamplePoint.X;
            int dy = point.Y - wildernessTraversalSamplePoint.Y;
            if (Math.Abs(dx) + Math.Abs(dy) < 32)
                return wildernessTraversalHeading;
            wildernessTraversalSamplePoint = point;
            // The dominant axis wins, and ties go to X. For example, dx 40 and dy -10 sum to 50,
            // which is at least 32, so the heading becomes (1, 0). Since the sum is at least 32,
            // the sign on the chosen axis is never zero.
            wildernessTraversalHeading = Math.Abs(dx) >= Math.Abs(dy)
                ? new Vector2Int(Math.Sign(dx), 0)
                : new Vector2Int(0, Math.Sign(dy));
            return wildernessTraversalHeading;
        }

        /// <summary>
        /// Picks the map edge the point is closest to, counting only edges within the lead
        /// distance. It returns zero when the point is clear of all edges.
        /// </summary>
        public static Vector2Int PreferredWildernessRuntimeDirection(ArenaPoint2 point)
        {
            int lead = WildernessRuntimePreparationLeadArenaUnits;
            int maximum = 12288;
            // Starting bestDistance at the lead means an edge qualifies only when its measured
            // distance is below the lead. Because the comparison is strict, ties keep the earlier
            // check, in the order west, east, north, south.
            int bestDistance = lead;
            Vector2Int preferred = Vector2Int.zero;
            void Consider(int distance, int deltaX, int deltaY)
            {
                if (distance >= bestDistance)
                    return;
                bestDistance = distance;
                preferred = new Vector2Int(deltaX, deltaY);
            }

            // With a lead of 1000 and point (500, 6000), the west check gives -500, which beats
            // 1000, so (-1, 0) is chosen. The east, north and south checks give 11788, 5000 and
            // 6288, and none of them is smaller.
            Consider(point.X - lead, -1, 0);
            Consider(maximum - point.X, 1, 0);
            Consider(point.Y - lead, 0, -1);
            Consider(maximum - point.Y, 0, 1);
            return preferred;
        }

        public static Vector2Int PreferredWildernessRuntimeDirection(ArenaPoint2 point, Vector2Int traversalHeading)
        {
            // A unit heading along exactly one axis overrides edge proximity. A zero heading falls
            // back to the nearest-edge test.
            if (Math.Abs(traversalHeading.x) + Math.Abs(traversalHeading.y) == 1)
                return traversalHeading;
            return PreferredWildernessRuntimeDirection(point);
        }

        /// <summary>
        /// Returns a corner direction only when the point is near an X edge and a Y edge at once.
        /// Otherwise the result is zero.
        /// </summary>
        public static Vector2Int PreferredWildernessRuntimeDiagonalDirection(ArenaPoint2 point)
        {
            int lead = WildernessRuntimePreparationLeadArenaUnits;
            int maximum = 12288;
            int x = point.X - lead < WildernessRuntimePreparationLeadArenaUnits ? -1 :
                maximum - point.X < WildernessRuntimePreparationLeadArenaUnits ? 1 : 0;
            int y = point.Y - lead < WildernessRuntimePreparationLeadArenaUnits ? -1 :
                maximum - point.Y < WildernessRuntimePreparationLeadArenaUnits ? 1 : 0;
            return x == 0 || y == 0 ? Vector2Int.zero : new Vector2Int(x, y);
        }

        /// <summary>
        /// Converts a boundary side letter to a step where north is negative Y, which matches the
        /// deltas used by PreferredWildernessRuntimeDirection. Any other string throws.
        /// </summary>
        public static Vector2Int WildernessBoundaryDirection(string boundarySide) => boundarySide switch
        {
            "N" => new Vector2Int(0, -1),
            "E" => new Vector2Int(1, 0),
            "S" => new Vector2Int(0, 1),
            "W" => new Vector2Int(-1, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(boundarySide)),
        };

        /// <summary>
        /// Maps the settlement gate nearest to the player to the wilderness block that gate leads
        /// into.
        /// </summary>
        private string ResolvePreferredSettlementWildernessRuntimeMapId(
            ArenaWorldLocationDefinitionV02 location,
            ArenaPoint2 point)
        {
            ArenaNormalizedMapPackage package = MapLoader?.CurrentGenerator?.LoadedPackage;
            if (package == null || MapLoader.CurrentGenerator.GeneratedRoot == null)
                return "";
            // The gate list is rebuilt when the loaded map changes or when any cached gate
            // compares equal to null, which is how Unity reports destroyed components.
            if (!string.Equals(cachedSettlementWildernessGateMapId, MapLoader.CurrentMapId, StringComparison.Ordinal) ||
                cachedSettlementWildernessGates.Any(static value => value == null))
            {
                cachedSettlementWildernessGateMapId = MapLoader.CurrentMapId;
                cachedSettlementWildernessGates = MapLoader.CurrentGenerator.GeneratedRoot
                    .GetComponentsInChildren<ArenaWildernessGateRuntimeV01>(true)
                    .Where(static value => value.Direction == ArenaWildernessGateDirectionV01.WestRuntime)
                    .ToArray();
            }
            if (cachedSettlementWildernessGates.Length == 0)
                return "";
            int playerCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.X);
            int playerCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.Y);
            // The nearest gate is chosen by Manhattan distance in cells, with ties broken by
            // smaller SourceY and then smaller SourceX, so the choice is stable across calls.
            ArenaWildernessGateRuntimeV01 gate = cachedSettlementWildernessGates
                .OrderBy(value => Math.Abs(value.SourceX - playerCellX) + Math.Abs(value.SourceY - playerCellY))
                .ThenBy(static value => value.SourceY).ThenBy(static value => value.SourceX)
                .First();
            string side = ArenaWildernessProductRuntimeV01.ResolveBoundarySide(
                package, gate.LevelId, gate.SourceX, gate.SourceY);
            int destinationCellX = gate.SourceX;
            int destinationCellY = gate.SourceY;
            // The destination cell is the gate cell moved one step away from its boundary side.
            // For example, a gate at (10, 0) on side "N" gives (10, 1). An unrecognized side
            // leaves the cell unchanged.
            switch (side)
            {
                case "N": destinationCellY++; break;
                case "E": destinationCellX--; break;
                case "S": destinationCellY--; break;
                case "W": destinationCellX++; break;
            }
            ArenaMapPositionV01 destination = new ArenaMapPositionV01(
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(destinationCellX),
                ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(destinationCellY));
            ArenaWildernessSettlementExitPlanV01 exit =
                ArenaWildernessProductRuntimeV01.ProjectSettlementExitSourceState(
                    side, gate.SourceX, gate.SourceY, destinationCellX, destinationCellY, destination);
            return ArenaWildernessProductRuntimeV01.BuildMapId(
                location.LocationId, exit.WindowBlockX, exit.WindowBlockY);
        }

        /// <summary>
        /// Begins incremental preparation for a window. It does nothing when another preparation is
        /// active or when this map is already prepared, so only one preparation runs at a time.
        /// </summary>
        private void StartWildernessRuntimePreparation(ArenaWildernessRuntimeWindowV01 window)
        {
            if (MapLoader is null || activeWildernessRuntimePreparation is not null ||
                wildernessRuntimePreparedCache.ContainsKey(window.MapId))
                return;
            activeWildernessRuntimePreparationMapId = window.MapId;
            // The result field is cleared first, so AdvanceWildernessRuntimePreparation can tell a
            // delivered package from an old one.
            activeWildernessRuntimePreparedResult = null;
            activeWildernessRuntimePreparation = MapLoader.PrepareVerifiedWildernessPackageIncrementally(
                window,
                window.LevelId,
                true,
                WildernessRuntimePreparationBatchSize,
                value => activeWildernessRuntimePreparedResult = value);
        }

        /// <summary>
        /// Adds a package to the prepared cache and then evicts the least recently used entries
        /// until one remains.
        /// </summary>
        private void StorePreparedWildernessRuntime(ArenaPreparedProductionMapUnityV01 prepared)
        {
            if (MapLoader is null)
                throw new InvalidOperationException("MAP_LOADER_REQUIRED");
            // Single-slot policy during travel: release any older unused package.
            if (wildernessRuntimePreparedCache.TryGetValue(prepared.MapId, out ArenaPreparedProductionMapUnityV01 replaced))
                MapLoader.ReleasePreparedPackage(replaced);
            wildernessRuntimePreparedCache[prepared.MapId] = prepared;
            TouchPreparedWildernessRuntime(prepared.MapId);
            // The new entry was just touched to the tail of the order, so eviction removes older
            // entries first. For example, a cache holding A that stores B has the order A, B; A is
            // then removed and released.
            while (wildernessRuntimePreparedCache.Count > 1 && wildernessRuntimePreparedOrder.First != null)
            {
                string oldest = wildernessRuntimePreparedOrder.First.Value;
                wildernessRuntimePreparedOrder.RemoveFirst();
                if (wildernessRuntimePreparedCache.Remove(oldest, out ArenaPreparedProductionMapUnityV01 oldPackage))
                    MapLoader.ReleasePreparedPackage(oldPackage);
            }
        }

        /// <summary>
        /// Removes a prepared package from the cache without releasing it, so later evictions and
        /// session resets no longer release it. Returns null when no package exists for the map ID.
        /// </summary>
        private ArenaPreparedProductionMapUnityV01 TakePreparedWildernessRuntime(string mapId)
        {
            if (!wildernessRuntimePreparedCache.Remove(mapId, out ArenaPreparedProductionMapUnityV01 prepared))
                return null;
            var node = wildernessRuntimePreparedOrder.Find(mapId);
            if (node != null)
                wildernessRuntimePreparedOrder.Remove(node);
            return prepared;
        }

        /// <summary>
        /// Moves an ID to the tail of the recency list, where the most recently used entries sit.
        /// Find is a linear scan of the linked list.
        /// </summary>
        private void TouchPreparedWildernessRuntime(string mapId)
        {
            var node = wildernessRuntimePreparedOrder.Find(mapId);
            if (node != null)
                wildernessRuntimePreparedOrder.Remove(node);
            wildernessRuntimePreparedOrder.AddLast(mapId);
        }

        /// <summary>
        /// Records a preparation failure. Only the first failure per identity within the current
        /// authority is counted, traced and logged; repeats return early.
        /// </summary>
        private void RecordWildernessPrewarmFailure(string identity, Exception error)
        {
            EnsureWildernessFailureAuthorityCurrent();
            if (!wildernessPrewarmFailures.TryAdd(identity, error))
                return;
            wildernessPrewarmFailureCount++;
            ArenaWildernessTransitionTraceV01.Fail(error, false, true, identity);
            UnityEngine.Debug.LogWarning("WILDERNESS_PREPARATION_FAILED:" + identity + ":" + error.Message);
        }

        /// <summary>
        /// Clears the failure record whenever the authority string changes, which happens when the
        /// direct-source session identity changes or direct source is switched on or off. The
        /// string combines a fixed requirements tag with that session identity.
        /// </summary>
        private void EnsureWildernessFailureAuthorityCurrent()
        {
            string sessionIdentity = ArenaDirectSourceRuntimeV01.Active
                ? ArenaDirectSourceRuntimeV01.SourceSessionIdentity
                : "NON_DIRECT_SOURCE";
            string authorityIdentity =
                "ARENA_WILDERNESS_RUNTIME_PRESENTATION_REQUIREMENTS_V02:9d0d6d8c8a25ba5dc803d818b82a62ddb243ee16eaec0de2f19988b7e5f65807:" +
                sessionIdentity;
            if (string.Equals(wildernessFailureAuthorityIdentity, authorityIdentity, StringComparison.Ordinal))
                return;
            wildernessPrewarmFailures.Clear();
            wildernessPrewarmFailureCount = 0;
            wildernessFailureAuthorityIdentity = authorityIdentity;
        }

        /// <summary>
        /// A cache hit also refreshes recency, so windows that are actually used survive eviction.
        /// </summary>
        private bool TryGetCachedWildernessWindow(string mapId, out ArenaWildernessRuntimeWindowV01 window)
        {
            if (!wildernessWindowCache.TryGetValue(mapId, out window))
                return false;
            TouchWildernessWindow(mapId);
            return true;
        }

        private void StoreWildernessWindow(ArenaWildernessRuntimeWindowV01 window)
        {
            wildernessWindowCache[window.MapId] = window;
            TouchWildernessWindow(window.MapId);
            // Evicts the oldest windows beyond six entries. The world runtime's current map is
            // moved to the tail instead of being evicted. For example, with seven windows whose
            // oldest is the current map, that map moves to the end and the next oldest is removed.
            while (wildernessWindowCache.Count > 6 && wildernessWindowCacheOrder.First != null)
            {
                string oldest = wildernessWindowCacheOrder.First.Value;
                if (string.Equals(oldest, game?.Universal.WorldRuntime.CurrentMapId, StringComparison.Ordinal))
                {
                    TouchWildernessWindow(oldest);
                    continue;
                }
                wildernessWindowCacheOrder.RemoveFirst();
                wildernessWindowCache.Remove(oldest);
                // The prepared package cache has the same lifetime as this coherent window memory. Evicting
                // a window without releasing its inactive generator could silently grow both systems.
                if (MapLoader != null && wildernessRuntimePreparedCache.Remove(oldest, out ArenaPreparedProductionMapUnityV01 prepared))
                {
                    var node = wildernessRuntimePreparedOrder.Find(oldest);
                    if (node != null)
                        wildernessRuntimePreparedOrder.Remove(node);
                    MapLoader.ReleasePreparedPackage(prepared);
                }
            }
        }

        private void TouchWildernessWindow(string mapId)
        {
            var node = wildernessWindowCacheOrder.Find(mapId);
            if (node != null)
                wildernessWindowCacheOrder.Remove(node);
            wildernessWindowCacheOrder.AddLast(mapId);
        }

        /// <summary>
        /// Discards all wilderness streaming state for a new session.
        /// </summary>
        private void ResetWildernessWindowPreparationForSession()
        {
            // Invalidate every completion that was produced by the previous scene instance before the
            // task references are cleared; a completed-but-unobserved task must not store a stale window.
            wildernessPrewarmGeneration++;
            ClearPendingSettlementGateActivation();
            // Both abandoned tasks are given a fault-only continuation before their references are
            // cleared.
            ObserveAbandonedWildernessPrewarmTask();
            ObserveAbandonedWildernessStreamingSourceTask();
            activeWildernessRuntimePreparation = null;
            activeWildernessRuntimePreparationMapId = "";
            activeWildernessRuntimePreparedResult = null;
            if (MapLoader != null)
            {
                // Release every prepared package of this source session before the cache is cleared.
                foreach (ArenaPreparedProductionMapUnityV01 prepared in wildernessRuntimePreparedCache.Values.ToArray())
                    MapLoader.ReleasePreparedPackage(prepared);
                // Prepared packages that were never committed and are not in this cache are
                // released here as well.
                MapLoader.ReleaseAllUncommittedPreparedPackages();
            }
            wildernessRuntimePreparedCache.Clear();
            wildernessRuntimePreparedOrder.Clear();
            wildernessInteriorCache.Clear();
            cachedSettlementWildernessGateMapId = "";
            cachedSettlementWildernessGates = Array.Empty<ArenaWildernessGateRuntimeV01>();
            cachedWildernessRuntimeSelectionSourceMapId = "";
            // The selection cache key is reset to sentinel cells and an empty source identity, so
            // the next call recomputes the target.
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
            // The streaming runtime is unbound by binding an empty map ID with a default position
            // and a null window.
            wildernessStreamingRuntime?.BindActiveWindow("", default, null);
        }

        /// <summary>
        /// Reading Exception inside a fault-only continuation marks a faulted task as observed, so
        /// dropping it does not raise TaskScheduler.UnobservedTaskException.
        /// </summary>
        private void ObserveAbandonedWildernessPrewarmTask()
        {
            if (activeWildernessPrewarmTask is not null)
            {
                _ = activeWildernessPrewarmTask.ContinueWith(
                    static value => _ = value.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            activeWildernessPrewarmTask = null;
            activeWildernessPrewarmRequest = null;
        }

        private void ObserveAbandonedWildernessStreamingSourceTask()
        {
            // The generation is advanced before the task is dropped, so it differs from the value
            // in effect when the abandoned task started.
            wildernessStreamingSourceGeneration++;
            if (wildernessStreamingSourceTask is not null)
            {
                // Abandoning a source task must not leave an unobserved faulted task when the active session ends.
                _ = wildernessStreamingSourceTask.ContinueWith(
                    static value => _ = value.Exception,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            wildernessStreamingSourceTask = null;
        }

        /// <summary>
        /// Returns the upper-cased file name of the package's single PRIMARY_MAP source record. For
        /// example, "pack#dir/a.mif" gives "A.MIF". Single throws when there is no such record or
        /// more than one.
        /// </summary>
        private static string PrimaryMifName(ArenaNormalizedMapPackage package)
        {
            ArenaNormalizedSourceRecord primary = package.Provenance.SourceRecords.Single(static value =>
                string.Equals(value.Role, "PRIMARY_MAP", StringComparison.Ordinal));
            // When the ID contains '#', only the text after the last '#' is used; otherwise the
            // whole ID is treated as the path.
            int hash = primary.SourceId.LastIndexOf('#');
            return Path.GetFileName(hash < 0 ? primary.SourceId : primary.SourceId[(hash + 1)..])
                .ToUpperInvariant();
        }
    }
}
