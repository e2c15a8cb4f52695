/*
 * Holds a fixed table of five loot zones, each giving a percent chance for gold, magic items,
 * mundane equipment and magic equipment, plus a favorable-conditions flag. Callers look up zones
 * by exact table id. Resolving a map's table id is passed to ArenaLootTableIdentityV02. Validate
 * checks the table's shape and ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    public static class ArenaSourceLootAuthorityV02
    {
        public const string GenericTableId = "ARENA-LOOT-ZONE-0-GENERIC-V01";
        public const string PalaceTableId = "ARENA-LOOT-ZONE-1-PALACE-V01";
        public const string NobleTableId = "ARENA-LOOT-ZONE-2-NOBLE-V01";
        public const string DungeonTableId = "ARENA-LOOT-ZONE-3-DUNGEON-V01";
        public const string CryptTowerTableId = "ARENA-LOOT-ZONE-4-CRYPT_TOWER-V01";

        /// <summary>
        /// Each read builds a new array. Arguments follow the order of Zone's parameters, so the
        /// Dungeon row reads: gold 100, magic item 60, mundane equipment 50, magic equipment 25,
        /// favorable true.
        /// </summary>
        public static IReadOnlyList<ArenaSourceLootZoneV01> AllZones => new[]
        {
            Zone(GenericTableId, ArenaSourceLootZoneKindV01.Generic, 100, 60, 25, 5, false),
            Zone(PalaceTableId, ArenaSourceLootZoneKindV01.Palace, 100, 60, 25, 5, false),
            Zone(NobleTableId, ArenaSourceLootZoneKindV01.Noble, 100, 60, 25, 5, true),
            Zone(DungeonTableId, ArenaSourceLootZoneKindV01.Dungeon, 100, 60, 50, 25, true),
            Zone(CryptTowerTableId, ArenaSourceLootZoneKindV01.CryptTower, 100, 15, 40, 5, false),
        };

        /// <summary>
        /// Matching is ordinal and case-sensitive. A null or unknown id fails with
        /// SOURCE_LOOT_ZONE_NOT_FOUND. SingleOrDefault would also throw if two zones shared an id.
        /// </summary>
        public static ArenaSourceLootZoneV01 RequireZone(string lootTableId) =>
            AllZones.SingleOrDefault(value => string.Equals(value.LootTableId, lootTableId, StringComparison.Ordinal)) ??
            throw new InvalidOperationException("SOURCE_LOOT_ZONE_NOT_FOUND");

        public static string ResolveMapLootTableId(string mifName, string mapFamily) =>
            ArenaLootTableIdentityV02.ResolveMapLootTableId(mifName, mapFamily);

        public static void Validate()
        {
            var zones = AllZones.ToArray();
            // A duplicated id lowers the distinct count to 4, so this single check catches both a
            // wrong row count and id collisions.
            if (zones.Length != 5 || zones.Select(value => value.LootTableId).Distinct(StringComparer.Ordinal).Count() != 5)
            {
                throw new InvalidOperationException("SOURCE_LOOT_ZONE_DENOMINATOR_INVALID");
            }

            // Every chance must lie in 0 to 100 inclusive. The favorable flag is not checked.
            if (zones.Any(value => value.GoldChancePercent is < 0 or > 100 || value.MagicItemChancePercent is < 0 or > 100 ||
                                   value.MundaneEquipmentChancePercent is < 0 or > 100 || value.MagicEquipmentChancePercent is < 0 or > 100))
            {
                throw new InvalidOperationException("SOURCE_LOOT_ZONE_CHANCE_INVALID");
            }
        }

        private static ArenaSourceLootZoneV01 Zone(
            string id,
            ArenaSourceLootZoneKindV01 kind,
            int gold,
            int magicItem,
            int mundaneEquipment,
            int magicEquipment,
            bool favorable) =>
            new()
            {
                LootTableId = id,
                ZoneKind = kind,
                GoldChancePercent = gold,
                MagicItemChancePercent = magicItem,
                MundaneEquipmentChancePercent = mundaneEquipment,
                MagicEquipmentChancePercent = magicEquipment,
                UsesFavorableConditionPercentages = favorable
            };
    }
}
