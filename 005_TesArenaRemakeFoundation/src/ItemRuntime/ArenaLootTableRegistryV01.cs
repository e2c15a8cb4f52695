using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// The loot tables by id; Require matches ids ordinally and throws LOOT_TABLE_NOT_FOUND for an
/// unknown id.
/// </summary>
public sealed class ArenaLootTableRegistryV01
{
    public string RegistryId { get; set; } = "ARENA_LOOT_TABLE_REGISTRY_V01";
    public List<ArenaLootTableV01> Tables { get; set; } = new();

    public ArenaLootTableV01 Require(string lootTableId)
    {
        return Tables.SingleOrDefault(value => string.Equals(value.LootTableId, lootTableId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("LOOT_TABLE_NOT_FOUND");
    }
}
