using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// One catalog entry: names the store-local package and frame manifest of a map,
    /// together with their hashes, level ids and arrival anchor ids.
    /// </summary>
    public sealed record ArenaProductionMapPackageCatalogBuildEntryV01(
        string MapId,
        string LocationId,
        string PackageRelativePath,
        string ManifestRelativePath,
        string Compression,
        string PackageSha256,
        string StoredPackageSha256,
        string ManifestSha256,
        IReadOnlyList<string> LevelIds,
        IReadOnlyList<string> ArrivalAnchorIds,
        ArenaProductionMapPackageMaterializationBuildV01 Materialization = null);

    /// <summary>Immutable production per-location catalog authored by the package compiler.</summary>
    public sealed record ArenaProductionMapPackageCatalogBuildV01(
        string SchemaId,
        string CompilerId,
        string PresentationProfile,
        IReadOnlyList<ArenaProductionMapPackageCatalogBuildEntryV01> Entries);

    /// <summary>One immutable whole-file identity in a package store.</summary>
    public sealed record ArenaProductionMapPackageStoreFileV01(
        string RelativePath,
        long Bytes,
        string Sha256,
        string Role);
}
