namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// One cell of the population grid.
/// </summary>
public sealed class ArenaPopulationCell
{
    public int X { get; set; }
    public int Y { get; set; }
}
