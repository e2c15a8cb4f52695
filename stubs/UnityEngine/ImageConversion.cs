// Stand-in for the Unity engine (not Unity's code): UnityEngine.ImageConversion. LoadImage decodes PNG for real
// (non-interlaced; grey, grey+alpha, RGB, RGBA at 8 or 16 bits, palette and grey at 1/2/4/8 bits,
// tRNS transparency). Other image formats (JPEG) are not decoded and return false.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Replaces the texture's size and pixels with the PNG's, as RGBA32 rows bottom-up.
        /// Returns false (texture unchanged) when the bytes are not a PNG it can decode.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored, unlike Unity, where true leaves the texture non-readable
            // after the image is loaded.
            if (tex == null) throw new NullReferenceException("LoadImage: texture is null");
            if (data == null) throw new ArgumentNullException(nameof(data));
            try
            {
                if (!TryDecodePng(data, out var width, out var height, out var rgba)) return false;
                tex.ReplaceWithRgba32(width, height, rgba);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IOException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                return false;
            }
        }

        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static bool TryDecodePng(byte[] data, out int width, out int height, out byte[] rgba)
        {
            width = height = 0;
            rgba = null;
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var idat = new MemoryStream();
            var pos = 8;
            var sawHeader = false;
            while (pos + 8 <= data.Length)
            {
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
                var type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                var body = pos + 8;
                if (length < 0 || body + length + 4 > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(body));
                        height = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(body + 4));
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        sawHeader = true;
                        break;
                    case "PLTE":
                        palette = data.AsSpan(body, length).ToArray();
                        break;
                    case "tRNS":
                        transparency = data.AsSpan(body, length).ToArray();
                        break;
                    case "IDAT":
                        idat.Write(data, body, length);
                        break;
                }
                pos = body + length + 4;
                if (type == "IEND") break;
            }
            if (!sawHeader || width <= 0 || height <= 0 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            if (colorType == 3 && palette == null) return false;
            if (bitDepth != 8 && bitDepth != 16 && !((colorType == 0 || colorType == 3) && bitDepth < 8)) return false;

            var bitsPerPixel = channels * bitDepth;
            var stride = (width * bitsPerPixel + 7) / 8;
            var bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                var read = 0;
                while (read < raw.Length)
                {
                    var n = z.Read(raw, read, raw.Length - read);
                    if (n == 0) return false;
                    read += n;
                }
            }

            var previous = new byte[stride];
            var line = new byte[stride];
            rgba = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
            {
                var rowStart = y * (stride + 1);
                var filter = raw[rowStart];
                Array.Copy(raw, rowStart + 1, line, 0, stride);
                Unfilter(filter, line, previous, bpp);
                // PNG rows run top-down; Unity's row 0 is the bottom row.
                var outRow = (height - 1 - y) * width * 4;
                for (var x = 0; x < width; x++)
                {
                    byte r, g, b, a = 255;
                    switch (colorType)
                    {
                        case 0:
                        {
                            var v = Sample(line, x, bitDepth);
                            var grey = Scale(v, bitDepth);
                            r = g = b = grey;
                            if (transparency != null && transparency.Length >= 2 && v == BinaryPrimitives.ReadUInt16BigEndian(transparency)) a = 0;
                            break;
                        }
                        case 2:
                        {
                            int rv = Sample(line, x * 3, bitDepth), gv = Sample(line, x * 3 + 1, bitDepth), bv = Sample(line, x * 3 + 2, bitDepth);
                            r = Scale(rv, bitDepth);
                            g = Scale(gv, bitDepth);
                            b = Scale(bv, bitDepth);
                            if (transparency != null && transparency.Length >= 6
                                && rv == BinaryPrimitives.ReadUInt16BigEndian(transparency)
                                && gv == BinaryPrimitives.ReadUInt16BigEndian(transparency.AsSpan(2))
                                && bv == BinaryPrimitives.ReadUInt16BigEndian(transparency.AsSpan(4))) a = 0;
                            break;
                        }
                        case 3:
                        {
                            var index = Sample(line, x, bitDepth);
                            if (index * 3 + 2 >= palette.Length) return false;
                            r = palette[index * 3];
                            g = palette[index * 3 + 1];
                            b = palette[index * 3 + 2];
                            if (transparency != null && index < transparency.Length) a = transparency[index];
                            break;
                        }
                        case 4:
                            r = g = b = Scale(Sample(line, x * 2, bitDepth), bitDepth);
                            a = Scale(Sample(line, x * 2 + 1, bitDepth), bitDepth);
                            break;
                        default:
                            r = Scale(Sample(line, x * 4, bitDepth), bitDepth);
                            g = Scale(Sample(line, x * 4 + 1, bitDepth), bitDepth);
                            b = Scale(Sample(line, x * 4 + 2, bitDepth), bitDepth);
                            a = Scale(Sample(line, x * 4 + 3, bitDepth), bitDepth);
                            break;
                    }
                    var o = outRow + x * 4;
                    rgba[o] = r;
                    rgba[o + 1] = g;
                    rgba[o + 2] = b;
                    rgba[o + 3] = a;
                }
                (previous, line) = (line, previous);
            }
            return true;
        }

        // The value of sample number 'index' in a row of samples of 'bitDepth' bits.
        private static int Sample(byte[] line, int index, int bitDepth)
        {
            switch (bitDepth)
            {
                case 8: return line[index];
                case 16: return (line[index * 2] << 8) | line[index * 2 + 1];
                default:
                    var bit = index * bitDepth;
                    var shift = 8 - bitDepth - (bit & 7);
                    return (line[bit >> 3] >> shift) & ((1 << bitDepth) - 1);
            }
        }

        private static byte Scale(int value, int bitDepth) => bitDepth switch
        {
            8 => (byte)value,
            16 => (byte)(value >> 8),
            _ => (byte)(value * 255 / ((1 << bitDepth) - 1)),
        };

        private static void Unfilter(byte filter, byte[] line, byte[] previous, int bpp)
        {
            for (var i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0;
                int up = previous[i];
                int upLeft = i >= bpp ? previous[i - bpp] : 0;
                switch (filter)
                {
                    case 0: break;
                    case 1: line[i] = (byte)(line[i] + left); break;
                    case 2: line[i] = (byte)(line[i] + up); break;
                    case 3: line[i] = (byte)(line[i] + ((left + up) >> 1)); break;
                    case 4:
                        var p = left + up - upLeft;
                        int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                        var predictor = pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft;
                        line[i] = (byte)(line[i] + predictor);
                        break;
                    default: throw new InvalidDataException("PNG filter type " + filter);
                }
            }
        }
    }
}
