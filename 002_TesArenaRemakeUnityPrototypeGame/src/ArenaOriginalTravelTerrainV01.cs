using System;
using System.IO;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The continental terrain map (TERRAIN.IMG, 320 × 200 bytes, one terrain family per pixel).
    /// The file is read either bare or behind its 12-byte IMG header.
    /// </summary>
    public sealed class ArenaOriginalTravelTerrainV01
    {
        public const int Width = 320;
        public const int Height = 200;
        private const int ImgHeaderLength = 12;
        private readonly byte[] pixels;

        private ArenaOriginalTravelTerrainV01(byte[] pixels)
        {
            this.pixels = pixels;
        }

        public static ArenaOriginalTravelTerrainV01 LoadCanonical(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            if (bytes.Length == Width * Height)
                return new ArenaOriginalTravelTerrainV01((byte[])bytes.Clone());
            if (bytes.Length == ImgHeaderLength + Width * Height
                && BitConverter.ToUInt16(bytes, 4) == Width
                && BitConverter.ToUInt16(bytes, 6) == Height)
            {
                var pixels = new byte[Width * Height];
                Buffer.BlockCopy(bytes, ImgHeaderLength, pixels, 0, pixels.Length);
                return new ArenaOriginalTravelTerrainV01(pixels);
            }
            throw new InvalidDataException("TERRAIN_IMG_LAYOUT_UNSUPPORTED:" + bytes.Length);
        }

        /// <summary>The terrain family (climate class) at a continental pixel; outside the map is an error.</summary>
        public int TerrainFamilyAt(int x, int y)
        {
            if (x < 0 || x >= Width || y < 0 || y >= Height)
                throw new ArgumentOutOfRangeException(nameof(x), "TERRAIN_POINT_OUTSIDE_CONTINENT:" + x + "," + y);
            return pixels[y * Width + x];
        }
    }
}
