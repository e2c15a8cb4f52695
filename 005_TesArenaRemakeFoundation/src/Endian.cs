using System;
using System.Buffers.Binary;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Little-endian reads of the original DOS file formats.
/// </summary>
internal static class Endian
{
    /// <summary>
    /// The unsigned 16-bit word at offset; throws when fewer than two bytes remain.
    /// </summary>
    public static ushort U16(ReadOnlySpan<byte> bytes, int offset)
        => BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
}
