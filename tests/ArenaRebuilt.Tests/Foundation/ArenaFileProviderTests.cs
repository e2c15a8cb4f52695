/*
 * Exercises ArenaFileProvider against a throwaway folder under the temp path. The constructor
 * creates the folder and Dispose deletes it recursively. Each test writes a hand-built GLOBAL.BSA,
 * and sometimes a loose file, before opening the provider. Together the tests show that lookup
 * ignores case, prefers a loose file over an archive entry, and takes the first of two archive
 * entries with the same name. They also show that path-like or unknown names are refused, and that
 * an archive whose size disagrees with its directory fails to open.
 */
using System.Text;
using TesArenaRemake.Foundation;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Reading original files by name from a made-up Arena folder: loose files, then GLOBAL.BSA.
/// </summary>
public sealed class ArenaFileProviderTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "arena-files-" + Guid.NewGuid().ToString("N"));

    public ArenaFileProviderTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Count, the entries back to back, then 18-byte directory rows (name, 16-bit field, length).
    /// </summary>
    static byte[] Archive(params (string Name, byte[] Bytes)[] entries)
    {
        // The entry count is stored as a 16-bit little-endian value, low byte first.
        var bytes = new List<byte> { (byte)entries.Length, (byte)(entries.Length >> 8) };
        foreach (var entry in entries) bytes.AddRange(entry.Bytes);
        foreach (var entry in entries)
        {
            var row = new byte[18];
            Encoding.ASCII.GetBytes(entry.Name).CopyTo(row, 0);
            // The length is written as a 32-bit int in machine byte order into bytes 14 to 17. The
            // name takes the leading bytes and the rest of the row stays zero.
            BitConverter.GetBytes(entry.Bytes.Length).CopyTo(row, 14);
            bytes.AddRange(row);
        }
        return bytes.ToArray();
    }

    [Fact]
    public void ReadAllBytes_TakesLooseFilesFirstThenArchiveEntries()
    {
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), Archive(("A.IMG", new byte[] { 1, 2, 3 }), ("PAL.COL", new byte[] { 9, 8 }), ("A.IMG", new byte[] { 7 })));
        File.WriteAllBytes(Path.Combine(root, "PAL.COL"), new byte[] { 5 });
        var provider = ArenaFileProvider.Open(root);

        var image = provider.ReadAllBytes("a.img");
        // The offset is 2 because entry data starts right after the 2-byte count and A.IMG is the
        // first entry. The second A.IMG entry, holding { 7 }, is not the one returned.
        Assert.Equal(("A.IMG", "GLOBAL.BSA", 2L), (image.RelativePath, image.Source, image.ArchiveOffset.Value));
        Assert.Equal(new byte[] { 1, 2, 3 }, image.Bytes);

        var palette = provider.ReadAllBytes("PAL.COL");
        Assert.Equal("LOOSE", palette.Source);
        Assert.Equal(new byte[] { 5 }, palette.Bytes);
        // No loose A.IMG exists, so this stream comes from the archive entry of length 3.
        Assert.Equal(3, provider.OpenReadOnly("A.IMG").Length);
    }

    [Theory]
    [InlineData("../GLOBAL.BSA")]
    [InlineData("sub/A.IMG")]
    [InlineData("MISSING.IMG")]
    public void TryOpenReadOnly_RefusesPathsAndUnknownNames(string name)
    {
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), Archive(("A.IMG", new byte[] { 1 })));
        var provider = ArenaFileProvider.Open(root);

        // Each refused name also throws FileNotFoundException from ReadAllBytes. A name with a
        // directory part is refused even when its last part exists in the archive.
        Assert.False(provider.TryOpenReadOnly(name, out _));
        Assert.Throws<FileNotFoundException>(() => provider.ReadAllBytes(name));
    }

    [Fact]
    public void Open_RejectsAnArchiveWhoseDirectoryDoesNotMatchItsLength()
    {
        byte[] archive = Archive(("A.IMG", new byte[] { 1, 2 }));
        // Splicing a zero byte after the count makes the file one byte longer than the 2 + 2 + 18
        // bytes its count, entry length and directory account for.
        File.WriteAllBytes(Path.Combine(root, "GLOBAL.BSA"), archive.Take(2).Concat(new byte[] { 0 }).Concat(archive.Skip(2)).ToArray());

        Assert.Throws<InvalidDataException>(() => ArenaFileProvider.Open(root));
    }
}
