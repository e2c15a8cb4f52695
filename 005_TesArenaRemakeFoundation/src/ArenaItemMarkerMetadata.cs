namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Captured item marker sheet metadata and its item id.
    /// </summary>
    public sealed record ArenaItemMarkerMetadata(
        int LevelIndex,
        int X,
        int Y,
        int FlatIndex,
        int ItemId);
}
