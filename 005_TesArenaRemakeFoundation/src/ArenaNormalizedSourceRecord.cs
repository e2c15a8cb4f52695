namespace TesArenaRemake.Foundation;

/// <summary>
/// One source file a normalized map was built from: its id, role and SHA-256.
/// </summary>
public sealed record ArenaNormalizedSourceRecord
{
    public string Role { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string SourceId { get; set; } = "";
}
