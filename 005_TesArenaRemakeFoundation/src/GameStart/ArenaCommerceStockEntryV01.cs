using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One entry of a service's stock: the item and its price.
/// </summary>
public sealed class ArenaCommerceStockEntryV01
{
    public ArenaItemInstanceV01 Item { get; set; }
    public int Quantity { get; set; }
    public string StockEntryId { get; set; } = "";
    public ArenaCommerceStockKindV01 StockKind { get; set; }
}
