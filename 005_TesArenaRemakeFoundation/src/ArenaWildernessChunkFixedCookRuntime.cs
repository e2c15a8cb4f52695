/*
 * Immutable records that describe a wilderness streaming composition: a generator seed and
 * settlement context, plus a template grid and the list of template sources with their planes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Top-level input that carries the template grid and its list of per-template sources side by
/// side.
/// </summary>
public sealed record ArenaWildernessStreamingCompositionSourceV02(
    string Schema,
    string Result,
    string CompilerId,
    uint GeneratorSeed,
    string SettlementBaseMifContext,
    ArenaWildernessTemplateGridV01 TemplateGrid,
    IReadOnlyList<ArenaWildernessStreamingTemplateSourceV02> Templates,
    string SourceAuthority);

/// <summary>
/// One template's source file, identified by name and SHA-256 hash, together with its planes.
/// </summary>
public sealed record ArenaWildernessStreamingTemplateSourceV02(
    int TemplateId,
    string SourceFilename,
    string SourceSha256,
    bool SettlementOverride,
    IReadOnlyList<ArenaWildernessRmdPlaneV01> Planes);
