namespace TesArenaRemake.Foundation.GameStart;

/// <summary>One entry of the automap's recently visited levels: the map, the level and when it was entered.</summary>
public sealed class ArenaAutomapVisitedLevelV02
{
    public string MapId { get; set; } = "";
    public string LevelId { get; set; } = "";
    public long VisitSequence { get; set; }
}
