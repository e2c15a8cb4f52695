/*
 * Turns an RGBA pixel buffer into PNG bytes. EncodeRgba checks the size, writes the signature and
 * an IHDR whose integers come from WriteBigEndian, and zlib-compresses every row, each behind a
 * filter byte, into a single IDAT. It ends with an empty IEND. WriteChunk frames every chunk as
 * length, type, data and a CRC-32 over type and data, using the table BuildCrcTable fills once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TesArenaRemake.Foundation
{
    /// <summary>Writes an 8-bit RGBA image (rows top first) as a PNG file: signature, IHDR, one zlib IDAT, IEND.</summary>
    internal static class ArenaPngEncoderV01
    {
        private static readonly uint[] CrcTable = BuildCrcTable();

        public static byte[] EncodeRgba(int width, int height, byte[] rgba)
        {
            // Each pixel takes four bytes, so a 2x3 image needs exactly 24; any other length is
            // refused before output starts.
            if (width <= 0 || height <= 0 || rgba == null || rgba.Length != width * height * 4)
                throw new ArgumentException("RGBA pixels must match the size.", nameof(rgba));
            using var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // IHDR is 13 bytes. The last three bytes (compression, filter, interlace) are left
            // zero, which selects the standard methods and no interlacing.
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;  // bit depth
            header[9] = 6;  // colour type RGBA
            WriteChunk(output, "IHDR", header);
            using (var raw = new MemoryStream())
            {
                // leaveOpen is true so that disposing the zlib stream flushes its final data into
                // raw without closing raw, which is read afterwards.
                using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, true))
                {
                    for (int row = 0; row < height; row++)
                    {
                        zlib.WriteByte(0); // filter: none
                        // Row r starts at byte r*width*4; for example, with width 10, row 2 starts
                        // at offset 80.
                        zlib.Write(rgba, row * width * 4, width * 4);
                    }
                }
                WriteChunk(output, "IDAT", raw.ToArray());
            }
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static void WriteChunk(Stream output, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            output.Write(length);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            output.Write(typeBytes);
            output.Write(data);
            // Start from all ones, fold each byte through the table, then invert. The length field
            // is not covered.
            uint crc = 0xFFFFFFFFu;
            foreach (byte value in typeBytes) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
            foreach (byte value in data) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
            var crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc ^ 0xFFFFFFFFu);
            output.Write(crcBytes);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Each entry is the byte's CRC after eight shift-and-xor steps, so WriteChunk
                // handles one byte per table lookup.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
