using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Catalog note that a map has no stored package of its own but is materialized at runtime
    /// from a template: the descriptor to apply and the content hashes the template package and
    /// manifest must have.
    /// </summary>
    public sealed record ArenaProductionMapPackageMaterializationBuildV01(
        ArenaSettlementInteriorPackageMaterializationDescriptorV01 Descriptor,
        string StoredPackageContentSha256,
        string StoredManifestSha256);
}
