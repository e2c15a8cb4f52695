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

public sealed record ArenaNormalizedTransition
{
    public string TransitionId { get; set; } = "";
    public string DestinationId { get; set; } = "";
    public string ActivationPolicy { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public ArenaBuildingAccessBindingV01 BuildingAccess { get; set; }
    public string Kind { get; set; } = "";
    public int SourceApproachX { get; set; }
    public int SourceApproachY { get; set; }
    public string SourceApproachDirection { get; set; } = "";
    public string SourceAssetId { get; set; } = "";
    public string Authority { get; set; } = "";
    public object AdditionalSourceApproaches { get; set; } // ??
    public int HeadingDelta512 { get; set; }
    public string ReciprocityPolicy { get; set; } = "";
}
