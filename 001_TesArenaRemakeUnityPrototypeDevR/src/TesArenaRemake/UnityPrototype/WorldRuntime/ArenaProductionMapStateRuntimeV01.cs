using System;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// Keeps the world's map bookkeeping: the persistent state of each visited map, which map is
    /// current, and the player's position on it.
    /// </summary>
    public static class ArenaProductionMapStateRuntimeV01
    {
        /// <summary>
        /// Makes the planned map current. A map seen before keeps its saved state (its identity
        /// must match the plan); a new one gets a fresh state. The player is put at the arrival
        /// point when the plan places the player.
        /// </summary>
        public static ArenaPersistentMapStateV01 Commit(ArenaProductionMapLoadPlanV01 plan, ArenaWorldRuntimeStateV01 world)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (world.Maps.TryGetValue(plan.MapId, out var state))
            {
                state.ValidateIdentity(plan);
            }
            else
            {
                state = new ArenaPersistentMapStateV01
                {
                    MapId = plan.MapId,
                    LocationId = plan.LocationId,
                    MapFamily = plan.MapFamily,
                    PackageSha256 = plan.PackageSha256,
                    PackageCompilerId = plan.PackageCompilerId,
                    PresentationCompilerId = plan.PresentationCompilerId,
                    SourceMapMifName = plan.SourceMapMifName,
                    SourceMapMifSha256 = plan.SourceMapMifSha256,
                };
                world.Maps.Add(plan.MapId, state);
            }
            state.GameSessionGenerationId = plan.GameSessionGenerationId;
            state.WorldGenerationId = plan.WorldGenerationId;
            state.MapGenerationId = plan.MapGenerationId;
            state.LastLevelId = plan.LevelId;
            state.LastArrivalAnchorId = plan.ArrivalAnchorId;
            if (plan.PlacePlayerAtArrival) state.PlayerPosition = plan.ArrivalPoint;
            foreach (var other in world.Maps.Values) other.IsLoaded = false;
            state.IsLoaded = true;
            world.CurrentMapId = plan.MapId;
            world.CurrentLocationId = plan.LocationId;
            world.CurrentLevelId = plan.LevelId;
            world.CurrentArrivalAnchorId = plan.ArrivalAnchorId;
            world.LoadSequence++;
            world.Lifecycle = ArenaProductionMapLifecycleV01.ActiveAuthored;
            return state;
        }

        /// <summary>Stores where the player stands and faces on the current map.</summary>
        public static void CapturePlayer(ArenaWorldRuntimeStateV01 world, ArenaMapPositionV01 position, int facing)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            var current = world.RequireCurrent();
            current.PlayerPosition = position;
            current.PlayerFacing = facing;
        }

        /// <summary>Leaves the world with no current map; the saved map states stay.</summary>
        public static void MarkUnloaded(ArenaWorldRuntimeStateV01 world)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            foreach (var state in world.Maps.Values) state.IsLoaded = false;
            world.CurrentMapId = "";
            world.CurrentLocationId = "";
            world.CurrentLevelId = "";
            world.CurrentArrivalAnchorId = "";
            world.Lifecycle = ArenaProductionMapLifecycleV01.Unloaded;
        }

        /// <summary>
        /// After a saved game is loaded, its maps belong to the new session: every map state takes
        /// the session and world generation, nothing is loaded yet, and the id of the map the save
        /// was on is returned ("" when none) so the caller can enter it.
        /// </summary>
        public static string RebindLoadedSession(ArenaWorldRuntimeStateV01 world, long gameSessionGenerationId, long worldGenerationId)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            foreach (var state in world.Maps.Values)
            {
                state.GameSessionGenerationId = gameSessionGenerationId;
                state.WorldGenerationId = worldGenerationId;
                state.IsLoaded = false;
            }
            string mapId = world.CurrentMapId ?? "";
            if (mapId.Length != 0 && !world.Maps.ContainsKey(mapId)) mapId = "";
            world.Lifecycle = ArenaProductionMapLifecycleV01.Unloaded;
            return mapId;
        }
    }
}
