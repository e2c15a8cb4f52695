using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One transition edge of the world graph: its source map, level and cell, its kind, its
/// destination, and its activation and reciprocity policies.
/// </summary>
public sealed record ArenaWorldGraphTransitionEdgeV01(
    string TransitionId,
    string SourceMapId,
    string SourceLevelId,
    int SourceX,
    int SourceY,
    string Kind,
    string DestinationKind,
    string? DestinationMapId,
    string? DestinationLevelId,
    string? DestinationArrivalId,
    string ActivationPolicy,
    string ReciprocityPolicy,
    string ReciprocityDisposition,
    string SourceAssetId,
    string Authority);

/// <summary>
/// One row per world location in the atlas review, carrying its parent map, province,
/// class, family, source kind, levels, arrival anchors and validation state.
/// </summary>
public sealed record ArenaAtlasReviewEntryV01(
    string MapId,
    string LocationId,
    string ParentMapId,
    string ProvinceId,
    string LocationClass,
    string MapFamily,
    string SourceKind,
    IReadOnlyList<string> LevelIds,
    IReadOnlyList<string> ArrivalAnchorIds,
    string ValidationDisposition,
    int ExceptionCount,
    string PackageRelativePath,
    string SourceTemplate,
    bool Materialized,
    bool Bootstrap);
