/*
 * Turns a packed 8-bit RGBA buffer into PNG bytes: each row gains a leading filter byte, all rows
 * are zlib-compressed as one IDAT payload, and the signature, IHDR, IDAT and IEND chunks follow in
 * that order.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace TesArenaRemake.Foundation;

public static partial class ArenaRgbaPngEncoderV01
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    public static byte[] Encode(int width, int height, byte[] rgba)
    {
        // The buffer length must equal width*height*4, computed in long so large sizes cannot
        // wrap.
        if (width <= 0 || height <= 0 || rgba.Length != checked((long)width * height * 4L))
        {
            throw new InvalidDataException("VISUAL_PNG_RGBA_DIMENSIONS_INVALID");
        }
        // Row filter bytes stay zero (filter type None); width 2 and height 1 give 9 raw bytes,
        // with the pixels copied to offset 1.
        var raw = new byte[checked(height * (width * 4 + 1))];
        for (var row = 0; row < height; row++)
        {
            Buffer.BlockCopy(rgba, row * width * 4, raw, row * (width * 4 + 1) + 1, width * 4);
        }
        var compressed = ArenaPortableZlibV01.CompressFastest(raw, checked(raw.Length + raw.Length / 8 + 1024));
        using var output = new MemoryStream();
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(0, 4), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4, 4), (uint)height);
        // Bit depth 8 and colour type 6 (RGBA); the remaining zero bytes select default
        // compression, default filtering and no interlace.
        header[8] = 8;
        header[9] = 6;
        WriteChunk(output, "IHDR", header);
        WriteChunk(output, "IDAT", compressed);
        WriteChunk(output, "IEND", Array.Empty<byte>());
        return output.ToArray();
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint value = 0; value < table.Length; value++)
        {
            var candidate = value;
            for (var bit = 0; bit < 8; bit++)
            {
                candidate = (candidate & 1u) != 0u ? 0xedb88320u ^ (candidate >> 1) : candidate >> 1;
            }
            table[value] = candidate;
        }
        return table;
    }
}
