/*
 * Pairs a level surface with its source layer, word and asset in an immutable record whose
 * init-only display settings start at fixed defaults.
 */
namespace TesArenaRemake.Foundation
{
    public sealed record ArenaNormalizedSurfaceBinding(
        string SurfaceBindingId,
        string LevelId,
        string Role,
        string SourceLayer,
        string SourceWord,
        string SourceAssetId,
        string Authority)
    {
        /// <summary>
        /// Stays at this marker unless an object initializer or with-expression sets it.
        /// </summary>
        public string TextureIdentity { get; init; } = "UNRESOLVED_EXPLICIT";
        public string PaletteId { get; init; } = "PAL.COL";
        public string TransparencyMode { get; init; } = "OPAQUE";
        public string LightingId { get; init; } = "ARENA_CLASSIC_INTERIOR_DISTANCE";
    }
}
