using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// An item left with a smith for repair.
/// </summary>
public sealed class ArenaCommerceRepairJobV01
{
    public uint CompletionTime { get; set; }
    public ArenaItemInstanceV01 Item { get; set; }
    public string RepairJobId { get; set; } = "";
    public bool Retrieved { get; set; }
}
