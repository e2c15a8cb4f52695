namespace TesArenaRemake.Foundation;

/// <summary>
/// One level of a normalized map: its id, index, size and whether the map starts on it.
/// </summary>
public sealed record ArenaNormalizedLevel
{
    public int Height { get; set; }
    public bool IsStartingLevel { get; set; }
    public string LevelId { get; set; } = "";
    public int LevelIndex { get; set; }
    public string MapId { get; set; } = "";
    public string SourceInfoName { get; set; } = "";
    public int Width { get; set; }
}
