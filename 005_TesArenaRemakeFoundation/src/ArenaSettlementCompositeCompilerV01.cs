/*
 * Immutable records describe a compiled settlement composite: a manifest of map identity, base MIF
 * hash, grid size and origin, counts, dispositions and per-overlay, per-layer and source entries,
 * plus a result pairing it with a prepared import.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Record equality compares the list members by reference, so two manifests with equal contents but
/// separate list instances are not equal.
/// </summary>
public sealed record ArenaSettlementCompositeManifestV01(
    string Schema,
    string Result,
    string CompilerId,
    string MapId,
    string LocationId,
    string BaseMifName,
    string BaseMifSha256,
    int Width,
    int Height,
    int StrideWords,
    int OriginX,
    int OriginY,
    int OriginByteOffset,
    int MacroDimension,
    int ReservedCellCount,
    int DetailOverlayCount,
    int UniqueDetailSourceCount,
    int FloorChasmRemapCount,
    string BaseMap1PostprocessDisposition,
    string FloorRuntimeOffsetDisposition,
    IReadOnlyList<ArenaSettlementCompositeOverlayV01> Overlays,
    IReadOnlyList<ArenaSettlementCompositeLayerSummaryV01> Layers,
    IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthority);
/// <summary>
/// Bundles the manifest with the prepared import it describes.
/// </summary>
public sealed record ArenaSettlementCompositeResultV01(
    ArenaSettlementCompositeManifestV01 Manifest,
    ArenaPreparedMapImportV01 PreparedImport);
