using System;
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// World-bound dungeons: the 126 anonymous procedural dungeons (provinces 0 to 8, source
    /// slots 34 to 47) and the fixed story dungeons. Procedural ids follow the binding registry:
    /// location "ARENA-LOCATION-Ppp-Sss", map "ARENA-MAP-LOCATION-Ppp-Sss".
    /// </summary>
    public static class ArenaWorldDungeonLocationCompilerV01
    {
        public const string FixedStoryWorldMapExitPrefix = "ARENA-WORLD-MAP-EXIT-V01:";

        private static readonly Regex ProceduralMapId = new(
            "^ARENA-MAP-LOCATION-P(?<province>[0-9]{2})-S(?<slot>[0-9]{2})$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// The dungeon's initial random state, as the binding registry's seed authority names it:
        /// world Y and world X packed into one 32-bit word (Y high, X low), its low byte replaced
        /// by X plus the province index, rotated left by 5 and inverted.
        /// </summary>
        public static uint ComputeProceduralDungeonSeed(int provinceIndex, int worldX, int worldY)
        {
            uint packed = unchecked(((uint)worldY << 16) | ((uint)worldX & 0xffffu));
            packed = (packed & 0xffffff00u) | ((uint)(worldX + provinceIndex) & 0xffu);
            return ~BitOperations.RotateLeft(packed, 5);
        }

        /// <summary>
        /// True when mapId is a procedural dungeon map (province 0 to 8, slot 34 to 47) and
        /// locationId is the location that map belongs to.
        /// </summary>
        public static bool IsWorldBoundProceduralDungeon(string mapId, string locationId)
        {
            if (mapId == null || locationId == null) return false;
            Match match = ProceduralMapId.Match(mapId);
            if (!match.Success) return false;
            int province = int.Parse(match.Groups["province"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            int slot = int.Parse(match.Groups["slot"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            return province is >= 0 and < 9
                && slot is >= 34 and <= 47
                && string.Equals(locationId, $"ARENA-LOCATION-P{province:D2}-S{slot:D2}", StringComparison.Ordinal);
        }

        /// <summary>The destination id the exit of a fixed story dungeon names: its world map exit.</summary>
        public static string FixedStoryWorldMapExitDestinationId(string mapId)
        {
            if (string.IsNullOrWhiteSpace(mapId))
                throw new ArgumentException("FIXED_STORY_DUNGEON_MAP_ID_REQUIRED", nameof(mapId));
            return FixedStoryWorldMapExitPrefix + mapId;
        }

        public static string SerializeCanonical<T>(T value) =>
            ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(value);
    }
}
