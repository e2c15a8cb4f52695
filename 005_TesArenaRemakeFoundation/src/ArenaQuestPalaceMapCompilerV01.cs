using System;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// The final quest's Imperial Palace (IMPPAL.MIF) as its own quest map. Its entrance is the
    /// PALACE building of the Imperial City (province 8, source slot 0), and its Jewel of Fire
    /// is the FIREGEM flat 47 on the palace's fourth level.
    /// </summary>
    public static class ArenaQuestPalaceMapCompilerV01
    {
        public const string PalaceMapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
        public const string PalaceLocationId = "ARENA-LOCATION-IMPERIAL-PALACE";
        public const string ImperialCityMapId = "ARENA-MAP-LOCATION-P08-S00";
        public const string JewelLevelId = PalaceMapId + ":L003";
        public const int JewelLevelIndex = 3;
        public const string JewelSourceItemId = "FIREGEM.DFA#flat:47";

        /// <summary>
        /// True for a transition of the Imperial City map into its PALACE building: the current
        /// map is the Imperial City, the transition belongs to it, and the building access names
        /// a palace building with an instance id.
        /// </summary>
        public static bool IsImperialCityPalaceEntrance(
            string currentMapId,
            string transitionId,
            string destinationId,
            string sourceAssetId,
            string buildingInstanceId,
            string buildingFamily)
        {
            return string.Equals(currentMapId, ImperialCityMapId, StringComparison.Ordinal)
                && transitionId != null
                && transitionId.StartsWith(ImperialCityMapId + ":", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(destinationId)
                && !string.IsNullOrWhiteSpace(buildingInstanceId)
                && string.Equals(buildingFamily, "PALACE", StringComparison.Ordinal);
        }

        /// <summary>
        /// True for the Jewel of Fire placement: the palace map's fourth level and the FIREGEM
        /// flat. The cell and record ids are not part of the identity, because the flat is unique
        /// on that level.
        /// </summary>
        public static bool IsJewelOfFireAnchor(
            string mapId,
            string levelId,
            int levelIndex,
            int cellX,
            int cellY,
            string sourceItemId,
            string sourceRecordId)
        {
            return string.Equals(mapId, PalaceMapId, StringComparison.Ordinal)
                && string.Equals(levelId, JewelLevelId, StringComparison.Ordinal)
                && levelIndex == JewelLevelIndex
                && cellX >= 0
                && cellY >= 0
                && string.Equals(sourceItemId, JewelSourceItemId, StringComparison.Ordinal);
        }
    }
}
