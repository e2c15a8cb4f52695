namespace TesArenaRemake.Foundation;

/// <summary>
/// One edge of a normalized map's region graph.
/// </summary>
public sealed record ArenaNormalizedTopologyEdge
{
    public string DoorId { get; set; } = "";
    public string EdgeId { get; set; } = "";
    public string FromCellId { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string ToCellId { get; set; } = "";
    public string TraversalState { get; set; } = "";
}
