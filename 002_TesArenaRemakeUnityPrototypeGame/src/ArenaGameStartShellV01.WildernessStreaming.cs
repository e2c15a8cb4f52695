/*
 * Keeps wilderness terrain streaming ahead of the player through several background pipelines. A
 * per-location streaming source is compiled off the main thread and handed to an
 * ArenaWildernessStreamingRuntimeV02 component. Individual block windows are compiled one at a
 * time from a bounded priority queue into a window cache. Cached windows are turned into prepared
 * runtimes by a time-sliced enumerator. Neighbour choice comes from the player's observed
 * traversal heading or the nearest world edge. The Advance methods poll tasks with IsCompleted
 * instead of awaiting them, and results tagged with an older wildernessPrewarmGeneration are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Starts a background compile of the continuous streaming source for the authority's
        /// location. It does nothing if a runtime, a finished source, or an in-flight task already
        /// targets that location, so repeated calls with the same location are cheap no-ops.
        /// </summary>
        private void EnsureWildernessContinuousStreaming(WildernessWindowCompileAuthority authority)
        {
            if (wildernessStreamingRuntime != null
                && string.Equals(wildernessStreamingRuntime.LocationId, authority.LocationId, StringComparison.Ordinal))
            {
                return;
            }
            if (wildernessStreamingSource != null
                && string.Equals(wildernessStreamingSource.LocationId, authority.LocationId, StringComparison.Ordinal))
            {
                return;
            }
            if (wildernessStreamingSourceTask != null
                && string.Equals(wildernessStreamingSourceLocationId, authority.LocationId, StringComparison.Ordinal))
            {
                return;
            }

            // Any previous task is dealt with before the fields are overwritten, since its result
            // would otherwise be lost with no observer.
            ObserveAbandonedWildernessStreamingSourceTask();
            wildernessStreamingSource = null;
            wildernessStreamingFailure = "";
            wildernessStreamingSourceLocationId = authority.LocationId;
            // Captures the generation so AdvanceWildernessContinuousStreaming can drop this source
            // if the generation changes while the task runs.
            wildernessStreamingSourceGeneration = wildernessPrewarmGeneration;
            // Copied to a local so the worker thread uses the root current at scheduling time
            // rather than reading the field later.
            var sourceRoot = wildernessSourceRoot;
            // The source is requested at block 31,31, the middle of the 0..62 block range that the
            // bounds checks in this file allow.
            wildernessStreamingSourceTask = Task.Run(
                () => ArenaWildernessProductRuntimeV01.CompileStreamingSource(
                    sourceRoot,
                    new ArenaWildernessRuntimeWindowRequestV01(
                        authority.LocationId,
                        authority.GeneratorSeed,
                        authority.SettlementBaseMifContext,
                        authority.ClimateClass,
                        31,
                        31),
                    authority.SettlementPackage));
        }

        /// <summary>
        /// Harvests a finished source task, configures the streaming runtime once a source exists,
        /// then binds the runtime to the current map and player position. It keeps reporting an
        /// empty binding while no playable controller or generated root exists.
        /// </summary>
        private void AdvanceWildernessContinuousStreaming()
        {
            var running = wildernessStreamingSourceTask;
            if (running != null && running.IsCompleted)
            {
                // Cleared before GetResult so a faulted task is observed once and not rethrown on
                // every later call.
                wildernessStreamingSourceTask = null;
                try
                {
                    var source = running.GetAwaiter().GetResult();
                    // A source compiled under an older generation is discarded, leaving
                    // wildernessStreamingSource null until a new compile is requested.
                    if (wildernessStreamingSourceGeneration == wildernessPrewarmGeneration)
                    {
                        wildernessStreamingSource = source;
                    }
                }
                catch (Exception exception)
                {
                    wildernessStreamingFailure = exception.Message;
                    Debug.LogWarning("WILDERNESS_CONTINUOUS_STREAMING_SOURCE_FAILED:" + exception.Message);
                }
            }
            if (wildernessStreamingSource != null)
            {
                if (wildernessStreamingRuntime == null
                    || !string.Equals(wildernessStreamingRuntime.LocationId, wildernessStreamingSource.LocationId, StringComparison.Ordinal))
                {
                    // Uses the current generator's presentation compiler and falls back to the
                    // bootstrap generator's. Without either, configuration is skipped and retried
                    // on a later call.
                    var generatorPresentation = MapLoader?.CurrentGenerator?.PresentationCompiler;
                    var bootstrapPresentation = MapLoader?.BootstrapGenerator?.PresentationCompiler;
                    var presentation = generatorPresentation ?? bootstrapPresentation;
                    if (presentation != null && MapLoader != null)
                    {
                        var executionAssets = presentation.RequiredAssets;
                        if (ArenaDirectSourceRuntimeV01.Active)
                        {
                            // In direct-source mode configuration waits for the artifact prewarm.
                            // This return also skips the window binding below for this call.
                            var prewarm = wildernessPresentationPrewarmTask;
                            if (prewarm != null && prewarm.IsCompleted == false) return;
                        }
                        // Direct-source mode replaces the presentation's required assets with the
                        // source-complete wilderness catalog for the authority's settlement
                        // package.
                        if (ArenaDirectSourceRuntimeV01.Active && wildernessCompileAuthority != null)
                        {
                            executionAssets = ArenaHydratedMapAssetsV01.LoadSourceCompleteWildernessCatalog(
                                presentation.RequiredProfile,
                                wildernessCompileAuthority.SettlementPackage);
                        }
                        // The object cast makes this a plain reference test instead of Unity's
                        // overloaded null check. An existing component on the loader is reused
                        // before a new one is added.
                        if ((object)wildernessStreamingRuntime == null)
                            wildernessStreamingRuntime = MapLoader.GetComponent<ArenaWildernessStreamingRuntimeV02>()
                                ?? MapLoader.gameObject.AddComponent<ArenaWildernessStreamingRuntimeV02>();
                        wildernessStreamingRuntime.Configure(wildernessStreamingSource, executionAssets, presentation.RequiredProfile);
                    }
                }
            }
            // Nothing to bind until some source has configured a runtime.
            if (wildernessStreamingRuntime == null) return;
            if (PlayableController == null || MapLoader?.CurrentGenerator?.GeneratedRoot == null)
            {
                // An empty map id with a null root unbinds the runtime while the player or
                // generated map is unavailable.
                wildernessStreamingRuntime.BindActiveWindow("", default, null);
                return;
            }
            wildernessStreamingRuntime.BindActiveWindow(
                MapLoader.CurrentMapId,
                PlayableController.PlayerPoint(),
                MapLoader.CurrentGenerator.GeneratedRoot);
        }

        /// <summary>
        /// Runs the source-complete wilderness artifact prewarm once in direct-source mode. It
        /// starts the task on the first call, polls it on later calls, and sets the observed flag
        /// on completion or on a synchronous start failure. After that the method returns
        /// immediately.
        /// </summary>
        private void AdvanceWildernessPresentationPrewarm()
        {
            if (!ArenaDirectSourceRuntimeV01.Active || wildernessPresentationPrewarmObserved) return;
            if (wildernessPresentationPrewarmTask == null)
            {
                try
                {
                    wildernessPresentationPrewarmTask = ArenaHydratedMapAssetsV01.PrewarmSourceCompleteWildernessArtifacts();
                }
                catch (Exception exception)
                {
                    // A start that throws is marked observed too, so the prewarm is not retried
                    // every call.
                    wildernessPresentationPrewarmObserved = true;
                    wildernessPresentationPrewarmFailure = exception.Message;
                    Debug.LogWarning("WILDERNESS_PRESENTATION_ARTIFACT_PREWARM_FAILED:" + exception.Message);
                    return;
                }
            }
            // Still running; the result is checked on a later call.
            if (!wildernessPresentationPrewarmTask.IsCompleted) return;
            wildernessPresentationPrewarmObserved = true;
            try
            {
                wildernessPresentationPrewarmTask.GetAwaiter().GetResult();
                Debug.Log("WILDERNESS_PRESENTATION_ARTIFACT_PREWARM=PASS");
            }
            catch (Exception exception)
            {
                wildernessPresentationPrewarmFailure = exception.Message;
                Debug.LogWarning("WILDERNESS_PRESENTATION_ARTIFACT_PREWARM_FAILED:" + exception.Message);
            }
        }

        /// <summary>
        /// Adds a window compile request for one block and returns true only when a new entry
        /// enters the queue. Cached windows are touched, and failed or active ones are ignored.
        /// wildernessPrewarmQueue and wildernessPrewarmQueuedMapIds must stay in step: every add or
        /// remove on the list is mirrored in the set.
        /// </summary>
        private bool TryQueueWildernessWindowPrewarm(string locationId, int blockX, int blockY, bool priority = false)
        {
            EnsureWildernessFailureAuthorityCurrent();
            var mapId = ArenaWildernessProductRuntimeV01.BuildMapId(locationId, blockX, blockY);
            // Already compiled: the window is touched instead of being queued again.
            if (wildernessWindowCache.ContainsKey(mapId))
            {
                TouchWildernessWindow(mapId);
                return false;
            }
            // Known failures are not retried here, and the request currently compiling is not
            // queued twice.
            if (wildernessPrewarmFailures.ContainsKey(mapId)
                || (activeWildernessPrewarmRequest != null
                    && string.Equals(activeWildernessPrewarmRequest.MapId, mapId, StringComparison.Ordinal)))
                return false;

            // A duplicate never adds a second entry. A priority duplicate is found by a linear
            // scan and moved to the head.
            if (wildernessPrewarmQueuedMapIds.Contains(mapId))
            {
                if (priority)
                {
                    var existing = wildernessPrewarmQueue.First;
                    while (existing != null && !string.Equals(existing.Value.MapId, mapId, StringComparison.Ordinal))
                        existing = existing.Next;
                    if (existing != null)
                    {
                        wildernessPrewarmQueue.Remove(existing);
                        wildernessPrewarmQueue.AddFirst(existing);
                    }
                }
                return false;
            }

            // The request records the current generation so AdvanceWildernessPrewarm and
            // CompleteActiveWildernessPrewarm can recognise it as stale later.
            var request = new WildernessWindowPrewarmRequest(
                wildernessPrewarmGeneration,
                mapId,
                blockX,
                blockY,
                ResolveWildernessCompileAuthority(locationId));
            // The queue holds at most 8 requests. A normal request is dropped when the queue is
            // full.
            if (!priority && wildernessPrewarmQueue.Count >= 8)
                return false;
            // A priority request evicts from the tail instead. With 8 queued, one tail entry
            // leaves (7), then the new request goes to the head (8 again).
            while (priority
                && wildernessPrewarmQueue.Count >= 8
                && wildernessPrewarmQueue.Last != null)
            {
                wildernessPrewarmQueuedMapIds.Remove(wildernessPrewarmQueue.Last.Value.MapId);
                wildernessPrewarmQueue.RemoveLast();
            }
            if (priority)
                wildernessPrewarmQueue.AddFirst(request);
            else
                wildernessPrewarmQueue.AddLast(request);
            wildernessPrewarmQueuedMapIds.Add(mapId);
            return true;
        }

        /// <summary>
        /// Precomputes every offset ordering for the five allowed direction values, zero and the
        /// four unit axes. The result is indexed as [preferred, heading] in the same order
        /// WildernessPreloadDirectionIndex uses.
        /// </summary>
        private static IReadOnlyList<Vector2Int>[,] BuildWildernessPreloadOffsetCache() {
            var directions = new[] {
                Vector2Int.zero,
                Vector2Int.left,
                Vector2Int.right,
                Vector2Int.down,
                Vector2Int.up,
            };
            // 5 by 5 entries, each a read-only array so callers cannot reorder the shared lists.
            var cache = new IReadOnlyList<Vector2Int>[directions.Length, directions.Length];
            for (var preferred = 0; preferred < directions.Length; preferred++)
                for (var heading = 0; heading < directions.Length; heading++)
                    cache[preferred, heading] = Array.AsReadOnly(
                        BuildWildernessPreloadOffsets(directions[preferred], directions[heading]));
            return cache;
        }

        /// <summary>
        /// Maps a direction to its cache index. Diagonals and longer vectors throw, naming the
        /// offending parameter.
        /// </summary>
        private static int WildernessPreloadDirectionIndex(Vector2Int direction, string parameterName) {
            if (direction == Vector2Int.zero) return 0;
            if (direction == Vector2Int.left) return 1;
            if (direction == Vector2Int.right) return 2;
            if (direction == Vector2Int.down) return 3;
            if (direction == Vector2Int.up) return 4;
            throw new ArgumentOutOfRangeException(parameterName);
        }

        /// <summary>
        /// Lookup into the precomputed table. It returns the same list instance on every call for a
        /// given pair of directions.
        /// </summary>
        public static IReadOnlyList<Vector2Int> WildernessPreloadOffsets(Vector2Int preferredDirection, Vector2Int traversalHeading) {
            return WildernessPreloadOffsetCache[
                WildernessPreloadDirectionIndex(preferredDirection, nameof(preferredDirection)),
                WildernessPreloadDirectionIndex(traversalHeading, nameof(traversalHeading))];
        }

        /// <summary>
        /// Builds the preload order of block offsets. The base set is the 24 offsets of a 5 by 5
        /// square around the block, and a non-zero heading adds heading×3 and heading×4, giving 26.
        /// Ordering puts the preferred direction first, then the Chebyshev ring, then Manhattan
        /// distance. Offsets more aligned with the heading come first, with y and then x as
        /// tie-breaks. For preferred and heading both (1,0): (1,0), (0,-1), (0,1), (-1,0), then
        /// (1,-1), (1,1), (-1,-1), (-1,1), then ring two.
        /// </summary>
        private static Vector2Int[] BuildWildernessPreloadOffsets(Vector2Int preferredDirection, Vector2Int traversalHeading)
        {
            var offsets = new List<Vector2Int>();
            for (var deltaY = -2; deltaY <= 2; deltaY++)
            for (var deltaX = -2; deltaX <= 2; deltaX++)
            {
                // The current block itself is never a preload target.
                if (deltaX == 0 && deltaY == 0) continue;
                offsets.Add(new Vector2Int(deltaX, deltaY));
            }
            // Looks further ahead only along the direction of travel, beyond the 5 by 5 square.
            if (traversalHeading != Vector2Int.zero)
                for (var distance = 3; distance <= 4; distance++)
                    offsets.Add(traversalHeading * distance);
            return offsets
                .Distinct()
                .OrderBy(offset => offset == preferredDirection ? 0 : 1)
                .ThenBy(offset => Math.Max(Math.Abs(offset.x), Math.Abs(offset.y)))
                .ThenBy(offset => Math.Abs(offset.x) + Math.Abs(offset.y))
                .ThenByDescending(offset => offset.x * traversalHeading.x + offset.y * traversalHeading.y)
                .ThenBy(offset => offset.y)
                .ThenBy(offset => offset.x)
                .ToArray();
        }

        /// <summary>
        /// Queues prewarm requests around the player's current block. In a settlement, only the
        /// preferred wilderness block is queued. In the wilderness, the first five ordered offsets
        /// are queued, all as priority.
        /// </summary>
        private void QueueWildernessPrewarmCandidates()
        {
            if (transitionInProgress || game == null || MapLoader == null || PlayableController == null || travelTerrain == null)
                return;
            var locationId = game.Universal.WorldMap.CurrentLocationId;
            if (string.IsNullOrWhiteSpace(locationId))
                return;
            try
            {
                var location = travelLocations.Require(locationId);
                if (location.IsBootstrapLocation || !location.Active)
                    return;
                // The loaded map is the location's settlement map. Nothing is queued when no
                // preferred wilderness block resolves and the empty id fails to parse.
                if (string.Equals(MapLoader.CurrentMapId, location.DestinationMapId, StringComparison.Ordinal))
                {
                    if (ArenaWildernessProductRuntimeV01.TryParseMapId(
                            ResolvePreferredWildernessRuntimeMapId(),
                            out _,
                            out var settlementBlockX,
                            out var settlementBlockY))
                        TryQueueWildernessWindowPrewarm(locationId, settlementBlockX, settlementBlockY, true);
                    return;
                }
                // Only a wilderness map belonging to the current location gets neighbour prewarms.
                if (!ArenaWildernessProductRuntimeV01.TryParseMapId(MapLoader.CurrentMapId, out var loadedLocation, out var blockX, out var blockY)
                    || !string.Equals(loadedLocation, locationId, StringComparison.Ordinal))
                    return;
                // Touches the window in use so it keeps its place in the cache.
                if (wildernessWindowCache.ContainsKey(MapLoader.CurrentMapId))
                    TouchWildernessWindow(MapLoader.CurrentMapId);
                var playerPoint = PlayableController.PlayerPoint();
                var heading = ObserveWildernessTraversalHeading(MapLoader.CurrentMapId, playerPoint);
                var preferredDirection = PreferredWildernessRuntimeDirection(playerPoint, heading);
                var offsets = WildernessPreloadOffsets(preferredDirection, heading);
                // Caps the batch at five offsets, the first entries of the ordering.
                var queueSlots = Math.Min(
                    5,
                    offsets.Count);
                // Walks the batch backwards because each priority insert goes to the queue head,
                // so offsets[0] ends up first in the queue.
                for (var index = queueSlots - 1; index >= 0; index--)
                {
                    var offset = offsets[index];
                    var candidateBlockX = blockX + offset.x;
                    var candidateBlockY = blockY + offset.y;
                    // Blocks outside the 63 by 63 grid (0..62) are skipped. The remaining slots
                    // are not refilled from later offsets.
                    if (candidateBlockX < 0 || candidateBlockX >= 63
                        || candidateBlockY < 0 || candidateBlockY >= 63) continue;
                    TryQueueWildernessWindowPrewarm(locationId, candidateBlockX, candidateBlockY, true);
                }
            }
            catch (Exception exception)
            {
                // A failure here is recorded under an AUTHORITY-prefixed location key instead of a
                // map id.
                RecordWildernessPrewarmFailure("AUTHORITY:" + locationId, exception);
            }
        }

        /// <summary>
        /// Harvests a finished compile without blocking, then starts the next queued request. At
        /// most one window compile runs at a time. The loop keeps popping until a task starts or
        /// the queue is empty.
        /// </summary>
        private void AdvanceWildernessPrewarm()
        {
            CompleteActiveWildernessPrewarm(false);
            while (activeWildernessPrewarmTask == null && wildernessPrewarmQueue.First != null)
            {
                var request = wildernessPrewarmQueue.First.Value;
                wildernessPrewarmQueue.RemoveFirst();
                wildernessPrewarmQueuedMapIds.Remove(request.MapId);
                // Stale, already cached, and previously failed requests are discarded here; they
                // may have become so while queued.
                if (request.Generation != wildernessPrewarmGeneration
                    || wildernessWindowCache.ContainsKey(request.MapId)
                    || wildernessPrewarmFailures.ContainsKey(request.MapId))
                    continue;

                // Set before the task starts so TryQueueWildernessWindowPrewarm treats this map id
                // as in progress.
                activeWildernessPrewarmRequest = request;
                var sourceRoot = wildernessSourceRoot;
                activeWildernessPrewarmTask = Task.Run(() => ArenaWildernessProductRuntimeV01.CompileStreamingWindow(
                    sourceRoot,
                    new ArenaWildernessRuntimeWindowRequestV01(
                        request.Authority.LocationId,
                        request.Authority.GeneratorSeed,
                        request.Authority.SettlementBaseMifContext,
                        request.Authority.ClimateClass,
                        request.BlockX,
                        request.BlockY),
                    request.Authority.SettlementPackage));
            }
        }

        /// <summary>
        /// Collects the active window compile. With waitForCompletion true it blocks the caller on
        /// GetResult; otherwise an unfinished task is left alone. A successful window is stored, a
        /// failure is recorded under its map id, and the next queued request is started.
        /// </summary>
        private void CompleteActiveWildernessPrewarm(bool waitForCompletion)
        {
            if (activeWildernessPrewarmTask == null || activeWildernessPrewarmRequest == null
                || (!waitForCompletion && !activeWildernessPrewarmTask.IsCompleted))
                return;
            var task = activeWildernessPrewarmTask;
            var request = activeWildernessPrewarmRequest;
            // Both fields are cleared before GetResult so a throwing task cannot leave a stale
            // active request behind.
            activeWildernessPrewarmTask = null;
            activeWildernessPrewarmRequest = null;
            try
            {
                var window = task.GetAwaiter().GetResult();
                // A stale result is dropped. This return leaves the method early, so the next
                // queued request is not started in this call.
                if (request.Generation != wildernessPrewarmGeneration) return;
                // A window whose id differs from the request is turned into a recorded failure
                // through the catch below.
                if (!string.Equals(window.MapId, request.MapId, StringComparison.Ordinal))
                    throw new InvalidOperationException("WILDERNESS_RUNTIME_WINDOW_IDENTITY_MISMATCH");
                StoreWildernessWindow(window);
                wildernessPrewarmCompletedCount++;
            }
            catch (Exception exception)
            {
                // Failures from an older generation are not recorded, so the block can be tried
                // again under the new generation.
                if (request.Generation == wildernessPrewarmGeneration)
                    RecordWildernessPrewarmFailure(request.MapId, exception);
            }
            // A finished task has left the active slot empty, so the inner
            // CompleteActiveWildernessPrewarm call returns at once and a new task can start.
            AdvanceWildernessPrewarm();
        }

        /// <summary>
        /// Steps the active runtime preparation enumerator for about 2 ms per call. When it
        /// finishes, the prepared runtime is stored after an identity check. Afterwards, or when
        /// nothing is active, it looks for the next predicted block whose window is cached and
        /// starts preparing it.
        /// </summary>
        private void AdvanceWildernessRuntimePreparation()
        {
            if (MapLoader == null) return;
            if (activeWildernessRuntimePreparation != null)
            {
                // Start timestamp of this call's time slice; elapsed time is measured from it.
                var deadline = Stopwatch.GetTimestamp();
                while (activeWildernessRuntimePreparation != null)
                {
                    bool pending;
                    try
                    {
                        pending = activeWildernessRuntimePreparation.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        // A throwing step clears all three preparation fields before recording the
                        // failure, so the next call can start fresh.
                        var failedMapId = activeWildernessRuntimePreparationMapId;
                        activeWildernessRuntimePreparation = null;
                        activeWildernessRuntimePreparationMapId = "";
                        activeWildernessRuntimePreparedResult = null;
                        RecordWildernessPrewarmFailure(failedMapId, exception);
                        return;
                    }
                    if (!pending)
                    {
                        // The enumerator must have set the result before finishing. This
                        // exception, and the mismatch below, are thrown outside the try and reach
                        // the caller.
                        var prepared = activeWildernessRuntimePreparedResult
                            ?? throw new InvalidOperationException("WILDERNESS_RUNTIME_PREPARATION_DID_NOT_COMPLETE");
                        var completedMapId = activeWildernessRuntimePreparationMapId;
                        activeWildernessRuntimePreparation = null;
                        activeWildernessRuntimePreparationMapId = "";
                        activeWildernessRuntimePreparedResult = null;
                        // A package prepared for another map is released before throwing, so it is
                        // not leaked.
                        if (!string.Equals(prepared.MapId, completedMapId, StringComparison.Ordinal))
                        {
                            MapLoader.ReleasePreparedPackage(prepared);
                            throw new InvalidOperationException("WILDERNESS_PREPARED_RUNTIME_IDENTITY_MISMATCH");
                        }
                        StorePreparedWildernessRuntime(prepared);
                        break;
                    }
                    // Converts ticks to milliseconds. At 10,000,000 ticks per second, 25,000 ticks
                    // is 2.5 ms, which stops the slice.
                    var elapsedMilliseconds = (Stopwatch.GetTimestamp() - deadline)
                        * 1000d / Stopwatch.Frequency;
                    if (elapsedMilliseconds >= 2d)
                        break;
                }
                if (activeWildernessRuntimePreparation != null) return;
            }

            // Prepared entries are touched and skipped. The first candidate without a cached
            // window stops the search, and at most one preparation starts per call.
            foreach (var preferredMapId in ResolvePredictiveWildernessRuntimeMapIds())
            {
                if (wildernessRuntimePreparedCache.ContainsKey(preferredMapId))
                {
                    TouchPreparedWildernessRuntime(preferredMapId);
                    continue;
                }
                if (!TryGetCachedWildernessWindow(preferredMapId, out var window))
                    break;
                StartWildernessRuntimePreparation(window);
                return;
            }
        }

        /// <summary>
        /// Chooses the wilderness block to prepare next from the current map, the player's cell and
        /// the traversal heading. In the wilderness it is the in-bounds neighbour in the preferred
        /// direction; on the settlement map it comes from
        /// ResolvePreferredSettlementWildernessRuntimeMapId. Otherwise it is empty.
        /// </summary>
        private string ResolvePreferredWildernessRuntimeMapId()
        {
            if (game == null || MapLoader == null || PlayableController == null)
                return "";
            var locationId = game.Universal.WorldMap.CurrentLocationId;
            if (string.IsNullOrWhiteSpace(locationId)) return "";
            var playerPoint = game.Dungeon.Player.Position;
            var sourceMapId = MapLoader.CurrentMapId;
            // Heading observation runs before the cache check, so sampling state advances on every
            // call.
            var heading = ObserveWildernessTraversalHeading(sourceMapId, playerPoint);
            var cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerPoint.X);
            var cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerPoint.Y);
            // The answer is memoised on map, cell and heading and recomputed only when one of them
            // changes. On a hit, the prepared runtime is not touched.
            if (string.Equals(
                    cachedWildernessRuntimeSelectionSourceMapId,
                    sourceMapId,
                    StringComparison.Ordinal)
                && cachedWildernessRuntimeSelectionCellX == cellX
                && cachedWildernessRuntimeSelectionCellY == cellY
                && cachedWildernessRuntimeSelectionHeadingX == heading.x
                && cachedWildernessRuntimeSelectionHeadingY == heading.y)
                return cachedWildernessRuntimeSelectionTargetMapId;
            var targetMapId = "";
            if (ArenaWildernessProductRuntimeV01.TryParseMapId(sourceMapId, out var sourceLocationId, out var sourceBlockX, out var sourceBlockY))
            {
                if (string.Equals(locationId, sourceLocationId, StringComparison.Ordinal))
                {
                    var direction = PreferredWildernessRuntimeDirection(playerPoint, heading);
                    if (direction != Vector2Int.zero)
                        TryResolveWildernessNeighborMapId(locationId, sourceBlockX, sourceBlockY, direction, out targetMapId);
                }
            }
            else
            {
                // Outside the wilderness, only the location's destination map yields a target.
                var location = travelLocations.Require(locationId);
                if (string.Equals(sourceMapId, location.DestinationMapId, StringComparison.Ordinal))
                    targetMapId = ResolvePreferredSettlementWildernessRuntimeMapId(location, playerPoint);
            }
            // The memo is stored even for an empty target, so a position with no target is not
            // re-resolved until it changes.
            cachedWildernessRuntimeSelectionSourceMapId = sourceMapId;
            cachedWildernessRuntimeSelectionCellX = cellX;
            cachedWildernessRuntimeSelectionCellY = cellY;
            cachedWildernessRuntimeSelectionHeadingX = heading.x;
            cachedWildernessRuntimeSelectionHeadingY = heading.y;
            cachedWildernessRuntimeSelectionTargetMapId = targetMapId;
            if (targetMapId.Length > 0 && wildernessRuntimePreparedCache.ContainsKey(targetMapId))
                TouchPreparedWildernessRuntime(targetMapId);
            return targetMapId;
        }

        /// <summary>
        /// Builds the map id of the block one step in direction. It returns false with an empty id
        /// when the step leaves the 0..62 grid; for example block 62 stepping right gives 63, which
        /// fails.
        /// </summary>
        private static bool TryResolveWildernessNeighborMapId(
            string locationId,
            int blockX,
            int blockY,
            Vector2Int direction,
            out string mapId)
        {
            var neighborX = blockX + direction.x;
            var neighborY = blockY + direction.y;
            if (neighborX < 0 || neighborX >= 63
                || neighborY < 0 || neighborY >= 63)
            {
                mapId = "";
                return false;
            }

            mapId = ArenaWildernessProductRuntimeV01.BuildMapId(locationId, neighborX, neighborY);
            return true;
        }

        /// <summary>
        /// Lists the blocks to prepare next, in priority order. On a non-wilderness map this is
        /// just the preferred settlement target. In the wilderness it walks the preload ordering
        /// and keeps the first in-bounds offset that is adjacent (ring one) or on the heading line
        /// up to four blocks out. With a limit of one, at most one id is returned.
        /// </summary>
        private IReadOnlyList<string> ResolvePredictiveWildernessRuntimeMapIds()
        {
            if (MapLoader == null || game == null) return Array.Empty<string>();
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                    MapLoader.CurrentMapId,
                    out var locationId,
                    out var blockX,
                    out var blockY))
            {
                // An empty preferred id becomes an empty list, so callers never see a blank map
                // id.
                var mapId = ResolvePreferredWildernessRuntimeMapId();
                return mapId.Length == 0 ? Array.Empty<string>() : new[] { mapId };
            }

            var playerPoint = game.Dungeon.Player.Position;
            var heading = ObserveWildernessTraversalHeading(MapLoader.CurrentMapId, playerPoint);
            var preferredDirection = PreferredWildernessRuntimeDirection(playerPoint, heading);
            var queuedMapIds = new List<string>(1);
            var seenMapIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var offset in WildernessPreloadOffsets(preferredDirection, heading))
            {
                var distance = Math.Max(Math.Abs(offset.x), Math.Abs(offset.y));
                // Accepts offsets that are exact multiples of the heading; the ordering puts the
                // heading offset itself first when heading is set.
                var isMovementHorizon = heading != Vector2Int.zero
                    && offset.x == heading.x * distance
                    && offset.y == heading.y * distance
                    && distance <= 4;
                if (distance <= 1 || isMovementHorizon)
                {
                    if (TryResolveWildernessNeighborMapId(locationId, blockX, blockY, offset, out var candidateMapId)
                        && seenMapIds.Add(candidateMapId))
                    {
                        queuedMapIds.Add(candidateMapId);
                        // Stops at the first accepted id. Heading right at block (62,10), (1,0) is
                        // out of bounds and (0,-1) gives (62,9).
                        if (queuedMapIds.Count >= 1)
                            break;
                    }
                }
            }
            return queuedMapIds;
        }

        /// <summary>
        /// Tracks a unit heading from player movement inside one wilderness map. Non-wilderness
        /// maps return zero without touching state. Entering a new map resets the sample point but
        /// keeps the last heading, so travel direction carries across block boundaries.
        /// </summary>
        private Vector2Int ObserveWildernessTraversalHeading(string sourceMapId, ArenaPoint2 point)
        {
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                    sourceMapId, out _, out var blockX, out var blockY))
                return Vector2Int.zero;
            // A stored heading that is not zero or a unit axis is replaced by the edge-based
            // direction, so the value stays valid for WildernessPreloadOffsets.
            if (Math.Abs(wildernessTraversalHeading.x) + Math.Abs(wildernessTraversalHeading.y) > 1)
                wildernessTraversalHeading = PreferredWildernessRuntimeDirection(
                    point, wildernessTraversalHeading);
            if (!string.Equals(wildernessTraversalSampleMapId, sourceMapId, StringComparison.Ordinal))
            {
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
            var delta = new Vector2Int(
                point.X - wildernessTraversalSamplePoint.X,
                point.Y - wildernessTraversalSamplePoint.Y);
            // Headings change only after at least 32 arena units of Manhattan movement from the
            // last sample. Smaller moves accumulate because the sample point is not updated.
            if (Math.Abs(delta.x) + Math.Abs(delta.y) < 32)
                return wildernessTraversalHeading;

            wildernessTraversalSamplePoint = point;
            // The dominant axis wins, with ties going to x. A delta of (20,20) becomes (1,0), and
            // (10,-40) becomes (0,-1).
            wildernessTraversalHeading = Math.Abs(delta.x) >= Math.Abs(delta.y)
                ? new Vector2Int(Math.Sign(delta.x), 0)
                : new Vector2Int(0, Math.Sign(delta.y));
            return wildernessTraversalHeading;
        }

        /// <summary>
        /// Picks the world edge the point is closest to within the lead distance, or zero when none
        /// is that close. Checks run west, east, then negative and positive Y, and a strict
        /// less-than keeps the earlier edge on ties.
        /// </summary>
        public static Vector2Int PreferredWildernessRuntimeDirection(ArenaPoint2 point)
        {
            // Measured in arena units. The positive edges trigger when 12288 minus the coordinate
            // is below the lead, the negative edges when the coordinate is below twice the lead.
            var worldExtent = 12288;
            var lead = WildernessRuntimePreparationLeadArenaUnits;
            var bestDistance = lead;
            var preferred = Vector2Int.zero;
            // Keeps the smallest distance seen so far. Since the search starts at lead, only
            // distances under lead can win.
            void Consider(int distance, int deltaX, int deltaY)
            {
                if (distance >= bestDistance) return;
                bestDistance = distance;
                preferred = new Vector2Int(deltaX, deltaY);
            }
            Consider(point.X - lead, -1, 0);
            Consider(worldExtent - point.X, 1, 0);
            Consider(point.Y - lead, 0, -1);
            Consider(worldExtent - point.Y, 0, 1);
            return preferred;
        }

        /// <summary>
        /// A unit heading takes precedence, and otherwise the nearest edge decides. A zero or
        /// non-unit heading falls back to the edge test.
        /// </summary>
        public static Vector2Int PreferredWildernessRuntimeDirection(ArenaPoint2 point, Vector2Int traversalHeading)
        {
            return Math.Abs(traversalHeading.x) + Math.Abs(traversalHeading.y) == 1
                ? traversalHeading
                : PreferredWildernessRuntimeDirection(point);
        }

        /// <summary>
        /// Uses the same per-axis edge thresholds as PreferredWildernessRuntimeDirection, but each
        /// axis is evaluated independently. The result is non-zero only when the point is near an
        /// edge on both axes at once, giving a diagonal.
        /// </summary>
        public static Vector2Int PreferredWildernessRuntimeDiagonalDirection(ArenaPoint2 point)
        {
            var worldExtent = 12288;
            var lead = WildernessRuntimePreparationLeadArenaUnits;
            var x = point.X - lead < WildernessRuntimePreparationLeadArenaUnits ? -1
                : worldExtent - point.X < WildernessRuntimePreparationLeadArenaUnits ? 1 : 0;
            var y = point.Y - lead < WildernessRuntimePreparationLeadArenaUnits ? -1
                : worldExtent - point.Y < WildernessRuntimePreparationLeadArenaUnits ? 1 : 0;
            return x == 0 || y == 0 ? Vector2Int.zero : new Vector2Int(x, y);
        }

        /// <summary>
        /// Maps a boundary side letter to a block step, with N as negative Y and S as positive Y,
        /// matching the edge directions above. Any other value, including null, throws.
        /// </summary>
        public static Vector2Int WildernessBoundaryDirection(string boundarySide)
        {
            switch (boundarySide)
            {
                case "N":
                    return new Vector2Int(0, -1);
                case "E":
                    return new Vector2Int(1, 0);
                case "S":
                    return new Vector2Int(0, 1);
                case "W":
                    return new Vector2Int(-1, 0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(boundarySide));
            }
        }
    }
}
