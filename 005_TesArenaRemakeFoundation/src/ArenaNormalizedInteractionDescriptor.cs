namespace TesArenaRemake.Foundation;

/// <summary>
/// One interaction point of a normalized map level, with the source ordinal it comes from.
/// </summary>
public sealed record ArenaNormalizedInteractionDescriptor
{
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int? OriginalSourceOrdinal { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
