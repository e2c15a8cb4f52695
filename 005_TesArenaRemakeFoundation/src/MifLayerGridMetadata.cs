using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One decoded FLOR, MAP1 or MAP2 layer of a MIF level: its size, word count, the SHA-256 of the
/// decoded bytes and the words row by row.
/// </summary>
public sealed record MifLayerGridMetadata(
    int LevelIndex,
    string LayerTag,
    int Width,
    int Height,
    int WordCount,
    string DecodedSha256,
    IReadOnlyList<int> Words);
