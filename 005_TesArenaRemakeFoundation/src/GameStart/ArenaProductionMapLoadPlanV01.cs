namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// What the production map loader is about to load: the map, location, level and arrival, the
/// package identity and the session and world generations.
/// </summary>
public sealed class ArenaProductionMapLoadPlanV01
{
    public string ArrivalAnchorId { get; set; } = "";
    public ArenaMapPositionV01 ArrivalPoint { get; set; }
    public long GameSessionGenerationId { get; set; }
    public string InputFingerprint { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string MapFamily { get; set; } = "";
    public long MapGenerationId { get; set; }
    public string MapId { get; set; } = "";
    public string PackageCompilerId { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public bool PlacePlayerAtArrival { get; set; }
    public string PresentationCompilerId { get; set; } = "";
    public bool SourceBuildingPartialEdgeReturn { get; set; }
    public string SourceMapMifName { get; set; } = "";
    public string SourceMapMifSha256 { get; set; } = "";
    public string SuppressTransitionCellId { get; set; } = "";
    public long WorldGenerationId { get; set; }
}
