/*
 * Supports reports whether a decoder handles a compression marker; Decode takes that marker and
 * the stored bytes.
 */
using System;

namespace TesArenaRemake.Foundation
{
    public interface IArenaBsaCompressionDecoder
    {
        string Identity { get; }
        bool Supports(ushort compressionMarker);
        ReadOnlyMemory<byte> Decode(ushort compressionMarker, ReadOnlyMemory<byte> storedBytes);
    }
}
