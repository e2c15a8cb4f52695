namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// A supporting original file the importer must find with this hash, and the role it plays
    /// (for example SUPPORTING_TABLE).
    /// </summary>
    public sealed record ArenaNormalizedSourceExpectation(
        string SourceName,
        string ExpectedSha256,
        string Role);
}
