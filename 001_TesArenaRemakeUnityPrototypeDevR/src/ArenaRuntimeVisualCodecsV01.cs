using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Decoders of the original image and palette files, read in process from the validated
    /// source session. COL palettes are decoded here: the last 768 bytes are the 256 RGB triples.
    /// IMG and CIF frames sit behind the 12-byte IMG header; CFA and DFA are the animation files.
    /// A compression or bit depth whose layout is not known is refused with
    /// ORIGINAL_VISUAL_VARIANT_UNSUPPORTED, a read past the end of the file or of a frame with
    /// ORIGINAL_VISUAL_TRUNCATED; other kinds of file with ORIGINAL_VISUAL_DECODER_NOT_AVAILABLE.
    /// </summary>
    public static class ArenaRuntimeVisualCodecsV01
    {
        public const int PaletteBytes = 768;
        private const int ImgHeaderLength = 12;

        public static byte[] DecodeColPalette(ReadOnlyMemory<byte> bytes)
        {
            if (bytes.Length < PaletteBytes) throw new InvalidDataException("ORIGINAL_COL_PALETTE_TRUNCATED:" + bytes.Length);
            return bytes.Span.Slice(bytes.Length - PaletteBytes, PaletteBytes).ToArray();
        }

        public static ArenaIndexedVisualV01 Decode(string member, ReadOnlyMemory<byte> bytes)
        {
            if (string.IsNullOrWhiteSpace(member)) throw new ArgumentException("Source member is required.", nameof(member));
            string kind = Path.GetExtension(member).ToUpperInvariant();
            ReadOnlySpan<byte> file = bytes.Span;
            var frames = new List<ArenaIndexedVisualFrameV01>();
            try
            {
                switch (kind)
                {
                    // A bare 320x200 picture is its 64000 bytes with no header (as TERRAIN.IMG is read).
                    case ".IMG" when file.Length == 320 * 200: frames.Add(new ArenaIndexedVisualFrameV01 { Width = 320, Height = 200, Indices = file.ToArray() }); break;
                    case ".IMG": ReadImgFrame(file, 0, false, frames); break;
                    // A CIF is a run of frames, each behind its own IMG header.
                    case ".CIF": for (int offset = 0; offset < file.Length;) offset = ReadImgFrame(file, offset, true, frames); break;
                    case ".CFA": ReadCfa(file, frames); break;
                    case ".DFA": ReadDfa(file, frames); break;
                    default: throw new NotSupportedException("ORIGINAL_VISUAL_DECODER_NOT_AVAILABLE:" + kind);
                }
            }
            catch (Exception error) when (error is IndexOutOfRangeException or ArgumentOutOfRangeException)
            {
                throw new InvalidDataException("ORIGINAL_VISUAL_TRUNCATED:" + member, error);
            }
            return new ArenaIndexedVisualV01 { SourceMember = member, Frames = frames };
        }

        /// <summary>
        /// One frame behind its IMG header: x and y offsets, width, height, flags and the length of
        /// the data after the header (words at 0, 2, 4, 6, 8 and 10). The low byte of the flags names
        /// the compression: 0 none, 2 run-length, 4 LZSS, 8 the type 8 coder (its data begins with a
        /// word of its output length, as in the MIF layers). Flag 0x0100 puts a 6-bit VGA palette
        /// after the data, scaled to 8 bits as STARTGAM.MNU's is. Returns the offset after the frame.
        /// </summary>
        private static int ReadImgFrame(ReadOnlySpan<byte> file, int offset, bool indexZeroTransparent, List<ArenaIndexedVisualFrameV01> frames)
        {
            var header = file.Slice(offset, ImgHeaderLength);
            int width = U16(header, 4), height = U16(header, 6), flags = U16(header, 8), length = U16(header, 10);
            var data = file.Slice(offset + ImgHeaderLength);
            byte[] indices = (flags & 0xFF) switch
            {
                0 => data.Slice(0, width * height).ToArray(),
                2 => DecodeRle(data.Slice(0, length), width * height),
                4 => DecodeType04(data.Slice(0, length), width * height),
                8 => Type08Decompressor.Decode(data.Slice(2, length - 2), width * height),
                _ => throw new NotSupportedException("ORIGINAL_VISUAL_VARIANT_UNSUPPORTED:IMG_COMPRESSION_" + (flags & 0xFF))
            };
            byte[] palette = null;
            if ((flags & 0x0100) != 0)
            {
                palette = data.Slice(length, PaletteBytes).ToArray();
                for (int i = 0; i < palette.Length; i++) palette[i] = (byte)(Math.Min(palette[i], (byte)63) * 255 / 63);
            }
            frames.Add(new ArenaIndexedVisualFrameV01 { Width = width, Height = height, XOffset = U16(header, 0), YOffset = U16(header, 2), Indices = indices, PaletteRgb = palette, DefaultIndexZeroTransparent = indexZeroTransparent });
            return offset + ImgHeaderLength + length + (palette == null ? 0 : PaletteBytes);
        }

        /// <summary>
        /// CFA: width, height and packed row length (words at 0, 2, 4), the frames' x and y offsets
        /// (words at 6, 8), bits per pixel (byte 10), frame count (byte 11) and header length (word at
        /// 12). Bytes 14 to the header's end map each packed value to a palette index. The run-length
        /// data after the header holds every frame's packed rows, each pixel's bits low bit first.
        /// </summary>
        private static void ReadCfa(ReadOnlySpan<byte> file, List<ArenaIndexedVisualFrameV01> frames)
        {
            int width = U16(file, 0), height = U16(file, 2), packedWidth = U16(file, 4), bits = file[10], count = file[11], headerLength = U16(file, 12);
            if (bits < 1 || bits > 8) throw new NotSupportedException("ORIGINAL_VISUAL_VARIANT_UNSUPPORTED:CFA_BITS_" + bits);
            var table = file.Slice(14, headerLength - 14);
            byte[] packed = DecodeRle(file.Slice(headerLength), packedWidth * height * count);
            for (int frame = 0; frame < count; frame++)
            {
                var indices = new byte[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int bit = x * bits, at = (frame * height + y) * packedWidth + (bit >> 3);
                        int pair = packed[at] | (at + 1 < packed.Length ? packed[at + 1] << 8 : 0);
                        indices[y * width + x] = table[(pair >> (bit & 7)) & ((1 << bits) - 1)];
                    }
                frames.Add(new ArenaIndexedVisualFrameV01 { Width = width, Height = height, XOffset = U16(file, 6), YOffset = U16(file, 8), Indices = indices, DefaultIndexZeroTransparent = true });
            }
        }

        /// <summary>
        /// DFA: frame count, width and height (words at 0, 6, 8) and the length of the first frame's
        /// run-length data (word at 10), which follows the 12-byte header. Each later frame is the
        /// first frame with its chunks written over it: a word of the frame's delta length, a chunk
        /// count, then per chunk a pixel offset, a byte count and those bytes.
        /// </summary>
        private static void ReadDfa(ReadOnlySpan<byte> file, List<ArenaIndexedVisualFrameV01> frames)
        {
            int count = U16(file, 0), width = U16(file, 6), height = U16(file, 8), firstLength = U16(file, 10);
            byte[] first = DecodeRle(file.Slice(12, firstLength), width * height);
            int read = 12 + firstLength;
            for (int frame = 0; frame < count; frame++)
            {
                var indices = (byte[])first.Clone();
                if (frame > 0)
                {
                    int chunks = U16(file, read + 2);
                    read += 4;
                    for (int chunk = 0; chunk < chunks; chunk++)
                    {
                        int at = U16(file, read), length = U16(file, read + 2);
                        file.Slice(read + 4, length).CopyTo(indices.AsSpan(at, length));
                        read += 4 + length;
                    }
                }
                frames.Add(new ArenaIndexedVisualFrameV01 { Width = width, Height = height, Indices = indices, DefaultIndexZeroTransparent = true });
            }
        }

        /// <summary>
        /// Run-length data: a byte with its top bit set repeats the next byte (low seven bits + 1)
        /// times; any other byte n is followed by n + 1 bytes copied as they are.
        /// </summary>
        private static byte[] DecodeRle(ReadOnlySpan<byte> source, int length)
        {
            var output = new byte[length];
            for (int read = 0, written = 0; written < length;)
            {
                int control = source[read++], count = (control & 0x7F) + 1;
                if ((control & 0x80) != 0) output.AsSpan(written, count).Fill(source[read++]);
                else { source.Slice(read, count).CopyTo(output.AsSpan(written, count)); read += count; }
                written += count;
            }
            return output;
        }

        /// <summary>
        /// Type 4, LZSS: a 4096-byte ring of spaces written from 0xFEE. Each flag byte, read low bit
        /// first, says whether the next item is a literal byte (1) or a copy (0) of two bytes: the ring
        /// position (the low byte, then the second byte's high nibble) and the length (its low nibble + 3).
        /// </summary>
        private static byte[] DecodeType04(ReadOnlySpan<byte> source, int length)
        {
            var output = new byte[length];
            var ring = new byte[4096];
            Array.Fill(ring, (byte)0x20);
            for (int read = 0, written = 0, position = 0xFEE, flags = 0; written < length; flags >>= 1)
            {
                if ((flags & 0x100) == 0) flags = source[read++] | 0xFF00;
                if ((flags & 1) != 0) { output[written++] = ring[position++ & 0xFFF] = source[read++]; continue; }
                int low = source[read++], high = source[read++], copy = low | ((high & 0xF0) << 4);
                for (int i = 0; i < (high & 0x0F) + 3 && written < length; i++) output[written++] = ring[position++ & 0xFFF] = ring[copy++ & 0xFFF];
            }
            return output;
        }

        private static int U16(ReadOnlySpan<byte> bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
    }
}
