/*
 * Records each source file's size, UTC last-write ticks and attributes, and bundles those stamps
 * with validated hashes, counts and the package and source roots into an immutable receipt.
 * LauncherSourceFileStampV01.Capture builds a stamp per file, and the receipt constructor rejects
 * malformed hashes, negative counts and an empty stamp list. Later, TryRecheckFast compares only
 * paths and metadata, not file content. It checks the package root first, then the selected source
 * root, then each stamp through MatchesCurrent. It stops at the first mismatch and reports a
 * failure code string instead of throwing.
 */
namespace FenviZa.ArenaRebuilt.Bootstrap;

internal sealed record LauncherSourceFileStampV01(
    string RelativePath,
    string FullPath,
    long Length,
    long LastWriteTimeUtcTicks,
    FileAttributes Attributes)
{
    /// <summary>
    /// Resolves the path first so the stored FullPath is absolute, and puts the relative path in
    /// the exception message so the missing file can be identified.
    /// </summary>
    public static LauncherSourceFileStampV01 Capture(string relativePath, string fullPath)
    {
        var info = new FileInfo(Path.GetFullPath(fullPath));
        if (!info.Exists)
        {
            throw new FileNotFoundException(
                "VALIDATED_SOURCE_STAMP_FILE_MISSING:" + relativePath,
                info.FullName);
        }

        return new LauncherSourceFileStampV01(
            relativePath,
            info.FullName,
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            info.Attributes);
    }

    /// <summary>
    /// All three values must match exactly. For example, a file rewritten with the same length
    /// still fails because its write ticks differ.
    /// </summary>
    public bool MatchesSnapshot(long length, long lastWriteTimeUtcTicks, FileAttributes attributes)
        => length == Length
           && lastWriteTimeUtcTicks == LastWriteTimeUtcTicks
           && attributes == Attributes;

    /// <summary>
    /// Reports a missing file, changed metadata or the caught IO-related errors as false plus a
    /// prefixed failure code. Exception types outside the filter still propagate to the caller.
    /// </summary>
    public bool MatchesCurrent(out string failure)
    {
        try
        {
            var info = new FileInfo(FullPath);
            if (!info.Exists)
            {
                failure = "VALIDATED_SOURCE_FILE_REMOVED:" + RelativePath;
                return false;
            }

            if (!MatchesSnapshot(
                    info.Length,
                    info.LastWriteTimeUtc.Ticks,
                    info.Attributes))
            {
                failure = "VALIDATED_SOURCE_FILE_METADATA_CHANGED:"
                    + RelativePath;
                return false;
            }

            failure = string.Empty;
            return true;
        }
        catch (Exception error) when (
            error is IOException
            || error is UnauthorizedAccessException
            || error is NotSupportedException)
        {
            // Appends the exception type name, giving for example
            // "VALIDATED_SOURCE_FILE_RECHECK_FAILED:<relative path>:IOException".
            failure = "VALIDATED_SOURCE_FILE_RECHECK_FAILED:"
                + RelativePath
                + ":"
                + error.GetType().Name;
            return false;
        }
    }
}

