namespace TesArenaRemake.Foundation;

/// <summary>
/// One texture a layer word points at: the face it is for (such as Side, Floor or Ceiling), its
/// texture id and the INF voxel texture entry it resolves to (null when the INF has none).
/// </summary>
public sealed record TextureReferenceMetadata(string Role, int TextureId, TextureEntryMetadata Entry);
