namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// One of the five source loot zones: its table id, kind and the percent chances of its gold,
/// magic item, mundane equipment and magic equipment slots.
/// </summary>
public sealed class ArenaSourceLootZoneV01
{
    public string LootTableId { get; set; } = "";
    public ArenaSourceLootZoneKindV01 ZoneKind { get; set; }
    public int GoldChancePercent { get; set; }
    public int MagicItemChancePercent { get; set; }
    public int MundaneEquipmentChancePercent { get; set; }
    public int MagicEquipmentChancePercent { get; set; }
    public bool UsesFavorableConditionPercentages { get; set; }
}
