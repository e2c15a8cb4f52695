/*
 * Two immutable records describe asset availability for a level: one holds aggregate counts and
 * missing filenames, the other holds a single asset's check result.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Record equality compares KindCounts and MissingFilenames by reference, not by content.
/// </summary>
public sealed record ArenaAssetAvailabilitySummaryMetadata(
    int LevelIndex,
    int CheckedAssetCount,
    int AvailableAssetCount,
    int MissingAssetCount,
    int LooseAssetCount,
    int BsaAssetCount,
    int CompressedBsaAssetCount,
    IReadOnlyDictionary<string, int> KindCounts,
    IReadOnlyList<string> MissingFilenames);

/// <summary>
/// Compressed is nullable, giving a third state beside true and false.
/// </summary>
public sealed record ArenaAssetAvailabilityCheckMetadata(
    int LevelIndex,
    string Kind,
    string Filename,
    bool Exists,
    string Source,
    long Length,
    bool? Compressed);
