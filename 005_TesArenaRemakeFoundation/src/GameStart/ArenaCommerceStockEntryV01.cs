using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaCommerceStockEntryV01
{
    public ArenaItemInstanceV01 Item { get; set; }
    public int Quantity { get; set; }
    public string StockEntryId { get; set; } = "";
    public ArenaCommerceStockKindV01 StockKind { get; set; }
}
