using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Where a normalized map package comes from: the primary source file and its SHA-256, and every
/// source record that fed it.
/// </summary>
public sealed record ArenaNormalizedProvenance
{
    public string PrimarySource { get; init; } = "";
    public string PrimarySha256 { get; init; } = "";
    public IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords { get; init; } = Array.Empty<ArenaNormalizedSourceRecord>();
}
