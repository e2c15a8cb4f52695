namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Turns every cell showing SourceAssetId into a level transition of Kind leading to
    /// DestinationId; Authority says where that destination comes from.
    /// </summary>
    public sealed record ArenaNormalizedTransitionRule(
        string SourceAssetId,
        string Kind,
        string DestinationId,
        string Authority);
}
