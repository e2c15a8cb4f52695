namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One original cinematic (FLC/CEL) the quest registry knows: its source file and hash, frame
/// counts and size, frame delay, how it is presented, and when playing it commits game state.
/// </summary>
public sealed class ArenaCinematicDefinitionV01
{
    public string CinematicId { get; set; } = "";
    public string SourceName { get; set; } = "";
    public string SourceSha256 { get; set; } = "";
    public long SourceBytes { get; set; }
    public int SourceDeclaredFrameCount { get; set; }
    public int DecodedFrameCount { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int ColorDepth { get; set; }
    public int SourceFrameDelayMilliseconds { get; set; }
    public string Family { get; set; } = "";
    public string PalettePolicy { get; set; } = "";
    public string Filtering { get; set; } = "";
    public ArenaCinematicCommitBoundaryV01 CommitBoundary { get; set; }
    public bool MaySkip { get; set; }
    public bool OneTime { get; set; }
    public string TriggerDisposition { get; set; } = "";
}
