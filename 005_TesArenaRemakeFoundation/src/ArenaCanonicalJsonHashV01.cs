/*
 * Produces a lowercase hex SHA-256 digest of a value's JSON form, serialized indented with
 * snake_case property names, so that the result does not depend on which newline sequence the
 * serializer emits. Compute streams the serializer output into HashSinkStream, which never holds
 * the whole document. AppendCanonical folds each CRLF to LF, even when the pair is split across
 * two writes. AppendNormalized then either passes the bytes through or, in the historical Windows
 * mode, expands every LF to CRLF before feeding the incremental hash. Complete must run after
 * serialization, so that a carriage return held back at the end of the last write still reaches
 * the hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaCanonicalJsonHashV01
{
    /// <summary>
    /// Both public entry points share these options, so changing indentation or the naming policy
    /// changes every digest produced here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// Digest with every line break hashed as a single LF.
    /// </summary>
    public static string ComputeSha256<T>(T value)
        => Compute(value, historicalWindowsNewlines: false);

    /// <summary>
    /// Hashes the same JSON, but every line break becomes CRLF; a lone carriage return stays a
    /// single byte.
    /// </summary>
    public static string ComputeHistoricalWindowsSha256<T>(T value)
        => Compute(value, historicalWindowsNewlines: true);

    private static string Compute<T>(T value, bool historicalWindowsNewlines)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var stream = new HashSinkStream(hash, historicalWindowsNewlines);
        JsonSerializer.Serialize(stream, value, JsonOptions);
        // Must run before the trailing byte below; otherwise a carriage return deferred from the
        // last write would never enter the digest, or would land after it.
        stream.Complete();
        // The final line feed goes straight into the hash and skips both normalization steps, so
        // it is one LF byte in either mode.
        hash.AppendData(new byte[] { (byte)'\n' });
        stream.Flush();
        // The digest is converted to hex text and forced to lowercase.
        return Hashing.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Write-only stream whose writes all end up in the incremental hash; reading, seeking and
    /// length all throw NotSupportedException.
    /// </summary>
    private sealed class HashSinkStream : Stream
    {
        private static readonly byte[] CarriageReturn = { (byte)'\r' };
        private static readonly byte[] LineFeed = { (byte)'\n' };
        private readonly IncrementalHash hash;
        private readonly bool historicalWindowsNewlines;
        /// <summary>
        /// Set when a write ended with a carriage return whose partner could only be the first byte
        /// of the next write.
        /// </summary>
        private bool pendingCarriageReturn;
        /// <summary>
        /// Once set by Complete, any further write throws InvalidOperationException.
        /// </summary>
        private bool completed;

        public HashSinkStream(IncrementalHash hash, bool historicalWindowsNewlines)
        {
            this.hash = hash ?? throw new ArgumentNullException(nameof(hash));
            this.historicalWindowsNewlines = historicalWindowsNewlines;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin)
            => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
            => AppendCanonical(new ReadOnlySpan<byte>(buffer, offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) =>
            AppendCanonical(buffer);
        public override void WriteByte(byte value) => AppendCanonical(stackalloc[] { value });

        /// <summary>
        /// A second call does nothing. A held-back CR with no later write is emitted as a lone CR.
        /// </summary>
        public void Complete()
        {
            if (completed) return;
            if (pendingCarriageReturn)
            {
                AppendNormalized(CarriageReturn);
                pendingCarriageReturn = false;
            }
            completed = true;
        }

        private void AppendCanonical(ReadOnlySpan<byte> buffer)
        {
            if (completed)
                throw new InvalidOperationException(
                    "CANONICAL_HASH_STREAM_ALREADY_COMPLETED");
            int index = 0;
            if (pendingCarriageReturn)
            {
                // An empty write cannot settle the held-back CR, so it stays pending.
                if (buffer.IsEmpty) return;
                // Example: a write of "a" plus CR followed by a write of LF plus "b" hashes as
                // "a", LF, "b", the same as one write of "a" CR LF "b".
                if (buffer[0] == (byte)'\n')
                {
                    AppendNormalized(LineFeed);
                    index = 1;
                }
                else AppendNormalized(CarriageReturn);
                pendingCarriageReturn = false;
            }
            // start marks the first byte not yet passed on, so each run without a CR is forwarded
            // as one span.
            var start = index;
            for (; index < buffer.Length; index++)
            {
                if (buffer[index] != (byte)'\r') continue;
                if (index > start)
                    AppendNormalized(buffer[start..index]);
                // A CR as the last byte cannot be classified yet, so it is deferred to the next
                // write or to Complete.
                if (index + 1 == buffer.Length)
                {
                    pendingCarriageReturn = true;
                    start = buffer.Length;
                    break;
                }
                // CRLF collapses to LF and index skips past the LF; any other following byte
                // leaves the CR as it is.
                if (buffer[index + 1] == (byte)'\n')
                {
                    AppendNormalized(LineFeed);
                    index++;
                }
                else AppendNormalized(CarriageReturn);
                start = index + 1;
            }
            if (start < buffer.Length)
                AppendNormalized(buffer[start..]);
        }

        /// <summary>
        /// Without the historical flag, bytes pass straight through. With it, each LF is written as
        /// CR then LF, so the LF form produced by AppendCanonical turns back into CRLF, while lone
        /// CRs pass unchanged.
        /// </summary>
        private void AppendNormalized(ReadOnlySpan<byte> buffer)
        {
            if (!historicalWindowsNewlines)
            {
                hash.AppendData(buffer);
                return;
            }
            int segmentStart = 0;
            for (int index = 0; index < buffer.Length; index++)
            {
                if (buffer[index] != (byte)'\n') continue;
                if (index > segmentStart)
                    hash.AppendData(buffer[segmentStart..index]);
                hash.AppendData(CarriageReturn);
                hash.AppendData(LineFeed);
                segmentStart = index + 1;
            }
            if (segmentStart < buffer.Length)
                hash.AppendData(buffer[segmentStart..]);
        }
    }
}
