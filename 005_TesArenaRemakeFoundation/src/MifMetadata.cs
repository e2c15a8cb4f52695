using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Raw map coordinates are kept beside their engine conversions.
/// </summary>
public sealed record MifStartPointMetadata(int Index, int X, int Y, double UnityX, double UnityY);

/// <summary>
/// Optional members stay null when a tag does not carry that data; records compare by value.
/// </summary>
public sealed record MifTagMetadata(
    string Tag,
    int Offset,
    int Size,
    int AdvanceBytes,
    string InfoReference = null,
    int? NameStringLength = null,
    int? Value = null,
    int? RecordCount = null,
    int? RecordSize = null,
    LayerMetadata Layer = null);

public sealed record MifLevelMetadata(
    int Index,
    int Offset,
    int LevelSize,
    int ParsedBytes,
    IReadOnlyList<string> InfoReferences,
    IReadOnlyList<MifTagMetadata> Tags);

/// <summary>
/// Result of MifParser.Parse: header, level count, tag counts over all levels, the levels and any
/// structural issues met while reading.
/// </summary>
public sealed record MifMetadata(
    string Filename,
    MifHeaderMetadata Header,
    int LevelCount,
    IReadOnlyDictionary<string, int> TagCounts,
    IReadOnlyList<MifLevelMetadata> Levels,
    IReadOnlyList<string> Issues);
