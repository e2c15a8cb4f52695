namespace TesArenaRemake.Foundation;

/// <summary>
/// Identity of one original file without its bytes: where it was found, whether it exists, its
/// length and SHA-256, and for archive entries the offset and compression flag.
/// </summary>
public sealed record FileMetadata(
    string RelativePath,
    string Source,
    bool Exists,
    long Length,
    string Sha256,
    long? ArchiveOffset = null,
    bool Compressed = false);
