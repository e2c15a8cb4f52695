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

public sealed class ArenaSettlementInteriorReturnBindingV01
{
    public string ActivationMode { get; set; } = "";
    public string DestinationId { get; set; } = "";
    public int LevelIndex { get; set; }
    public string SourceAssetId { get; set; } = "";
    public string TransitionId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
