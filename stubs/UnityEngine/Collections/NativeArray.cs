// Stand-in for the Unity engine (not Unity's code): Unity.Collections.NativeArray<T>. A typed view over a managed byte
// buffer. A texture's GetRawTextureData<T>() returns a LIVE view of the texture's own bytes, as in Unity.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEquatable<NativeArray<T>> where T : struct
    {
        private byte[] m_Buffer;
        private int m_ByteOffset;
        private int m_Length;

        /// <summary>
        /// The allocator is ignored here, whereas Unity throws an ArgumentException for
        /// Allocator.Invalid or Allocator.None.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Buffer = new byte[length * Unsafe.SizeOf<T>()];
            m_ByteOffset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            CopyFrom(array);
        }

        internal NativeArray(byte[] buffer, int byteOffset, int length)
        {
            m_Buffer = buffer;
            m_ByteOffset = byteOffset;
            m_Length = length;
        }

        public int Length => m_Length;

        public bool IsCreated => m_Buffer != null;

        private Span<T> View => MemoryMarshal.Cast<byte, T>(m_Buffer.AsSpan(m_ByteOffset, m_Length * Unsafe.SizeOf<T>()));

        public T this[int index]
        {
            get => View[index];
            set => View[index] = value;
        }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            array.AsSpan().CopyTo(View);
        }

        public void CopyFrom(NativeArray<T> array) => array.CopyTo(this);

        public void CopyTo(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            View.CopyTo(array);
        }

        public void CopyTo(NativeArray<T> array)
        {
            if (array.m_Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            View.CopyTo(array.View);
        }

        public T[] ToArray() => View.ToArray();

        /// <summary>
        /// Only this copy of the struct lets go of the buffer; other copies still read and write
        /// the bytes, whereas in Unity disposing frees the memory that every copy shares.
        /// </summary>
        public void Dispose()
        {
            m_Buffer = null;
            m_Length = 0;
        }

        public bool Equals(NativeArray<T> other) => ReferenceEquals(m_Buffer, other.m_Buffer) && m_ByteOffset == other.m_ByteOffset && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_Buffer, m_ByteOffset, m_Length);
    }
}
