using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One transition of a normalized map (entrance, exit or level change): its cell, destination,
/// activation and reciprocity policies, approach and building access.
/// </summary>
public sealed record ArenaNormalizedTransition
{
    public string ActivationPolicy { get; set; } = "";
    public IReadOnlyList<ArenaSourceApproachCellV01> AdditionalSourceApproaches { get; set; } = Array.Empty<ArenaSourceApproachCellV01>();
    public string Authority { get; set; } = "";
    public ArenaBuildingAccessBindingV01 BuildingAccess { get; set; } = new();
    public string DestinationId { get; set; } = "";
    public int HeadingDelta512 { get; set; }
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string ReciprocityPolicy { get; set; } = "";
    public string SourceApproachDirection { get; set; } = "";
    public int? SourceApproachX { get; set; }
    public int? SourceApproachY { get; set; }
    public string SourceAssetId { get; set; } = "";
    public string TransitionId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
