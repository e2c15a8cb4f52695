namespace TesArenaRemake.Foundation;

/// <summary>
/// Bytes of one original file with where they came from: Source is "LOOSE" for a file on disk or
/// the archive name (GLOBAL.BSA) for an archive entry.
/// </summary>
public sealed record ArenaFileBlob(
    string RelativePath,
    string Source,
    byte[] Bytes,
    long? ArchiveOffset = null,
    bool Compressed = false)
{
    /// <summary>
    /// Describes the blob without its bytes: path, source, length and SHA-256.
    /// </summary>
    public FileMetadata ToMetadata()
    {
        return new FileMetadata(
            RelativePath,
            Source,
            true,
            Bytes.Length,
            Hashing.Sha256Hex(Bytes),
            ArchiveOffset,
            Compressed);
    }
}
