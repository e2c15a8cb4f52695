using System;
using System.IO;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Loot table ids of maps: the five source loot zones of ArenaSourceLootAuthorityV02 are the only
/// valid ids. A map's zone follows from its family and MIF name: dungeons (fixed starting and
/// story dungeons, random dungeon instances) use the dungeon zone; palaces (PALACE, TOWNPAL and
/// VILPAL) the palace zone; noble houses the noble zone; crypts and towers the crypt/tower zone;
/// every other map the generic zone.
/// </summary>
public static class ArenaLootTableIdentityV02
{
    /// <summary>Returns the id unchanged when it names one of the five zones, otherwise throws.</summary>
    public static string Require(string lootTableId)
    {
        switch (lootTableId)
        {
            case ArenaSourceLootAuthorityV02.GenericTableId:
            case ArenaSourceLootAuthorityV02.PalaceTableId:
            case ArenaSourceLootAuthorityV02.NobleTableId:
            case ArenaSourceLootAuthorityV02.DungeonTableId:
            case ArenaSourceLootAuthorityV02.CryptTowerTableId:
                return lootTableId;
            default:
                throw new InvalidDataException("LOOT_TABLE_REFERENCE_INVALID:" + (lootTableId ?? "<null>"));
        }
    }

    public static string ResolveMapLootTableId(string mifName, string mapFamily)
    {
        string family = (mapFamily ?? "").ToUpperInvariant();
        string mif = (mifName ?? "").ToUpperInvariant();
        if (family.Contains("DUNGEON", StringComparison.Ordinal))
            return ArenaSourceLootAuthorityV02.DungeonTableId;
        if (family.Contains("PALACE", StringComparison.Ordinal) || mif.StartsWith("PALACE", StringComparison.Ordinal)
            || mif.StartsWith("TOWNPAL", StringComparison.Ordinal) || mif.StartsWith("VILPAL", StringComparison.Ordinal))
            return ArenaSourceLootAuthorityV02.PalaceTableId;
        if (family.Contains("NOBLE", StringComparison.Ordinal) || mif.StartsWith("NOBLE", StringComparison.Ordinal))
            return ArenaSourceLootAuthorityV02.NobleTableId;
        if (family.Contains("CRYPT", StringComparison.Ordinal) || family.Contains("TOWER", StringComparison.Ordinal)
            || mif.StartsWith("CRYPT", StringComparison.Ordinal) || mif.StartsWith("TOWER", StringComparison.Ordinal))
            return ArenaSourceLootAuthorityV02.CryptTowerTableId;
        return ArenaSourceLootAuthorityV02.GenericTableId;
    }
}
