using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

// DRAFT ctor: C(?, ?, ?, ?)
public sealed class ArenaAutomapAnnotationProjectionV02
{
    public int ArenaX { get; set; }
    public int ArenaY { get; set; }
    public string StableId { get; set; } = "";
    public string Text { get; set; } = "";
}
