using System.Buffers.Binary;
using System.Diagnostics;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Writes the DOS load image of the user's ACD.EXE to a new file, reading the source only. A
/// PKLITE-packed executable is decoded by the packaged decoder, which must match its pinned
/// SHA-256 before it runs (the same decoder and pins as the Foundation's PkliteExecutableUnpacker);
/// an executable that is not packed gives its load image directly.
/// </summary>
public static class ArenaExeUnpacker
{
    /// <summary>
    /// The decoder runs only if its file's SHA-256 equals the pin for this OS, so replacing the
    /// decoder needs the matching pin here.
    /// </summary>
    private const string WindowsDecoderSha256 = "0bcca00c1fbe1358d660efa3cfec54882ee22adfd08b93d8155c96180acbccca";
    private const string LinuxDecoderSha256 = "b3ef9b4aa25c69c7c4afedc20c95e592639c1851f8a09395f2397365bbaf0199";
    /// <summary>
    /// After 30 seconds the decoder process is killed.
    /// </summary>
    private const int DecoderTimeoutMilliseconds = 30_000;

    public static ArenaExeUnpackReport Unpack(string sourcePath, string outputPath)
    {
        var source = Path.GetFullPath(sourcePath);
        var output = Path.GetFullPath(outputPath);
        // An existing file or folder is refused so nothing is overwritten. The final File.Move
        // also needs the name to be free.
        if (File.Exists(output) || Directory.Exists(output))
            throw new IOException("Unpack output must not already exist: " + output);
        // The source is read once. The packed check, the decode and the load image all work on
        // this copy.
        var bytes = File.ReadAllBytes(source);
        var report = new ArenaExeUnpackReport
        {
            SourcePath = source,
            SourceBytes = bytes.Length,
            SourceSha256 = HydrationFileSystem.Sha256(source),
            SourcePacked = IsPklitePacked(bytes),
            OutputPath = output
        };
        byte[] image;
        if (report.SourcePacked)
        {
            report.Decoder = "PINNED_EXTERNAL_PKLITE_DECODER";
            image = LoadImage(Decode(bytes));
        }
        else
        {
            report.Decoder = "NONE_NOT_PACKED";
            image = LoadImage(bytes);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Writing to a side file and moving it at the end means the output name only appears once
        // the image is complete. CreateNew fails if the side file already exists.
        var partial = output + ".partial-" + Environment.ProcessId;
        using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(image);
            // flushToDisk pushes the data past the OS cache before the move.
            stream.Flush(flushToDisk: true);
        }
        File.Move(partial, output);
        report.OutputBytes = image.Length;
        report.OutputSha256 = HydrationFileSystem.Sha256(output);
        // The source is read again to show it was left as it was.
        report.Result = image.Length > 0 && HydrationFileSystem.Sha256(source) == report.SourceSha256 ? "PASS" : "FAIL";
        return report;
    }

    /// <summary>
    /// PKLITE writes its copyright text into the DOS header area, just after the fixed fields.
    /// </summary>
    private static bool IsPklitePacked(byte[] executable)
    {
        RequireDosHeader(executable);
        // This searches from 0x1C up to 0x100 or the end of the file. RequireDosHeader guarantees
        // at least 0x20 bytes, so the length is never negative.
        var window = executable.AsSpan(0x1C, Math.Min(executable.Length, 0x100) - 0x1C);
        // The match is case-sensitive, so both spellings are searched.
        return window.IndexOf("PKLITE"u8) >= 0 || window.IndexOf("PKlite"u8) >= 0;
    }

    private static void RequireDosHeader(byte[] executable)
    {
        // Thirty-two bytes cover the fields read here, including the header size at offset 8.
        if (executable.Length < 0x20 || executable[0] != (byte)'M' || executable[1] != (byte)'Z')
            throw new InvalidDataException("ACD_EXE_INVALID_DOS_HEADER");
    }

    /// <summary>
    /// The load image starts after the header, whose size in 16-byte paragraphs is at offset 8.
    /// </summary>
    private static byte[] LoadImage(byte[] executable)
    {
        RequireDosHeader(executable);
        // For example, a header size of 0x20 paragraphs gives a load image that starts at byte
        // 512.
        var start = BinaryPrimitives.ReadUInt16LittleEndian(executable.AsSpan(8, 2)) * 16;
        // A start below 0x20 would overlap the fixed header. A start equal to the length gives an
        // empty image, which Unpack reports as FAIL.
        if (start < 0x20 || start > executable.Length)
            throw new InvalidDataException("ACD_EXE_INVALID_LOAD_IMAGE_OFFSET");
        return executable.AsSpan(start).ToArray();
    }

    private static byte[] Decode(byte[] packed)
    {
        var decoder = ResolveDecoder(out var expectedHash);
        // The hash is checked before the decoder starts. The comparison is ordinal, so the pins
        // must use the same letter case as HydrationFileSystem.Sha256.
        if (!string.Equals(HydrationFileSystem.Sha256(decoder), expectedHash, StringComparison.Ordinal))
            throw new InvalidDataException("The packaged executable decoder failed identity validation.");
        // A fresh folder named by a new GUID, so runs never share files.
        var work = Path.Combine(Path.GetTempPath(), "ArenaRebuilt", "acd-decoder-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var packedPath = Path.Combine(work, "source.exe");
        var decodedPath = Path.Combine(work, "decoded.exe");
        try
        {
            File.WriteAllBytes(packedPath, packed);
            var start = new ProcessStartInfo { FileName = decoder, UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList passes each argument separately, so paths with spaces need no quoting.
            foreach (var argument in new[] { "-q", "-m", "pklite", "-main", "-t", decodedPath, packedPath })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start) ?? throw new IOException("Unable to start the packaged executable decoder.");
            if (!process.WaitForExit(DecoderTimeoutMilliseconds))
            {
                // Waiting after Kill ensures the process has exited before the finally block
                // deletes its folder.
                process.Kill();
                process.WaitForExit();
                throw new TimeoutException("The packaged executable decoder exceeded its time limit.");
            }
            // Both a zero exit code and the decoded file are required.
            if (process.ExitCode != 0 || !File.Exists(decodedPath))
                throw new InvalidDataException($"The packaged executable decoder failed with exit code {process.ExitCode}.");
            return File.ReadAllBytes(decodedPath);
        }
        finally
        {
            // Removes the packed and decoded copies on every path, including failures.
            Directory.Delete(work, recursive: true);
        }
    }

    private static string ResolveDecoder(out string expectedHash)
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("The packaged executable decoder is available only on Windows and Linux.");
        var fileName = OperatingSystem.IsWindows() ? "deark.exe" : "deark";
        expectedHash = OperatingSystem.IsWindows() ? WindowsDecoderSha256 : LinuxDecoderSha256;
        // The application folder is searched before the current directory, and in each the folder
        // itself before Runtime/hydrator-runtime/tools. The first file found is used.
        foreach (var root in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            foreach (var candidate in new[] { Path.Combine(root, fileName), Path.Combine(root, "Runtime", "hydrator-runtime", "tools", fileName) })
            {
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
        }
        throw new FileNotFoundException("The packaged executable decoder is missing.", fileName);
    }
}
