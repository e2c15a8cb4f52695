namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Captured transition marker sheet metadata, including the original hex spelling of the source value.
    /// </summary>
    public sealed record ArenaTransitionMarkerMetadata(
        int LevelIndex,
        string Kind,
        int X,
        int Y,
        string SourceLayer,
        string SourceKind,
        int SourceValue,
        string SourceHexValue);
}
