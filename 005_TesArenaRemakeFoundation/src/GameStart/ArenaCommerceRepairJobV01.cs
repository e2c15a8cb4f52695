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

public sealed class ArenaCommerceRepairJobV01
{
    public uint CompletionTime { get; set; }
    public ArenaItemInstanceV01 Item { get; set; }
    public string RepairJobId { get; set; } = "";
    public bool Retrieved { get; set; }
}
