using System;
using System.IO;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Decoders of the original image and palette files, read in process from the validated
    /// source session. COL palettes are decoded here: the last 768 bytes are the 256 RGB triples.
    /// The frame decoders of the IMG, CIF, CFA and DFA files are not part of this build: Decode
    /// refuses them with ORIGINAL_VISUAL_DECODER_NOT_AVAILABLE.
    /// </summary>
    public static class ArenaRuntimeVisualCodecsV01
    {
        public const int PaletteBytes = 768;

        public static byte[] DecodeColPalette(ReadOnlyMemory<byte> bytes)
        {
            if (bytes.Length < PaletteBytes) throw new InvalidDataException("ORIGINAL_COL_PALETTE_TRUNCATED:" + bytes.Length);
            return bytes.Span.Slice(bytes.Length - PaletteBytes, PaletteBytes).ToArray();
        }

        public static ArenaIndexedVisualV01 Decode(string member, ReadOnlyMemory<byte> bytes)
        {
            if (string.IsNullOrWhiteSpace(member)) throw new ArgumentException("Source member is required.", nameof(member));
            throw new NotSupportedException("ORIGINAL_VISUAL_DECODER_NOT_AVAILABLE:" + Path.GetExtension(member).ToUpperInvariant());
        }
    }
}
