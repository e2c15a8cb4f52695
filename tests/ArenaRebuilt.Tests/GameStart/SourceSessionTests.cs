using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation;
using Xunit;

namespace ArenaRebuilt.Tests.GameStart;

/// <summary>
/// The session the gate hands on: archive entries open by name, and a critical file changed after
/// the check is refused on the next read.
/// </summary>
public sealed class SourceSessionTests : IDisposable
{
    private readonly string source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "arena-source-session-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(source, true);

    [Fact]
    public void ACriticalFileChangedAfterValidation_IsRefused()
    {
        // GLOBAL.BSA: two entries, then the directory rows (12-byte name, two unused bytes, length).
        var archive = new MemoryStream();
        var writer = new BinaryWriter(archive);
        writer.Write((ushort)2);
        writer.Write(new byte[] { 1, 2, 3 });
        writer.Write(new byte[] { 9, 8 });
        foreach (var (name, length) in new[] { ("PAL.COL", 3u), ("NORMAL.LGT", 2u) })
        {
            var row = new byte[12];
            Encoding.ASCII.GetBytes(name).CopyTo(row, 0);
            writer.Write(row);
            writer.Write((ushort)0);
            writer.Write(length);
        }
        writer.Flush();
        File.WriteAllBytes(Path.Combine(source, "GLOBAL.BSA"), archive.ToArray());
        File.WriteAllText(Path.Combine(source, "START.MIF"), "made-up map");
        var pins = new[] { "GLOBAL.BSA", "START.MIF" }
            .ToDictionary(name => name, name => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(source, name)))).ToLowerInvariant());
        var session = ArenaSourceSession.Open(source, new string('a', 64), pins);

        Assert.True(session.Validation.IsValid);
        Assert.Equal(new byte[] { 9, 8 }, session.Open("normal.lgt").Memory.ToArray());
        session.VerifyStillValid();

        File.AppendAllText(Path.Combine(source, "START.MIF"), " changed");
        var error = Assert.Throws<InvalidDataException>(session.VerifyStillValid);
        Assert.Equal("ARENA_SOURCE_SESSION_SOURCE_CHANGED:START.MIF", error.Message);
    }
}
