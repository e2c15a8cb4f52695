using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// What one distinct word of a MIF layer means: where it occurs (level, layer, how many cells),
/// its kind (such as Floor, Wall, Raised, Edge, Door or Diagonal), door type and facing when the
/// kind has them (null otherwise), the textures it uses and the flat it places.
/// </summary>
public sealed record LayerReferenceMetadata(
    int LevelIndex,
    string LayerTag,
    int Value,
    int Count,
    string Kind,
    string DoorType,
    string Facing,
    IReadOnlyList<TextureReferenceMetadata> Textures,
    FlatReferenceMetadata Flat);
