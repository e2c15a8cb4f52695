using System.Collections.Generic;

namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// One weighted loot table: how far its authority is resolved, the inclusive range of rolls and
/// the weighted entries each roll picks from.
/// </summary>
public sealed class ArenaLootTableV01
{
    public string LootTableId { get; set; } = "";
    public ArenaLootAuthorityStatusV01 AuthorityStatus { get; set; }
    public int RollCountMinimum { get; set; }
    public int RollCountMaximum { get; set; }
    public List<ArenaLootTableEntryV01> Entries { get; set; } = new();
}
