/*
 * Reads and writes JSON with one shared set of serializer options, and declares the shape of a
 * source validation manifest. WriteAtomicRetained serializes a value to UTF-8 with a trailing LF
 * and skips the write when the file already holds identical bytes. Otherwise it files the prior
 * bytes under a history folder named by their SHA-256, then replaces the destination through a
 * flushed temporary file and a move. The manifest classes map snake_case JSON keys to properties
 * that start as empty strings, zeros or empty lists, so absent keys read back as those defaults
 * rather than null.
 */
using System.Buffers;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace FenviZa.ArenaRebuilt.Tool;

public static class JsonFile
{
    /// <summary>
    /// Shared by Read, Serialize and WriteAtomicRetained, so every file written here is indented
    /// and reads match property names regardless of case; JsonPropertyName attributes still fix the
    /// written names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static T Read<T>(string path)
    {
        // FileShare.Read lets other readers open the file at the same time but not writers; a
        // missing file throws from this constructor.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A document whose root is the literal null is turned into an InvalidDataException naming
        // the path, so callers never receive null.
        return JsonSerializer.Deserialize<T>(stream, Options) ?? throw new InvalidDataException("JSON deserialized to null: " + path);
    }

    /// <summary>
    /// Appends Environment.NewLine (CRLF on Windows), whereas WriteAtomicRetained ends its files
    /// with a single LF byte, so the two outputs can differ in their last bytes.
    /// </summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options) + Environment.NewLine;

    public static void WriteAtomicRetained<T>(string path, T value)
    {
        // Resolving the full path first gives a relative name such as out.json the current
        // directory as parent; only a root path like C:\ has no parent and is rejected.
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Output path must have a parent directory.", nameof(path));
        Directory.CreateDirectory(directory);
        var serializedBytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
        // One extra byte holds the trailing LF, e.g. 120 serialized bytes become a 121-byte file.
        byte[] content = new byte[serializedBytes.Length + 1];
        serializedBytes.CopyTo(content.AsSpan());
        content[^1] = (byte)'\n';

        if (File.Exists(destination))
        {
            var current = File.ReadAllBytes(destination);
            // An identical file is left alone, so writing the same value again adds no history and
            // keeps the file's timestamp.
            if (current.AsSpan().SequenceEqual(content))
                return;
            var priorId = Convert.ToHexString(SHA256.HashData(current)).ToLowerInvariant();
            var historyPath = Path.Combine(directory, "history", priorId, Path.GetFileName(destination));
            Directory.CreateDirectory(Path.GetDirectoryName(historyPath)!);
            if (File.Exists(historyPath))
            {
                // An existing history entry must hold exactly the old bytes; a mismatch under the
                // same hash stops the write before the destination is touched.
                if (!File.ReadAllBytes(historyPath).AsSpan().SequenceEqual(current))
                    throw new IOException("Retained output preimage collision: " + historyPath);
            }
            else
            {
                // History is written before the destination is replaced, so a failure here leaves
                // the old file in place.
                WriteNewAtomic(historyPath, current);
            }
        }
        WriteReplacingAtomic(destination, content);
    }

    /// <summary>
    /// Writes a hidden temporary named after the target and the process id, flushes it, then moves
    /// it into place; without overwrite the move throws if the target appeared meanwhile.
    /// </summary>
    private static void WriteNewAtomic(string path, byte[] bytes)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".tmp-" + Environment.ProcessId);
        // A leftover temporary with this process id blocks the write instead of being reused or
        // deleted.
        if (File.Exists(temporary)) throw new IOException("Interrupted temporary output exists: " + temporary);
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(bytes);
            // flushToDisk asks the OS to push the bytes through its caches before the rename makes
            // the file visible under its real name.
            output.Flush(flushToDisk: true);
        }
        File.Move(temporary, path);
    }

    /// <summary>
    /// Same temporary-file steps as WriteNewAtomic, but the final move overwrites the destination,
    /// so it is replaced only after the complete new bytes are on disk.
    /// </summary>
    private static void WriteReplacingAtomic(string path, byte[] bytes)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(path)!, "." + Path.GetFileName(path) + ".tmp-" + Environment.ProcessId);
        if (File.Exists(temporary)) throw new IOException("Interrupted temporary output exists: " + temporary);
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            output.Write(bytes);
            output.Flush(flushToDisk: true);
        }
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>
/// Property names follow the JSON keys in the attributes; the count properties are kept as read and
/// are not derived from the list lengths here.
/// </summary>
public sealed class SourceValidationManifest
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("source_read_only")] public bool SourceReadOnly { get; set; }
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("validation_policy")] public string ValidationPolicy { get; set; } = string.Empty;
    [JsonPropertyName("accepted_content_identity")] public string AcceptedContentIdentity { get; set; } = string.Empty;
    [JsonPropertyName("selected_source_file_count")] public int SelectedSourceFileCount { get; set; }
    [JsonPropertyName("required_selected_source_file_count")] public int RequiredSelectedSourceFileCount { get; set; }
    [JsonPropertyName("global_bsa")] public GlobalBsaRequirement GlobalBsa { get; set; } = new();
    [JsonPropertyName("selected_source_files")] public List<SourceFileRequirement> SelectedSourceFiles { get; set; } = [];
}

public sealed class SourceFileRequirement
{
    [JsonPropertyName("source_file_id")] public string SourceFileId { get; set; } = string.Empty;
    [JsonPropertyName("domain")] public string Domain { get; set; } = string.Empty;
    [JsonPropertyName("relative_path")] public string RelativePath { get; set; } = string.Empty;
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("decoder_id")] public string DecoderId { get; set; } = string.Empty;
    [JsonPropertyName("required_for_hydration")] public bool RequiredForHydration { get; set; }
}

public sealed class GlobalBsaRequirement
{
    /// <summary>
    /// Used when the JSON omits relative_path; a value in the JSON replaces it.
    /// </summary>
    [JsonPropertyName("relative_path")] public string RelativePath { get; set; } = "ARENA/GLOBAL.BSA";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("required_record_count")] public int RequiredRecordCount { get; set; }
    [JsonPropertyName("records")] public List<BsaRecordRequirement> Records { get; set; } = [];
}
