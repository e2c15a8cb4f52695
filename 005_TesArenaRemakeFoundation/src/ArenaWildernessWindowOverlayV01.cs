namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// One template block placed into the wilderness window: where it lands and which RMD it came
    /// from.
    /// </summary>
    public sealed record ArenaWildernessWindowOverlayV01(
        int BlockX,
        int BlockY,
        int OriginX,
        int OriginY,
        int TemplateId,
        string SourceFilename,
        string SourceSha256);
}
