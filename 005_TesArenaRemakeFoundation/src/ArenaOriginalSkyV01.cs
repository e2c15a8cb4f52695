/*
 * Holds two immutable records for sky imagery: an indexed frame that pairs per-pixel palette
 * indices with raw palette RGB bytes, and a runtime visual product that carries RGBA32 pixels,
 * their SHA-256 text and identifying metadata.
 */
namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// As a positional record, equality compares Indices and PaletteRgb by array reference, so two
    /// frames with identical bytes in separate arrays are not equal.
    /// </summary>
    public sealed record ArenaOriginalSkyIndexedFrameV01(
        string SourceSessionIdentity,
        string SourceMember,
        int FrameIndex,
        int Width,
        int Height,
        byte[] Indices,
        byte[] PaletteRgb,
        bool IndexZeroTransparent);

    public sealed record ArenaRuntimeVisualProductV01
    {
        /// <summary>
        /// Constant tag that callers can pass as SchemaId.
        /// </summary>
        public const string Schema = "ARENA_RUNTIME_VISUAL_PRODUCT_V01";

        public string SchemaId { get; init; }
        public string SourceSessionIdentity { get; init; }
        public string AssetKey { get; init; }
        public string SourceMember { get; init; }
        public string SourceFormat { get; init; }
        public int FrameIndex { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>
        /// Init only fixes which array is held; its bytes can still be changed after construction.
        /// </summary>
        public byte[] Rgba32 { get; init; }
        public string NormalizedRgbaSha256 { get; init; }
        public bool IndexZeroTransparent { get; init; }

        /// <summary>
        /// Because this record is not positional, this constructor and the Deconstruct below supply
        /// positional construction and deconstruction in the same field order.
        /// </summary>
        public ArenaRuntimeVisualProductV01(
            string SchemaId,
            string SourceSessionIdentity,
            string AssetKey,
            string SourceMember,
            string SourceFormat,
            int FrameIndex,
            int Width,
            int Height,
            byte[] Rgba32,
            string NormalizedRgbaSha256,
            bool IndexZeroTransparent)
        {
            this.SchemaId = SchemaId; this.SourceSessionIdentity = SourceSessionIdentity; this.AssetKey = AssetKey;
            this.SourceMember = SourceMember; this.SourceFormat = SourceFormat; this.FrameIndex = FrameIndex;
            this.Width = Width; this.Height = Height; this.Rgba32 = Rgba32; this.NormalizedRgbaSha256 = NormalizedRgbaSha256; this.IndexZeroTransparent = IndexZeroTransparent;
        }

        /// <summary>
        /// Returns a long, so a pixel buffer of 256000 bytes gives 256512; a null Rgba32 throws
        /// here.
        /// </summary>
        public long EstimatedBytes => Rgba32.Length + 512L;

        public void Deconstruct(
            out string SchemaId,
            out string SourceSessionIdentity,
            out string AssetKey,
            out string SourceMember,
            out string SourceFormat,
            out int FrameIndex,
            out int Width,
            out int Height,
            out byte[] Rgba32,
            out string NormalizedRgbaSha256,
            out bool IndexZeroTransparent)
        {
            SchemaId = this.SchemaId; SourceSessionIdentity = this.SourceSessionIdentity; AssetKey = this.AssetKey;
            SourceMember = this.SourceMember; SourceFormat = this.SourceFormat; FrameIndex = this.FrameIndex;
            Width = this.Width; Height = this.Height; Rgba32 = this.Rgba32; NormalizedRgbaSha256 = this.NormalizedRgbaSha256; IndexZeroTransparent = this.IndexZeroTransparent;
        }
    }
}
