using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// A request to load one map level: which package (by id and hash), the session, world and
    /// map generations it belongs to, whether saved state is restored, and where the player
    /// arrives (an anchor, or an exact point when one is given). A transition cell named in
    /// SuppressedTransitionCellId does not fire until the player has left it.
    /// </summary>
    public sealed class ArenaProductionMapLoadRequestV01
    {
        public ArenaProductionMapLoadRequestV01(
            string mapId,
            string locationId,
            string levelId,
            string arrivalAnchorId,
            string packageSha256,
            long gameSessionGenerationId,
            long worldGenerationId,
            long mapGenerationId,
            bool ReusePersistentMapState,
            bool RestoreAuthoritativeRuntimeState,
            ArenaMapPositionV01? OriginalWldArrivalPoint = null,
            string suppressedTransitionCellId = "")
        {
            if (string.IsNullOrWhiteSpace(mapId)) throw new ArgumentException("Map id is required.", nameof(mapId));
            MapId = mapId;
            LocationId = locationId ?? "";
            LevelId = levelId ?? "";
            ArrivalAnchorId = arrivalAnchorId ?? "";
            PackageSha256 = packageSha256 ?? "";
            GameSessionGenerationId = gameSessionGenerationId;
            WorldGenerationId = worldGenerationId;
            MapGenerationId = mapGenerationId;
            // Callers name the flags after what they restore: the persistent map state is reused,
            // and the authoritative runtime state (the player at the arrival) is restored.
            RestoreExistingState = ReusePersistentMapState;
            PlacePlayerAtArrival = RestoreAuthoritativeRuntimeState;
            ExplicitArrivalPoint = OriginalWldArrivalPoint;
            SuppressedTransitionCellId = suppressedTransitionCellId ?? "";
        }

        public string MapId { get; }
        public string LocationId { get; }
        public string LevelId { get; }
        public string ArrivalAnchorId { get; }
        public string PackageSha256 { get; }
        public long GameSessionGenerationId { get; }
        public long WorldGenerationId { get; }
        public long MapGenerationId { get; }
        public bool RestoreExistingState { get; }
        public bool PlacePlayerAtArrival { get; }
        public ArenaMapPositionV01? ExplicitArrivalPoint { get; }
        public string SuppressedTransitionCellId { get; }
        /// <summary>Terrain mutations (key to encoded mutation) applied when the map is first built; null for none.</summary>
        public IReadOnlyDictionary<string, string> InitialTerrainMutations { get; init; }
    }
}
