using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Authoritative exact-route wilderness-interior binding result that packages the source-level import boundary with the semantic bindings.
/// </summary>
public sealed record ArenaWildernessEntranceBindingResultV01(
    ArenaPreparedMapImportV01 PreparedImport,
    IReadOnlyList<ArenaWildernessInteriorEntranceV01> Entrances);

/// <summary>
/// Bound wilderness interior runtime map with its parent map, arrival anchor and package.
/// </summary>
public sealed record ArenaWildernessInteriorRuntimeMapV01(
    string MapId,
    string LocationId,
    string ParentMapId,
    string ArrivalAnchorId,
    ArenaNormalizedMapPackage Package,
    ArenaMapPackageManifestV01 Manifest,
    string PackageJson,
    string PackageSha256,
    ArenaWildernessInteriorEntranceV01 Entrance);
