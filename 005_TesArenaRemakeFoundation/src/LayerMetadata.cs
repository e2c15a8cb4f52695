/*
 * Positional record holding one layer's statistics: sizes, a SHA-256 string, word counts and
 * range, top words, and per-class tallies.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

public sealed record LayerMetadata(
    int CompressedSize,
    int UncompressedSize,
    int ExpectedVoxelBytes,
    string DecodedSha256,
    int WordCount,
    int UniqueWordCount,
    int NonZeroWordCount,
    int MinWord,
    int MaxWord,
    IReadOnlyList<WordCountMetadata> TopWords,
    IReadOnlyDictionary<string, int> ClassCounts);
