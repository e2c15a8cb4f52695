/*
 * Declares two immutable records for a composited wilderness map: a manifest that records the base
 * MIF with its SHA-256 text, the generator seed, block window, size, template grid and per-layer
 * summaries, and a result that pairs the manifest with a prepared map import.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Positional parameters become init-only properties in this order, so positional callers must
    /// keep the sequence.
    /// </summary>
    public sealed record ArenaWildernessCompositeManifestV01(
        string Schema,
        string Result,
        string CompilerId,
        string MapId,
        string LocationId,
        string BaseMifName,
        string BaseMifSha256,
        string BaseMifDisposition,
        uint GeneratorSeed,
        int WindowBlockX,
        int WindowBlockY,
        int Width,
        int Height,
        string PlaneMapping,
        string RuntimeFloorOffsetDisposition,
        ArenaWildernessTemplateGridV01 TemplateGrid,
        IReadOnlyList<ArenaWildernessSelectorBucketV01> SelectorBuckets,
        IReadOnlyList<ArenaWildernessRmdCatalogEntryV01> TemplateCatalog,
        IReadOnlyList<ArenaWildernessWindowOverlayV01> Overlays,
        IReadOnlyList<ArenaWildernessCompositeLayerSummaryV01> Layers,
        ArenaWildernessGeneratedSettlementV01 GeneratedSettlement,
        IReadOnlyList<ArenaSettlementSourceAuthorityV01> SourceAuthority);

    /// <summary>
    /// Both components are stored as given and neither is checked for null.
    /// </summary>
    public sealed record ArenaWildernessCompositeResultV01(
        ArenaWildernessCompositeManifestV01 Manifest,
        ArenaPreparedMapImportV01 PreparedImport);
}
