namespace TesArenaRemake.Foundation;

/// <summary>
/// A runtime map as a content provider hands it to the loader: the contract and provider that
/// made it, the source session it came from, the map's id and family, the package with its
/// manifest, the canonical package JSON (empty when the provider keeps none), the canonical
/// manifest JSON and the package's SHA-256.
/// </summary>
public sealed record ArenaRuntimeMapProductV01(
    string Schema,
    string ProviderId,
    string SourceSessionIdentity,
    string MapId,
    string MapFamily,
    ArenaNormalizedMapPackage Package,
    ArenaMapPackageManifestV01 Manifest,
    string CanonicalPackageJson,
    string CanonicalManifestJson,
    string PackageSha256);
