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
    public string ClimateFamily { get; set; } = "";
    public int GeneratorDrawCount { get; set; }
    public string GeneratorIsolationPolicy { get; set; } = "";
    public ArenaSettlementDistantLandAnimatedCardV01 MorrowindVolcano { get; set; } = new();
    public string PlacementPolicy { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public int SkySeed { get; set; }
    public int StaticCardCount { get; set; }
    public List<ArenaSettlementDistantLandCardV01> StaticCards { get; set; } = new();
    public string TransparencyMode { get; set; } = "";
}
