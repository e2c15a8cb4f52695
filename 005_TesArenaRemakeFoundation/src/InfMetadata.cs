/*
 * Holds one immutable snapshot of metadata for an INF file: file details, a SHA-256 string of the
 * decoded content, per-section and per-directive counts, texture, flat and sound tables, ceiling
 * data, and the id lists and counts for boxes, menus, text, keys, riddles and lore.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// As a positional record it gets value equality, but the list and dictionary members compare by
/// reference, so two instances with equal contents in separate collections are not equal.
/// </summary>
public sealed record InfMetadata(
    string Filename,
    FileMetadata File,
    string DecodedSha256,
    int LineCount,
    IReadOnlyDictionary<string, int> SectionLineCounts,
    IReadOnlyDictionary<string, int> DirectiveCounts,
    int VoxelTextureEntryCount,
    IReadOnlyList<TextureEntryMetadata> VoxelTextureEntries,
    IReadOnlyList<string> VoxelTextureFilenames,
    IReadOnlyDictionary<string, int> SpecialTextureIds,
    int FlatTextureEntryCount,
    IReadOnlyList<FlatEntryMetadata> FlatEntries,
    IReadOnlyList<string> FlatTextureFilenames,
    IReadOnlyDictionary<int, string> SoundFilenames,
    InfCeilingMetadata Ceiling,
    IReadOnlyList<int> BoxCapIds,
    IReadOnlyList<int> BoxSideIds,
    IReadOnlyList<int> MenuIds,
    int TextBlockCount,
    IReadOnlyList<int> TextIds,
    IReadOnlyList<int> KeyTextIds,
    IReadOnlyList<InfKeyMetadata> KeyDefinitions,
    IReadOnlyList<int> RiddleTextIds,
    IReadOnlyList<int> LoreTextIds,
    int KeyCount,
    int RiddleCount,
    int LoreTextCount);
