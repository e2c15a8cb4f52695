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

// DRAFT ctor: C(?, ?); C(int, int)
public sealed class ArenaPoint2
{
    public bool HasValue { get; set; }
    public ArenaPoint2 Value { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
