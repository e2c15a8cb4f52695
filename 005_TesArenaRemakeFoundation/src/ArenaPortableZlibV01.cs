using System;
using System.IO;
using System.IO.Compression;

namespace TesArenaRemake.Foundation;

/// <summary>
/// zlib (RFC 1950) compression for the PNG encoder, through the runtime's ZLibStream.
/// </summary>
public static class ArenaPortableZlibV01
{
    /// <summary>
    /// Compresses data at the fastest level. The output must fit in maximumLength bytes, or the
    /// call throws instead of returning a stream the caller did not size for.
    /// </summary>
    public static byte[] CompressFastest(byte[] data, int maximumLength)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (maximumLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumLength));
        }
        using var output = new MemoryStream();
        using (var zlib = new ZLibStream(output, CompressionLevel.Fastest, leaveOpen: true))
        {
            zlib.Write(data, 0, data.Length);
        }
        if (output.Length > maximumLength)
        {
            throw new InvalidDataException("ZLIB_OUTPUT_CAPACITY_EXCEEDED");
        }
        return output.ToArray();
    }
}
