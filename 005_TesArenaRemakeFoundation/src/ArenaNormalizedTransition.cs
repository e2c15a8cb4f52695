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
    public string ActivationPolicy { get; set; } = "";
    public IReadOnlyList<ArenaNormalizedSourceApproach> AdditionalSourceApproaches { get; set; } = Array.Empty<ArenaNormalizedSourceApproach>();
    public string Authority { get; set; } = "";
    public ArenaBuildingAccessBindingV01 BuildingAccess { get; set; } = new();
    public string DestinationId { get; set; } = "";
    public int HeadingDelta512 { get; set; }
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string ReciprocityPolicy { get; set; } = "";
    public string SourceApproachDirection { get; set; } = "";
    public int SourceApproachX { get; set; }
    public int SourceApproachY { get; set; }
    public string SourceAssetId { get; set; } = "";
    public string TransitionId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
