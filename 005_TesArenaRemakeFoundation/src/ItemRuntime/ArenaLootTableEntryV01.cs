namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// One entry of a loot table: the item, its weight, the inclusive quantity range and an optional
/// inclusive condition range in percent of the item's maximum condition.
/// </summary>
public sealed class ArenaLootTableEntryV01
{
    public string ItemDefinitionId { get; set; } = "";
    public int Weight { get; set; }
    public int MinimumQuantity { get; set; } = 1;
    public int MaximumQuantity { get; set; } = 1;
    public int? ConditionPercentMinimum { get; set; }
    public int? ConditionPercentMaximum { get; set; }
}
