/*
 * These are plain settable data shapes for an encounter registry. A registry holds provenance
 * strings, a jagged table of integer level selectors with a recorded SHA-256 string, and an array
 * of encounter definitions. No member validates or computes anything, and every string and array
 * defaults to empty rather than null.
 */
using System;

namespace TesArenaRemake.Foundation.Population;

public sealed class ArenaSourceEncounterDefinitionV02
{
    public int OriginalRowIndex { get; set; }
    public string StableId { get; set; } = "";
    public int Count { get; set; }
    public int EntityId { get; set; }
    public int Level { get; set; }
    public string SelectorKind { get; set; } = "";
    public string ResolvedSelectorId { get; set; } = "";
    public string SelectionRule { get; set; } = "";
    public string AuthorityStatus { get; set; } = "";
}

public sealed class ArenaSourceEncounterRegistryV02
{
    public string RegistryId { get; set; } = "";
    public string RegistryVersion { get; set; } = "";
    public string[] SourceProvenance { get; set; } = Array.Empty<string>();
    public string EncounterTableLevelSelectorsSha256 { get; set; } = "";
    public int[][] EncounterTableLevelSelectors { get; set; } = Array.Empty<int[]>();
    public ArenaSourceEncounterDefinitionV02[] Records { get; set; } = Array.Empty<ArenaSourceEncounterDefinitionV02>();
}
