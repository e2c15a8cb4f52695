// Stand-in for the Unity engine (not Unity's code): UnityEngine.TextAsset. Text or raw bytes of a resource file.
using System;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        /// <summary>A text asset over raw file bytes (Resources.Load of a .bytes or .txt file uses this).</summary>
        public TextAsset(ReadOnlySpan<byte> bytes)
        {
            m_Bytes = bytes.ToArray();
        }

        /// <summary>The bytes decoded as UTF-8 (a byte order mark is dropped).</summary>
        public string text
        {
            get
            {
                var span = m_Bytes.AsSpan();
                if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF) span = span.Slice(3);
                return Encoding.UTF8.GetString(span);
            }
        }

        public byte[] bytes => (byte[])m_Bytes.Clone();

        public long dataSize => m_Bytes.Length;

        public override string ToString() => text;
    }
}
