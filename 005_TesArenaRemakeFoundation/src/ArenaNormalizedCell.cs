namespace TesArenaRemake.Foundation;

/// <summary>
/// One cell of a normalized map level: its position, what occupies it and how it can be traversed.
/// </summary>
public sealed record ArenaNormalizedCell
{
    public string CellId { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int LevelIndex { get; set; }
    public string MapKind { get; set; } = "";
    public string RegionId { get; set; } = "";
    public bool Solid { get; set; }
    public string VerticalTraversalClass { get; set; } = "";
    public bool WalkableWhenDoorOpen { get; set; }
    public bool WalkableWhenWet { get; set; }
    public bool WalkableWithoutDoors { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
