namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// One mod that was active when a save was written; a blank ContentSha256 skips the content check
/// on load.
/// </summary>
public sealed class ArenaModSaveRecordV01
{
    public string Id { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string ContentSha256 { get; set; } = string.Empty;
}
