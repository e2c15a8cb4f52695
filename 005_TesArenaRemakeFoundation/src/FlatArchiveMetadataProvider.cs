/*
 * Immutable records pair a flat index, or a level layer cell at X and Y, with its metadata.
 */
namespace TesArenaRemake.Foundation;

public sealed record FlatReferenceMetadata(int FlatIndex, FlatEntryMetadata Entry, string Note);

public sealed record LayerCellReferenceMetadata(
    int LevelIndex,
    string LayerTag,
    int X,
    int Y,
    LayerReferenceMetadata Reference);
