// Stand-in for the Unity engine (not Unity's code): UnityEngine.Hash128. A 128-bit hash. Compute(string) here is MD5
// of the UTF-8 text, stable across runs but NOT the same value Unity's SpookyHash gives.
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>
    {
        private ulong u64_0;
        private ulong u64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            this.u64_0 = u64_0;
            this.u64_1 = u64_1;
        }

        public static Hash128 Compute(string data)
        {
            var digest = MD5.HashData(Encoding.UTF8.GetBytes(data ?? string.Empty));
            return new Hash128(BitConverter.ToUInt64(digest, 0), BitConverter.ToUInt64(digest, 8));
        }

        public bool Equals(Hash128 other) => u64_0 == other.u64_0 && u64_1 == other.u64_1;
        public override bool Equals(object other) => other is Hash128 h && Equals(h);
        public override int GetHashCode() => HashCode.Combine(u64_0, u64_1);
        public int CompareTo(Hash128 other)
        {
            var first = u64_0.CompareTo(other.u64_0);
            return first != 0 ? first : u64_1.CompareTo(other.u64_1);
        }

        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);

        /// <summary>32 lower-case hex digits, as Unity prints a Hash128.</summary>
        public override string ToString()
        {
            var bytes = new byte[16];
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 8), u64_0);
            BitConverter.TryWriteBytes(bytes.AsSpan(8, 8), u64_1);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }
    }
}
