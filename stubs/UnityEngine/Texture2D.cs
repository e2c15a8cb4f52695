// Stand-in for the Unity engine (not Unity's code): UnityEngine.Texture2D. Pixels kept as RGBA32 bytes, rows bottom-up
// (row 0 is the bottom row, as in Unity). Mip levels are not kept: only level 0 exists. Apply uploads
// nothing. GetRawTextureData<T>() is a live view of the same bytes.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public sealed class Texture2D : Texture
    {
        private const int BytesPerPixel = 4;
        private static Texture2D s_White;
        private static Texture2D s_Black;

        private byte[] m_Data;
        private TextureFormat m_Format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// mipChain and linear are ignored, so no mip levels are made and no color space is
        /// recorded. Unity builds a full mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height, textureFormat);
        }

        public TextureFormat format => m_Format;

        /// <summary>A 4x4 texture of opaque white, as Unity's built-in one.</summary>
        public static Texture2D whiteTexture => s_White == null ? s_White = Filled("UnityWhite", new Color32(255, 255, 255, 255)) : s_White;

        /// <summary>A 4x4 texture of transparent black, as Unity's built-in one.</summary>
        public static Texture2D blackTexture => s_Black == null ? s_Black = Filled("UnityBlack", new Color32(0, 0, 0, 0)) : s_Black;

        private static Texture2D Filled(string name, Color32 color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color32[16];
            Array.Fill(pixels, color);
            texture.SetPixels32(pixels);
            return texture;
        }

        private void Allocate(int width, int height, TextureFormat textureFormat)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Texture2D dimensions must not be negative: " + width + "x" + height);
            }
            if (textureFormat != TextureFormat.RGBA32)
            {
                throw new ArgumentException("The Texture2D stand-in keeps RGBA32 only, not " + textureFormat);
            }
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_Data = new byte[width * height * BytesPerPixel];
        }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height, m_Format);
            return true;
        }

        /// <summary>
        /// hasMipMap is ignored, and true is returned whenever Allocate does not throw.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Allocate(width, height, format);
            return true;
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>
        /// miplevel is ignored and the colors always fill level 0, where Unity writes the given mip
        /// level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length < m_Width * m_Height)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            MemoryMarshal.AsBytes(colors.AsSpan(0, m_Width * m_Height)).CopyTo(m_Data);
        }

        /// <summary>
        /// miplevel is ignored and the level 0 pixels are always returned, where Unity returns the
        /// smaller array of the asked mip level.
        /// </summary>
        public Color32[] GetPixels32(int miplevel = 0)
        {
            var colors = new Color32[m_Width * m_Height];
            m_Data.AsSpan().CopyTo(MemoryMarshal.AsBytes(colors.AsSpan()));
            return colors;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height)
            {
                return;
            }
            Color32 c = color;
            var i = (y * m_Width + x) * BytesPerPixel;
            m_Data[i] = c.r;
            m_Data[i + 1] = c.g;
            m_Data[i + 2] = c.b;
            m_Data[i + 3] = c.a;
        }

        /// <summary>Reads one texel; coordinates outside the texture follow wrapMode (repeat or clamp).</summary>
        public Color GetPixel(int x, int y)
        {
            if (m_Width == 0 || m_Height == 0)
            {
                return new Color(0f, 0f, 0f, 0f);
            }
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % m_Width) + m_Width) % m_Width;
                y = ((y % m_Height) + m_Height) % m_Height;
            }
            else
            {
                x = Math.Clamp(x, 0, m_Width - 1);
                y = Math.Clamp(y, 0, m_Height - 1);
            }
            var i = (y * m_Width + x) * BytesPerPixel;
            return new Color32(m_Data[i], m_Data[i + 1], m_Data[i + 2], m_Data[i + 3]);
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < m_Data.Length)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
            Buffer.BlockCopy(data, 0, m_Data, 0, m_Data.Length);
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0)
            {
                throw new ArgumentException("SetPixelData: the Texture2D stand-in keeps mip level 0 only");
            }
            var source = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            if (source.Length < m_Data.Length)
            {
                throw new UnityException("SetPixelData: not enough data provided (will result in overread).");
            }
            source.Slice(0, m_Data.Length).CopyTo(m_Data);
        }

        public NativeArray<T> GetRawTextureData<T>() where T : struct =>
            new NativeArray<T>(m_Data, 0, m_Data.Length / Unsafe.SizeOf<T>());

        // ImageConversion.LoadImage replaces size and pixels at once.
        internal void ReplaceWithRgba32(int width, int height, byte[] rgba32BottomUp)
        {
            m_Width = width;
            m_Height = height;
            m_Format = TextureFormat.RGBA32;
            m_Data = rgba32BottomUp;
        }
    }
}
