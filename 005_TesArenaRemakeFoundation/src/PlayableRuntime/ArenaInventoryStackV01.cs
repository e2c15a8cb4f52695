namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// A stack of one item in an inventory or container: quantity, condition, charges and magic.
/// </summary>
public sealed class ArenaInventoryStackV01
{
    public int? Condition { get; set; }
    public int? CurrentCharges { get; set; }
    public string ItemId { get; set; } = "";
    public string MagicEffectId { get; set; } = "";
    public int? MaximumCharges { get; set; }
    public string QualityId { get; set; } = "";
    public int Quantity { get; set; }
    public bool ReviewOnly { get; set; }
}
