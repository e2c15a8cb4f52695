namespace TesArenaRemake.Foundation;

/// <summary>
/// How a normalized map's coordinates relate to arena units and the engine's axes.
/// </summary>
public sealed record ArenaNormalizedCoordinateSystem
{
    public int ArenaUnitsPerCell { get; set; }
    public string Origin { get; set; } = "";
    public string XAxis { get; set; } = "";
    public string YAxis { get; set; } = "";
}
