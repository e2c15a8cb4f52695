namespace TesArenaRemake.Foundation;

/// <summary>
/// The transition that leads from a settlement interior back to its exterior.
/// </summary>
public sealed class ArenaSettlementInteriorReturnBindingV01
{
    public string ActivationMode { get; set; } = "";
    public string DestinationId { get; set; } = "";
    public int LevelIndex { get; set; }
    public string SourceAssetId { get; set; } = "";
    public string TransitionId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
