namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// One captured item id with its count.
    /// </summary>
    public sealed record ArenaItemIdCountMetadata(
        int ItemId,
        int Count);
}
