using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The player's armor in each of the seven body regions: every equipped, unbroken armor piece
    /// adds its contribution to the region its subtype names; an equipped shield adds its
    /// contribution to every region (plain choice).
    /// </summary>
    public static class ArenaRegionalDefenseProductProjectionV02
    {
        public const int RegionCount = 7;

        public static ArenaRegionalDefenseProjectionV02 Project(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 player)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (player == null) throw new ArgumentNullException(nameof(player));
            var armor = new int[RegionCount];
            var armorNames = new List<string>();
            var shieldNames = new List<string>();
            foreach (var item in player.Items)
            {
                if (item == null || !item.Equipped || item.Broken || item.ArmorContribution == 0) continue;
                if (item.ShieldType.HasValue)
                {
                    for (int region = 0; region < RegionCount; region++) armor[region] += item.ArmorContribution;
                    shieldNames.Add(item.ItemId);
                }
                else if (item.ArmorSubtype >= 0 && item.ArmorSubtype < RegionCount)
                {
                    armor[item.ArmorSubtype] += item.ArmorContribution;
                    armorNames.Add(item.ItemId);
                }
            }
            return new ArenaRegionalDefenseProjectionV02(armor, armorNames, shieldNames);
        }
    }
}
