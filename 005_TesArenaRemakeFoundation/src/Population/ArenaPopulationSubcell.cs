namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// One subcell of a population grid cell.
/// </summary>
public sealed class ArenaPopulationSubcell
{
    public float X { get; set; }
    public float Y { get; set; }
}
