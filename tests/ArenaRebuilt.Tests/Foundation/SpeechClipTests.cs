using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// A voice clip asked for the way the game start asks (ArenaNarrativeContentProviderV01
/// .RequireSpeechClipAsync), behind the gate: made-up original files with a VOC member in GLOBAL.BSA,
/// a speech section naming it, and the session the gate leaves. The narrative index's pinned hash
/// cannot be met by made-up files, so the provider is put in the state its check leaves.
/// </summary>
[Collection("Unity stand-in")]
public sealed class SpeechClipTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "arena-speech-clip-" + Guid.NewGuid().ToString("N"));

    // Header (signature, header size 26, version 1.10, its checksum), a sound block (time constant
    // 156: 10000 Hz, codec 0) with three samples, a continuation with two, then the terminator.
    private static readonly byte[] Voc = Encoding.ASCII.GetBytes("Creative Voice File\x1A")
        .Concat(new byte[] { 0x1A, 0, 0x0A, 0x01, 0x29, 0x11 })
        .Concat(new byte[] { 1, 5, 0, 0, 156, 0, 0x80, 0xFF, 0x00 })
        .Concat(new byte[] { 2, 2, 0, 0, 0x40, 0xC0 })
        .Concat(new byte[] { 0 }).ToArray();

    public void Dispose()
    {
        typeof(ArenaNarrativeContentProviderV01).GetField("provider", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AVocClipDecodesItsTwoBlocksToSixteenBitSamplesAtItsRate()
    {
        var identity = Start(Voc);

        var clip = await ArenaNarrativeContentProviderV01.RequireSpeechClipAsync("1400_00A", CancellationToken.None);

        Assert.Equal(10000, clip.SampleRate);
        Assert.Equal(new short[] { 0, 32512, -32768, -16384, 16384 }, clip.Samples);
        Assert.Equal(identity, clip.SourceSessionIdentity);
        Assert.Equal(Sha256(Voc), clip.SourceSha256);
    }

    [Fact]
    public async Task ATruncatedVocClipIsRefused()
    {
        Start(Voc[..^2]);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
            ArenaNarrativeContentProviderV01.RequireSpeechClipAsync("1400_00A", CancellationToken.None));
        Assert.Equal("NARRATIVE_SPEECH_CLIP_VOC_TRUNCATED:1400_00A", error.Message);
    }

    // What the gate leaves: the validated session over the made-up originals (the VOC file as a
    // GLOBAL.BSA entry) and the on-demand cache with the speech section that names the clip's member.
    private string Start(byte[] voc)
    {
        var source = Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName;
        var cache = Directory.CreateDirectory(Path.Combine(source, "cache")).FullName;
        using (var writer = new BinaryWriter(File.Create(Path.Combine(source, "GLOBAL.BSA"))))
        {
            writer.Write((ushort)1);
            writer.Write(voc);
            var row = new byte[12];
            Encoding.ASCII.GetBytes("TEST00A.VOC").CopyTo(row, 0);
            writer.Write(row);
            writer.Write((ushort)0);
            writer.Write((uint)voc.Length);
        }
        var pins = new Dictionary<string, string> { ["GLOBAL.BSA"] = Sha256(File.ReadAllBytes(Path.Combine(source, "GLOBAL.BSA"))) };
        var identity = Sha256(Encoding.UTF8.GetBytes(pins["GLOBAL.BSA"]));
        var session = ArenaSourceSession.Open(source, identity, pins);
        var speech = Directory.CreateDirectory(Path.Combine(cache, "Narrative", "Speech")).FullName;
        File.WriteAllText(Path.Combine(speech, "1400.json"), "{\"section_id\":\"1400\",\"clips\":[{\"clip_name\":\"1400_00A\",\"source_name\":\"TEST00A.VOC\"}]}");
        var content = new ArenaRuntimeContentService(session, 1 << 20);
        ArenaRuntimeContentRootV01.ActivateOnDemandCache(cache);
        ArenaDirectSourceRuntimeV01.Activate(identity, source, cache, session, content, null, null, ArenaFileProvider.Open(source));

        var runtime = RuntimeHelpers.GetUninitializedObject(typeof(ArenaInProcessNarrativeRuntimeV01));
        typeof(ArenaInProcessNarrativeRuntimeV01).GetField("content", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(runtime, content);
        typeof(ArenaInProcessNarrativeRuntimeV01).GetField("narrativeRoot", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(runtime, Path.Combine(cache, "Narrative"));
        typeof(ArenaNarrativeContentProviderV01).GetField("provider", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, runtime);
        typeof(ArenaNarrativeContentProviderV01).GetField("activeIdentity", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, identity);
        return identity;
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
