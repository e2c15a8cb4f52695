using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.PlayableRuntime;

public sealed class ArenaContainerStateV01
{
    public List<ArenaInventoryStackV01> Contents { get; set; } = new();
    public bool Looted { get; set; }
    public bool Opened { get; set; }
    public string StableInstanceId { get; set; } = "";
}
