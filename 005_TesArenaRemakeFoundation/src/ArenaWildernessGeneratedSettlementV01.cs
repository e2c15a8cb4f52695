namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// The settlement the wilderness window surrounds, where its city block was placed.
    /// </summary>
    public sealed record ArenaWildernessGeneratedSettlementV01(
        string LocationId,
        string MifName,
        string MifSha256,
        int OriginX,
        int OriginY,
        string Disposition);
}
