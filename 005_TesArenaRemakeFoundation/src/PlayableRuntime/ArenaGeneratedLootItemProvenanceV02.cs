namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// One item a loot roll produced, as the loot provenance records it.
/// </summary>
public sealed class ArenaGeneratedLootItemProvenanceV02
{
    public int? CurrentCharges { get; set; }
    public int? CurrentCondition { get; set; }
    public int GeneratedOrdinal { get; set; }
    public string ItemDefinitionId { get; set; } = "";
    public string ItemInstanceId { get; set; } = "";
    public string MagicEffectId { get; set; } = "";
    public string MaterialOrQualityId { get; set; } = "";
    public int? MaximumCharges { get; set; }
    public int? MaximumCondition { get; set; }
    public int Quantity { get; set; }
}
