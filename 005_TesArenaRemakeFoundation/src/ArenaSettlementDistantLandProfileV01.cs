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

public sealed class ArenaSettlementDistantLandProfileV01
{
    public int StaticCardCount { get; set; }
    public List<string> StaticCards { get; set; } = new(); // coll??
    public int GeneratorDrawCount { get; set; } // name
    public string GeneratorIsolationPolicy { get; set; } = "";
    public string PlacementPolicy { get; set; } = "";
    public string TransparencyMode { get; set; } = "";
    public object MorrowindVolcano { get; set; } // ??
    public string ProfileId { get; set; } = "";
    public string ClimateFamily { get; set; } = "";
}
