namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// An item lying in the starting dungeon and whether it was picked up.
/// </summary>
public sealed class ArenaWorldItemStateV01
{
    public int? Condition { get; set; }
    public string ItemId { get; set; } = "";
    public bool PickedUp { get; set; }
    public int Quantity { get; set; }
    public string StableInstanceId { get; set; } = "";
}
