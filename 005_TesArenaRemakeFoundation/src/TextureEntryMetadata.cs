namespace TesArenaRemake.Foundation;

/// <summary>
/// One voxel texture entry of an INF file: its index in file order, the upper-case filename and,
/// for a "#n" set line, which image of the set it is (null for a single image).
/// </summary>
public sealed record TextureEntryMetadata(int Index, string Filename, int? SetIndex);
