/*
 * Unpacking hands a compressed DOS executable to an external PKLITE decoder bundled with the
 * program and returns the decoded program's load image. The decoder is found per platform and its
 * SHA-256 must match a pinned value before anything is written. The input is then saved to a fresh
 * temporary folder and the decoder runs with a time limit. Finally the DOS header is cut from its
 * output. Temporary files are removed in a finally block, whether decoding succeeds or throws.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Runs the packaged PKLITE decoder when loading a compressed installed module.
/// </summary>
public static class PkliteExecutableUnpacker
{
    public const int DefaultCompressedStartOffset = 752;
    private const string WindowsDecoderSha256 = "0bcca00c1fbe1358d660efa3cfec54882ee22adfd08b93d8155c96180acbccca";
    private const string LinuxDecoderSha256 = "b3ef9b4aa25c69c7c4afedc20c95e592639c1851f8a09395f2397365bbaf0199";
    private const int DecoderTimeoutMilliseconds = 30_000;

    public static PkliteExecutableUnpackResult Unpack(
        ReadOnlySpan<byte> executableBytes,
        int compressedStartOffset = DefaultCompressedStartOffset)
    {
        // The offset only takes part in this length check, and the whole span goes to the decoder.
        // With the default 752, the input must be at least 762 bytes.
        if (compressedStartOffset < 0 || executableBytes.Length < compressedStartOffset + 10)
        {
            throw new InvalidDataException("Executable is too small for the supported compressed data window.");
        }

        var (decoder, expectedHash) = ResolveDecoder();
        string actualHash;
        using (var sha256 = SHA256.Create())
        {
            // The digest is turned into lower-case hex without dashes so that an ordinal
            // comparison against the lower-case pinned constants can match.
            actualHash = BitConverter
                .ToString(sha256.ComputeHash(File.ReadAllBytes(decoder)))
                .Replace("-", string.Empty)
                .ToLowerInvariant();
        }
        if (!string.Equals(actualHash, expectedHash, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The packaged executable decoder failed identity validation.");
        }

        // A 32-digit GUID gives each call its own folder, so concurrent unpacks never share file
        // names.
        var workingDirectory = Path.Combine(
            Path.GetTempPath(),
            "ArenaRebuilt",
            "module-decoder-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDirectory);
        var packedPath = Path.Combine(workingDirectory, "source.exe");
        var decodedPath = Path.Combine(workingDirectory, "decoded.exe");
        try
        {
            File.WriteAllBytes(packedPath, executableBytes.ToArray());
            RunDecoder(decoder, packedPath, decodedPath);
            var loadImage = ExtractLoadImage(File.ReadAllBytes(decodedPath));
            // Success is always reported as true here, because each failure path throws instead of
            // returning a result. CompressedBytesRead counts the whole input, not just the bytes
            // after the offset.
            return new PkliteExecutableUnpackResult(
                Succeeded: true,
                DecompressedBytes: loadImage,
                BytesWritten: loadImage.Length,
                CompressedBytesRead: executableBytes.Length,
                StopReason: "external-decoder");
        }
        finally
        {
            // Both files are deleted before the folder because the non-recursive Directory.Delete
            // requires the folder to be empty.
            if (File.Exists(decodedPath))
            {
                File.Delete(decodedPath);
            }
            if (File.Exists(packedPath))
            {
                File.Delete(packedPath);
            }
            if (Directory.Exists(workingDirectory))
            {
                Directory.Delete(workingDirectory);
            }
        }
    }

    /// <summary>
    /// Returns the first decoder path that exists, together with the hash it must match. On macOS,
    /// the architecture-specific tool is tried before a generic one, and each has its own pinned
    /// hash. On Windows and Linux, four locations are checked in order: two under the application
    /// base and two under the current directory. The platform's single hash applies whichever
    /// location is found.
    /// </summary>
    private static (string Path, string Sha256) ResolveDecoder()
    {
        var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        var isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        var isMac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        if (!isWindows && !isLinux && !isMac)
        {
            throw new PlatformNotSupportedException(
                "The packaged executable decoder is available only on Windows, Linux, and macOS.");
        }

        if (isMac)
        {
            var architecture = ArenaPlatformPathsV01.MacArchitectureSlug;
            var runtimeRoot = ArenaPlatformPathsV01.ResolveHelperRuntimeRoot(null);
            var sourcePath = Path.GetFullPath(Path.Combine(
                runtimeRoot,
                "tools",
                architecture,
                "deark"));
            if (File.Exists(sourcePath))
            {
                return (
                    sourcePath,
                    ArenaMacHelperPinsV01.RequireMacDearkSha256(false)
                );
            }

            var fallbackPath = Path.GetFullPath(Path.Combine(
                runtimeRoot,
                "tools",
                "deark"));
            if (File.Exists(fallbackPath))
            {
                return (
                    fallbackPath,
                    ArenaMacHelperPinsV01.RequireMacDearkSha256(true)
                );
            }

            throw new FileNotFoundException("The packaged macOS executable decoder is missing.", sourcePath);
        }

        var fileName = isWindows ? "deark.exe" : "deark";
        var expectedHash = isWindows ? WindowsDecoderSha256 : LinuxDecoderSha256;
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, fileName),
            Path.Combine(AppContext.BaseDirectory, "Runtime", "hydrator-runtime", "tools", fileName),
            Path.Combine(Environment.CurrentDirectory, fileName),
            Path.Combine(Environment.CurrentDirectory, "Runtime", "hydrator-runtime", "tools", fileName)
        };
        foreach (var candidate in candidates)
        {
            var path = Path.GetFullPath(candidate);
            if (File.Exists(path))
            {
                return (path, expectedHash);
            }
        }

        throw new FileNotFoundException("The packaged executable decoder is missing.");
    }

    /// <summary>
    /// Arguments are added one per entry, so paths containing spaces need no quoting. Output is not
    /// redirected, so no pipe can fill up and stall the child process.
    /// </summary>
    private static void RunDecoder(string decoder, string packedPath, string decodedPath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = decoder,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = false,
            RedirectStandardError = false
        };
        startInfo.ArgumentList.Add("-q");
        startInfo.ArgumentList.Add("-m");
        startInfo.ArgumentList.Add("pklite");
        startInfo.ArgumentList.Add("-main");
        startInfo.ArgumentList.Add("-t");
        startInfo.ArgumentList.Add(decodedPath);
        startInfo.ArgumentList.Add(packedPath);

        using var process = Process.Start(startInfo)
            ?? throw new IOException("Unable to start the packaged executable decoder.");
        if (!process.WaitForExit(DecoderTimeoutMilliseconds))
        {
            // After the 30-second limit, the process is killed and then waited on so that it has
            // exited before the exception leaves and the finally block deletes its files.
            process.Kill();
            process.WaitForExit();
            throw new TimeoutException("The packaged executable decoder exceeded its time limit.");
        }
        // A zero exit code alone is not enough, because the output file must also exist.
        if (process.ExitCode != 0 || !File.Exists(decodedPath))
        {
            throw new InvalidDataException(
                $"The packaged executable decoder failed with exit code {process.ExitCode}.");
        }
    }

    /// <summary>
    /// Header bytes 8–9 give the DOS header size in 16-byte paragraphs. For example, 0x0020 means
    /// 32 × 16 = 512, so the returned array holds bytes 512 to the end.
    /// </summary>
    private static byte[] ExtractLoadImage(byte[] executable)
    {
        if (executable.Length < 16 || executable[0] != (byte)'M' || executable[1] != (byte)'Z')
        {
            throw new InvalidDataException("The decoded executable has an invalid DOS header.");
        }

        var loadImageStart = checked(
            BinaryPrimitives.ReadUInt16LittleEndian(executable.AsSpan(8, 2)) * 16);
        // A start of zero paragraphs is rejected. A start equal to the file length yields an empty
        // array.
        if (loadImageStart < 16 || loadImageStart > executable.Length)
        {
            throw new InvalidDataException("The decoded executable has an invalid load-image offset.");
        }

        return executable.AsSpan(loadImageStart).ToArray();
    }
}

/// <summary>
/// DecompressedBytes is left out of JSON, so a serialized result carries only counts, the success
/// flag and the stop reason.
/// </summary>
public sealed record PkliteExecutableUnpackResult(
    bool Succeeded,
    [property: JsonIgnore] byte[] DecompressedBytes,
    int BytesWritten,
    int CompressedBytesRead,
    string StopReason);
