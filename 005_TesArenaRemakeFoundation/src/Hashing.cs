/*
 * Produces hex-encoded SHA-256 digests for arrays, memory, spans and files, all rendered as
 * uppercase hex through ToHexString.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation;

internal static class Hashing
{
    public static string Sha256Hex(byte[] bytes)
    {
        // Null throws here, while the memory and span overloads take structs and have no null
        // check.
        if (bytes == null)
        {
            throw new ArgumentNullException(nameof(bytes));
        }

        using var sha256 = SHA256.Create();
        return ToHexString(sha256.ComputeHash(bytes));
    }

    public static string Sha256Hex(ReadOnlyMemory<byte> bytes)
    {
        using var sha256 = SHA256.Create();
        // Array-backed memory is hashed in place over its segment; other memory is copied to an
        // array first.
        if (MemoryMarshal.TryGetArray(bytes, out var segment) && segment.Array != null)
        {
            return ToHexString(sha256.ComputeHash(segment.Array, segment.Offset, segment.Count));
        }

        return ToHexString(sha256.ComputeHash(bytes.ToArray()));
    }

    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
    {
        using var sha256 = SHA256.Create();
        // ComputeHash here takes arrays, so the span is copied.
        return ToHexString(sha256.ComputeHash(bytes.ToArray()));
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha256 = SHA256.Create();
        // The file is hashed from the stream rather than loaded whole.
        return ToHexString(sha256.ComputeHash(stream));
    }

    public static string ToHexString(byte[] bytes)
    {
        char[] chars = new char[bytes.Length * 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            int value = bytes[i];
            chars[i * 2] = GetHexChar(value >> 4);
            chars[i * 2 + 1] = GetHexChar(value & 0xF);
        }

        return new string(chars);
    }

    private static char GetHexChar(int value)
    {
        // Nibbles 10-15 map to 'A'-'F', so 0x3F becomes "3F" and every digest is uppercase.
        return value < 10 ? (char)('0' + value) : (char)('A' + value - 10);
    }
}
