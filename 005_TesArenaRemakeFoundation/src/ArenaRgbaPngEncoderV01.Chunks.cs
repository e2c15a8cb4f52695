using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace TesArenaRemake.Foundation;

public static partial class ArenaRgbaPngEncoderV01
{
    /// <summary>
    /// Writes one PNG chunk: the big-endian data length, the four-letter type, the data, and the
    /// CRC-32 of type and data.
    /// </summary>
    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        byte[] typeBytes = Encoding.ASCII.GetBytes(type);
        var word = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, (uint)data.Length);
        output.Write(word);
        output.Write(typeBytes);
        output.Write(data);
        uint crc = 0xffffffffu;
        foreach (byte value in typeBytes) crc = CrcTable[(crc ^ value) & 0xff] ^ (crc >> 8);
        foreach (byte value in data) crc = CrcTable[(crc ^ value) & 0xff] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc ^ 0xffffffffu);
        output.Write(word);
    }
}
