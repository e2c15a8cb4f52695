namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Reads Arena's fixed-height row bitmaps using its advance width plus trailing gap, without antialiasing.</summary>
public sealed class ArenaClassicBitmapFontV01
{
    private const int FirstGlyph = 33, LastGlyphWithWidth = 127, RasterGlyphCount = 100, HeaderBytes = 95;
    private readonly byte[] data;
    public string SourceId { get; }
    public int Height { get; }
    public int LineHeight => Height + 1;

    public ArenaClassicBitmapFontV01(string sourceId, byte[] bytes)
    {
        // The header must be present before Height can be read from byte 0.
        if (bytes == null || bytes.Length < HeaderBytes + 2) throw new System.ArgumentException("Arena bitmap-font data is truncated.", nameof(bytes));
        SourceId = sourceId; data = bytes; Height = bytes[0];
        // The size must match exactly. Height 8 gives 95 + 100 * 8 * 2 = 1695 bytes.
        int expected = HeaderBytes + RasterGlyphCount * Height * 2;
        if (Height <= 0 || bytes.Length != expected) throw new System.ArgumentException($"{sourceId} has invalid Arena font dimensions ({bytes.Length}, expected {expected}).", nameof(bytes));
    }

    /// <summary>
    /// Space reads its width from byte 1. Codes outside 33..127 fall back to '?' (63), so unknown
    /// characters still take up width.
    /// </summary>
    public int RasterWidth(char character) { int code = character; if (code == 32) return data[1]; if (code < FirstGlyph || code > LastGlyphWithWidth) code = 63; return data[code - 32]; }
    /// <summary>
    /// One trailing blank column per glyph, which Measure includes even after the last character.
    /// </summary>
    public int Advance(char character) => RasterWidth(character) + 1;
    public int Measure(string text) { int width = 0; foreach (char character in text) width += Advance(character); return width; }

    /// <summary>Width consumed by Arena's draw loop: ASCII 9 maps to space, spaces add a one-pixel source gap, and ordinary glyphs keep raster width.</summary>
    public int SourceDrawAdvance(char character) { char source = character == '\t' ? ' ' : character; return RasterWidth(source) + (source == ' ' ? 1 : 0); }
    /// <summary>Measure exactly the draw-loop advances.</summary>
    public int MeasureSourceDraw(string text) { int width = 0; foreach (char character in text) width += SourceDrawAdvance(character); return width; }
    /// <summary>Sum of raster widths, packing glyph columns together without the trailing gap.</summary>
    public int MeasurePacked(string text) { int width = 0; foreach (char character in text) width += RasterWidth(character); return width; }
    public bool Pixel(char character, int x, int y)
    {
        int code = character; if (code == 32 || y < 0 || y >= Height) return false;
        if (code < FirstGlyph || code > LastGlyphWithWidth) code = 63;
        int width = data[code - 32]; if (x < 0 || x >= width) return false;
        // Each glyph row is two bytes. For '!' at row 0 the offset is 95.
        int offset = HeaderBytes + (code - FirstGlyph) * Height * 2 + y * 2;
        // The row is read as a little-endian 16-bit value. The most significant bit is column 0,
        // so x counts from the left.
        ushort bits = (ushort)(data[offset] | (data[offset + 1] << 8));
        return (bits & (0x8000 >> x)) != 0;
    }
}
