/*
 * Composes runtime map providers so that each map id resolves to exactly one owning provider, and
 * computes SHA-256 digests of JSON-serialized values. The composite asks every wrapped provider
 * whether it can supply a map id and delegates only when exactly one claims it, so overlapping or
 * missing ownership is an error and never a fallback. The digest path serializes into a write-only
 * stream that rewrites CRLF as LF before feeding bytes to an incremental SHA-256, and appends a
 * trailing LF. Line-ending differences in the serializer output therefore do not change the
 * digest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    /// <summary>Deterministic owner-provider composition with no silent fallback.</summary>
    public sealed class ArenaCompositeRuntimeMapProviderV01 : IArenaRuntimeMapProviderV01
    {
        /// <summary>
        /// Holds the non-null providers in the order the constructor received them, and the
        /// composite never changes it afterwards.
        /// </summary>
        private readonly IArenaRuntimeMapProviderV01[] providers;
        /// <summary>
        /// A null enumerable throws ArgumentNullException, and null entries are dropped. If nothing
        /// remains after filtering, the constructor throws ArgumentException, so an empty sequence
        /// is rejected just like a sequence holding only nulls.
        /// </summary>
        public ArenaCompositeRuntimeMapProviderV01(IEnumerable<IArenaRuntimeMapProviderV01> providers)
        { this.providers = providers?.Where(value => value != null).ToArray() ?? throw new ArgumentNullException(nameof(providers)); if (this.providers.Length == 0) throw new ArgumentException("At least one runtime map provider is required.", nameof(providers)); }
        /// <summary>
        /// Ownership must be unique. If no provider claims the id the count is 0, and if two claim
        /// it the count is 2, and either way the answer is false.
        /// </summary>
        public bool CanProvide(string mapId) => providers.Count(value => value.CanProvide(mapId)) == 1;
        /// <summary>
        /// Queries every provider again instead of trusting an earlier CanProvide result. The
        /// exception message carries the map id and the owner count, so a message ending in ":2"
        /// shows overlapping ownership and one ending in ":0" shows that no provider owns the id.
        /// </summary>
        public ArenaRuntimeMapProductV01 Require(string mapId) { var owners = providers.Where(value => value.CanProvide(mapId)).ToArray(); if (owners.Length != 1) throw new InvalidDataException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "RUNTIME_MAP_PROVIDER_OWNERSHIP_COUNT_INVALID:{0}:{1}", mapId, owners.Length)); return owners[0].Require(mapId); }
    }

    public static class ArenaCanonicalJsonHashV01
    {
        /// <summary>
        /// The digest covers the serialized JSON with CRLF rewritten as LF, followed by one LF. It
        /// is returned as lowercase hexadecimal.
        /// </summary>
        public static string ComputeSha256<T>(T value)
        {
            using (IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            using (HashSinkStream sink = new HashSinkStream(hash))
            {
                JsonSerializer.Serialize(sink, value, JsonOptions);
                // The trailing newline passes through the same canonicalization as the JSON, so it
                // belongs to the hashed bytes.
                sink.WriteByte(10);
                // Complete must run after the last write. It releases a carriage return still held
                // back from the end of the previous buffer, and any write after it throws.
                sink.Complete();
                sink.Flush();
                return Hashing.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            }
        }

        /// <summary>
        /// These options fix the byte layout being hashed: indented output with snake_case lower
        /// property names. Changing either setting changes every digest.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

        /// <summary>Write-only canonical digest stream: CRLF becomes LF before hashing.</summary>
        private sealed class HashSinkStream : Stream
        {
            private static readonly byte[] CarriageReturn = { 13 };
            private static readonly byte[] LineFeed = { 10 };
            private readonly IncrementalHash hash;
            /// <summary>
            /// Set when a buffer ends in CR, because whether that CR becomes part of a CRLF pair
            /// depends on the first byte of the next write.
            /// </summary>
            private bool pendingCarriageReturn;
            private bool completed;
            public HashSinkStream(IncrementalHash hash) { this.hash = hash ?? throw new ArgumentNullException(nameof(hash)); }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => AppendCanonical(new ReadOnlySpan<byte>(buffer, offset, count));
            public override void Write(ReadOnlySpan<byte> buffer) => AppendCanonical(buffer);
            public override void WriteByte(byte value) => AppendCanonical(new ReadOnlySpan<byte>(new[] { value }));
            /// <summary>
            /// Calling Complete a second time does nothing, so a held CR is never emitted twice.
            /// </summary>
            public void Complete()
            {
                if (completed) return;
                if (pendingCarriageReturn) { hash.AppendData(CarriageReturn); pendingCarriageReturn = false; }
                completed = true;
            }
            /// <summary>
            /// Hashes runs of bytes between carriage returns directly, turns each CR LF pair into a
            /// single LF, and keeps a lone CR unchanged. For example, writing "a\r" and then "\nb"
            /// hashes "a", holds the CR, emits LF, then hashes "b", giving the same digest as
            /// "a\nb".
            /// </summary>
            private void AppendCanonical(ReadOnlySpan<byte> buffer)
            {
                if (completed) throw new InvalidOperationException("CANONICAL_HASH_STREAM_ALREADY_COMPLETED");
                int index = 0;
                if (pendingCarriageReturn)
                {
                    // An empty buffer leaves the held CR pending, so the pair can still be matched
                    // by a later write.
                    if (buffer.IsEmpty) return;
                    if (buffer[0] == 10) { hash.AppendData(LineFeed); index = 1; }
                    else hash.AppendData(CarriageReturn);
                    pendingCarriageReturn = false;
                }
                int segmentStart = index;
                for (; index < buffer.Length; index++)
                {
                    if (buffer[index] != 13) continue;
                    if (index > segmentStart) hash.AppendData(buffer.Slice(segmentStart, index - segmentStart));
                    // When a CR is the last byte of the buffer, nothing is emitted for it yet.
                    // Setting segmentStart to the buffer length stops the tail slice below from
                    // re-hashing it.
                    if (index + 1 == buffer.Length) { pendingCarriageReturn = true; segmentStart = buffer.Length; break; }
                    if (buffer[index + 1] == 10) { hash.AppendData(LineFeed); index++; }
                    else hash.AppendData(CarriageReturn);
                    segmentStart = index + 1;
                }
                if (segmentStart < buffer.Length) hash.AppendData(buffer.Slice(segmentStart));
            }
        }
    }
}
