using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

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
        public const int JewelSourceEntityIndex = 47;

        public const string PalaceMifName = "IMPPAL.MIF";
        public const string PalaceMapFamily = "LOCATION_OWNED_PALACE_INTERIOR";

        /// <summary>
        /// The palace's one-record production catalog: IMPPAL.MIF from the selected catalog bound
        /// to the palace map and location. The selection must hold the palace MIF.
        /// </summary>
        public static ArenaWorldMapSourceCatalogV01 BuildProductionCatalog(
            string arenaDirectory,
            ArenaWorldMapSourceCatalogV01 selected,
            IArenaSourceSession source)
        {
            if (selected == null) throw new ArgumentNullException(nameof(selected));
            source?.VerifyStillValid();
            var record = selected.Records.SingleOrDefault(value => string.Equals(value.MifName, PalaceMifName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("QUEST_PALACE_SOURCE_MIF_MISSING:" + PalaceMifName);
            return new ArenaWorldMapSourceCatalogV01
            {
                GlobalBsaSha256 = selected.GlobalBsaSha256,
                Records = new List<ArenaWorldMapSourceRecordV01>
                {
                    ArenaWorldMapSourceCatalogBuilderV01.BindRecord(record, PalaceMapId, PalaceLocationId, PalaceMapFamily, "FIXED_MAP", "Imperial Palace")
                }
            };
        }

        /// <summary>
        /// The compiled palace must be the palace map, have its fourth level and hold exactly one
        /// Jewel of Fire placement there.
        /// </summary>
        public static void ValidateCompiledPackage(ArenaNormalizedMapPackage package)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (!string.Equals(package.Identity.MapId, PalaceMapId, StringComparison.Ordinal))
                throw new InvalidDataException("QUEST_PALACE_PACKAGE_MAP_ID_MISMATCH");
            if (!package.Levels.Any(value => value.LevelIndex == JewelLevelIndex && value.LevelId == JewelLevelId))
                throw new InvalidDataException("QUEST_PALACE_JEWEL_LEVEL_MISSING");
            int jewels = package.ItemAnchors
                .Concat(package.QuestAnchors)
                .Concat(package.LootAnchors)
                .Concat(package.Features)
                .Count(value => IsJewelOfFireAnchor(package.Identity.MapId, value.LevelId, JewelLevelIndex, value.X, value.Y, value.EntityTemplateId, value.SourceRecordId));
            if (jewels != 1)
                throw new InvalidDataException("QUEST_PALACE_JEWEL_ANCHOR_COUNT_INVALID:" + jewels);
        }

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

        /// <summary>
        /// The same identity for a runtime interaction, which names the placement by its original
        /// entity index (47 for the FIREGEM flat).
        /// </summary>
        public static bool IsJewelOfFireAnchor(
            string mapId,
            string levelId,
            int levelIndex,
            int cellX,
            int cellY,
            int sourceEntityIndex,
            string sourceRecordId)
        {
            return IsJewelOfFireAnchor(mapId, levelId, levelIndex, cellX, cellY,
                sourceEntityIndex == JewelSourceEntityIndex ? JewelSourceItemId : "", sourceRecordId);
        }
    }
}
