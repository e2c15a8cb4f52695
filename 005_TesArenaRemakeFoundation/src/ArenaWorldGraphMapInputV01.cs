using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One map of the world graph input, as the catalog entry and its (possibly templated) package
/// describe it. PackageSha256 is "MATERIALIZED_AT_RUNTIME" for maps built from a template.
/// </summary>
public sealed record ArenaWorldGraphMapInputV01(
    string MapId,
    string LocationId,
    string MapFamily,
    string SourceKind,
    IReadOnlyList<string> LevelIds,
    IReadOnlyList<string> ArrivalAnchorIds,
    string ParentMapId,
    string ParentLocationId,
    string PackageRelativePath,
    string ManifestRelativePath,
    string SourceMifName,
    string PackageSha256,
    string AcceptanceDisposition,
    int ExceptionCount);
