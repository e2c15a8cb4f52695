namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Import request of the fixed starting dungeon: where the original files are, the map id to
    /// give the package and the pinned hashes its MIF, GLOBAL.BSA and INF must have.
    /// </summary>
    public sealed record ArenaNormalizedMapImportRequest(
        string ArenaDirectory,
        string MapId,
        string MifName,
        string ExpectedMifSha256,
        string ExpectedGlobalBsaSha256,
        string ExpectedInfName,
        string ExpectedInfSha256);
}
