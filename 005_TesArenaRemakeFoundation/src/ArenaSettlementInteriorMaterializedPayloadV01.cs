using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// A settlement interior package rebuilt from its template: the canonical package and manifest
    /// text, their lower-case SHA-256 over the UTF-8 bytes, the level ids in package order and the
    /// arrival (player start) anchor ids sorted ordinally.
    /// </summary>
    public sealed record ArenaSettlementInteriorMaterializedPayloadV01(
        string PackageJson,
        string ManifestJson,
        string PackageSha256,
        string ManifestSha256,
        IReadOnlyList<string> LevelIds,
        IReadOnlyList<string> ArrivalAnchorIds);
}
