using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// MHDR of a MIF file: tag, declared body length, the two bytes after it, the four start points,
/// the starting level and level count bytes, one more byte, then the map width and height words.
/// </summary>
public sealed record MifHeaderMetadata(
    string Magic,
    int DeclaredLength,
    int Unknown06,
    int EntryCount,
    IReadOnlyList<MifStartPointMetadata> StartPoints,
    int StartingLevelIndex,
    int DeclaredLevelCount,
    int Unknown26,
    int MapWidth,
    int MapHeight);
