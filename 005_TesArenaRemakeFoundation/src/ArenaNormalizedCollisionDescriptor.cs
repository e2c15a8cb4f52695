namespace TesArenaRemake.Foundation;

/// <summary>
/// One collision volume of a normalized map level.
/// </summary>
public sealed record ArenaNormalizedCollisionDescriptor
{
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