/// <summary>
/// Immutable record of a completed source validation, kept so the launcher can cheaply confirm
/// later that nothing it checked has moved or changed.
/// </summary>
internal sealed class LauncherValidatedSourceReceiptV01
{
    public LauncherValidatedSourceReceiptV01(
        string packageRoot,
        string sourceRoot,
        string sourceManifestSha256,
        string sourceSessionIdentity,
        string startMifSha256,
        string globalBsaSha256,
        string acdExeSha256,
        int sourceFiles,
        long sourceBytes,
        int validationChecksExpected,
        IEnumerable<LauncherSourceFileStampV01> sourceStamps)
    {
        // Both roots are stored as full paths so TryRecheckFast can compare them against freshly
        // resolved paths.
        PackageRoot = Path.GetFullPath(packageRoot);
        SourceRoot = Path.GetFullPath(sourceRoot);
        SourceManifestSha256 = RequireHash(sourceManifestSha256, "SOURCE_MANIFEST_HASH_INVALID");
        SourceSessionIdentity = RequireHash(
            sourceSessionIdentity,
            "SOURCE_SESSION_IDENTITY_INVALID");
        StartMifSha256 = RequireHash(startMifSha256, "START_MIF_HASH_INVALID");
        GlobalBsaSha256 = RequireHash(globalBsaSha256, "GLOBAL_BSA_HASH_INVALID");
        AcdExeSha256 = RequireHash(acdExeSha256, "ACD_EXE_HASH_INVALID");

        if (sourceFiles < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceFiles));
        }

        SourceFiles = sourceFiles;

        if (sourceBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceBytes));
        }

        SourceBytes = sourceBytes;

        if (validationChecksExpected <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(validationChecksExpected));
        }

        ValidationChecksExpected = validationChecksExpected;
        // ToArray copies the caller's sequence, so later changes to that sequence cannot alter the
        // receipt's stamps.
        SourceStamps = Array.AsReadOnly(
            (sourceStamps ?? throw new ArgumentNullException(nameof(sourceStamps)))
            .ToArray());

        // Rejecting an empty list guarantees that every fast recheck inspects at least one file.
        if (SourceStamps.Count == 0)
        {
            throw new InvalidDataException("VALIDATED_SOURCE_STAMPS_EMPTY");
        }
    }

    public string PackageRoot { get; }

    public string SourceRoot { get; }

    public string SourceManifestSha256 { get; }

    public string SourceSessionIdentity { get; }

    public string StartMifSha256 { get; }

    public string GlobalBsaSha256 { get; }

    public string AcdExeSha256 { get; }

    public int SourceFiles { get; }

    public long SourceBytes { get; }

    public int ValidationChecksExpected { get; }

    public IReadOnlyList<LauncherSourceFileStampV01> SourceStamps { get; }

    /// <summary>
    /// Trims the candidate and resolves it to a full path before comparing. Any exception during
    /// resolution yields false rather than propagating.
    /// </summary>
    public bool MatchesSelectedSource(string currentSource)
    {
        try
        {
            return string.Equals(
                SourceRoot,
                Path.GetFullPath(currentSource?.Trim() ?? ""),
                PathComparison);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the package root, then that the selected source still matches and its directory
    /// exists, then every stamp in order. The first failure's code is returned.
    /// </summary>
    public bool TryRecheckFast(string packageRoot, string currentSource, out string failure)
    {
        try
        {
            if (!string.Equals(
                    PackageRoot,
                    Path.GetFullPath(packageRoot),
                    PathComparison))
            {
                failure = "VALIDATED_SOURCE_PACKAGE_ROOT_CHANGED";
                return false;
            }

            if (!MatchesSelectedSource(currentSource)
                || !Directory.Exists(SourceRoot))
            {
                failure = "VALIDATED_SOURCE_ROOT_CHANGED_OR_REMOVED";
                return false;
            }

            foreach (var stamp in SourceStamps)
            {
                // MatchesCurrent has already filled failure with the specific code, so the loop
                // just returns it.
                if (!stamp.MatchesCurrent(out failure))
                {
                    return false;
                }
            }

            failure = string.Empty;
            return true;
        }
        catch (Exception error) when (
            error is ArgumentException
            || error is IOException
            || error is UnauthorizedAccessException
            || error is NotSupportedException)
        {
            failure = "VALIDATED_SOURCE_FAST_RECHECK_FAILED:"
                + error.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters. A value containing 'A' or one of 63
    /// characters throws with the given failure code.
    /// </summary>
    private static string RequireHash(string value, string failure)
    {
        if (value.Length != 64 || value.Any(character =>
                !(character is >= '0' and <= '9'
                or >= 'a' and <= 'f')))
        {
            throw new InvalidDataException(failure);
        }

        return value;
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows and case-sensitively elsewhere.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
}
