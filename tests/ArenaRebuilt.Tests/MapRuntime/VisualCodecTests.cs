using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// The original image decoders on small files written byte by byte, and the combat blood frames
/// built from a decoded CFA behind the gate (made-up original files; the gate itself is never run).
/// </summary>
[Collection("Unity stand-in")]
public sealed class VisualCodecTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "arena-visual-codecs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void AnImgIsReadBehindItsHeaderPlainWithItsPaletteRunLengthOrLzss()
    {
        // x 5, y 7, 3x2, flags 0x0100 (palette after the data), 6 data bytes; palette entry 0 is (63, 0, 32).
        var plain = new byte[] { 5, 0, 7, 0, 3, 0, 2, 0, 0x00, 0x01, 6, 0, 1, 2, 3, 4, 5, 6 }.Concat(new byte[] { 63, 0, 32 }).Concat(new byte[765]).ToArray();
        // Flags 2: two 7s repeated, then four bytes as they are.
        var runLength = new byte[] { 0, 0, 0, 0, 3, 0, 2, 0, 2, 0, 7, 0, 0x81, 7, 0x03, 1, 2, 3, 4 };
        // Flags 4: flag byte 0b1101 = literal 9, a copy of 3 from ring position 0xFEE (the 9 just written), literals 1 and 2.
        var lzss = new byte[] { 0, 0, 0, 0, 3, 0, 2, 0, 4, 0, 6, 0, 0x0D, 9, 0xEE, 0xF0, 1, 2 };

        var frame = ArenaRuntimeVisualCodecsV01.Decode("TEST.IMG", plain).Frames.Single();

        Assert.Equal((3, 2, 5, 7), (frame.Width, frame.Height, frame.XOffset, frame.YOffset));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, frame.Indices);
        Assert.Equal(new byte[] { 255, 0, 129 }, frame.PaletteRgb.Take(3));
        Assert.Equal(new byte[] { 7, 7, 1, 2, 3, 4 }, ArenaRuntimeVisualCodecsV01.Decode("TEST.IMG", runLength).Frames.Single().Indices);
        Assert.Equal(new byte[] { 9, 9, 9, 9, 1, 2 }, ArenaRuntimeVisualCodecsV01.Decode("TEST.IMG", lzss).Frames.Single().Indices);
        Assert.Equal((320, 200), ArenaRuntimeVisualCodecsV01.Decode("BARE.IMG", new byte[64000]).Frames.Select(bare => (bare.Width, bare.Height)).Single());
    }

    [Fact]
    public void ACifIsARunOfFramesEachBehindItsOwnHeader()
    {
        var cif = new byte[]
        {
            1, 0, 2, 0, 2, 0, 1, 0, 0, 0, 2, 0, 8, 9,           // 2x1 at (1, 2), plain
            3, 0, 4, 0, 2, 0, 2, 0, 2, 0, 2, 0, 0x83, 6,        // 2x2 at (3, 4), four 6s run-length
        };

        var frames = ArenaRuntimeVisualCodecsV01.Decode("TEST.CIF", cif).Frames;

        Assert.Equal(new[] { (1, 2, 2, 1), (3, 4, 2, 2) }, frames.Select(frame => (frame.XOffset, frame.YOffset, frame.Width, frame.Height)));
        Assert.Equal(new byte[] { 8, 9 }, frames[0].Indices);
        Assert.Equal(new byte[] { 6, 6, 6, 6 }, frames[1].Indices);
    }

    [Fact]
    public void ACfaUnpacksItsRunLengthRowsThroughItsPaletteTable()
    {
        // 3x2, one packed byte a row, offset (4, 6), 2 bits a pixel, 2 frames, header 18 bytes with the table 0, 10, 20, 30.
        // Packed rows, low bits first: (1,2,3) = 0x39, (0,0,1) = 0x10, (3,3,3) = 0x3F, (2,1,0) = 0x06; four bytes as they are.
        var cfa = new byte[] { 3, 0, 2, 0, 1, 0, 4, 0, 6, 0, 2, 2, 18, 0, 0, 10, 20, 30, 0x03, 0x39, 0x10, 0x3F, 0x06 };

        var frames = ArenaRuntimeVisualCodecsV01.Decode("TEST.CFA", cfa).Frames;

        Assert.Equal(2, frames.Count);
        Assert.All(frames, frame => Assert.Equal((3, 2, 4, 6, true), (frame.Width, frame.Height, frame.XOffset, frame.YOffset, frame.DefaultIndexZeroTransparent)));
        Assert.Equal(new byte[] { 10, 20, 30, 0, 0, 10 }, frames[0].Indices);
        Assert.Equal(new byte[] { 30, 30, 30, 20, 10, 0 }, frames[1].Indices);
    }

    [Fact]
    public void ADfaWritesEachLaterFramesChunksOverItsFirstFrame()
    {
        // 2 frames of 3x2; the first is six 4s run-length (2 bytes); the second has one chunk: 2 bytes at pixel 4.
        var dfa = new byte[] { 2, 0, 0, 0, 0, 0, 3, 0, 2, 0, 2, 0, 0x85, 4, 10, 0, 1, 0, 4, 0, 2, 0, 7, 8 };

        var frames = ArenaRuntimeVisualCodecsV01.Decode("TEST.DFA", dfa).Frames;

        Assert.Equal(new byte[] { 4, 4, 4, 4, 4, 4 }, frames[0].Indices);
        Assert.Equal(new byte[] { 4, 4, 4, 4, 7, 8 }, frames[1].Indices);
    }

    [Fact]
    public void ATruncatedFileOrAnUnknownCompressionIsRefused()
    {
        var truncated = Assert.Throws<InvalidDataException>(() => ArenaRuntimeVisualCodecsV01.Decode("TEST.IMG", new byte[] { 0, 0, 0, 0, 3, 0, 2, 0, 0, 0, 6, 0, 1, 2 }));
        var unknown = Assert.Throws<NotSupportedException>(() => ArenaRuntimeVisualCodecsV01.Decode("TEST.IMG", new byte[] { 0, 0, 0, 0, 1, 0, 1, 0, 6, 0, 1, 0, 1 }));

        Assert.Equal("ORIGINAL_VISUAL_TRUNCATED:TEST.IMG", truncated.Message);
        Assert.Equal("ORIGINAL_VISUAL_VARIANT_UNSUPPORTED:IMG_COMPRESSION_6", unknown.Message);
    }

    [Fact]
    public void TheCombatBloodFramesAreBuiltFromTheDecodedCfaBehindTheGate()
    {
        // What the gate leaves: a pinned GLOBAL.BSA in a made-up original folder, beside it BLOODEXP.CFA and PAL.COL.
        var source = Directory.CreateDirectory(Path.Combine(folder, "ARENA")).FullName;
        var cache = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
        File.WriteAllBytes(Path.Combine(source, "GLOBAL.BSA"), new byte[] { 0, 0 });
        var pins = new Dictionary<string, string> { ["GLOBAL.BSA"] = Sha256(File.ReadAllBytes(Path.Combine(source, "GLOBAL.BSA"))) };
        var identity = Sha256(Encoding.UTF8.GetBytes(string.Join("\n", pins.Values)));
        // 5 frames of 51x44, 1 bit a pixel in 7-byte rows, table 0 and 200; every packed byte is 0x01, so
        // every eighth pixel from the first is index 200: 1540 bytes as twelve runs of 128 and one of 4.
        var blood = new List<byte> { 51, 0, 44, 0, 7, 0, 0, 0, 0, 0, 1, 5, 16, 0, 0, 200 };
        for (var run = 0; run < 12; run++) blood.AddRange(new byte[] { 0xFF, 1 });
        blood.AddRange(new byte[] { 0x83, 1 });
        File.WriteAllBytes(Path.Combine(source, "BLOODEXP.CFA"), blood.ToArray());
        // PAL.COL: an 8-byte header and 256 6-bit colours; entry 200 is (10, 20, 30), scaled by 4.
        var palette = new byte[776];
        new byte[] { 10, 20, 30 }.CopyTo(palette, 8 + 200 * 3);
        File.WriteAllBytes(Path.Combine(source, "PAL.COL"), palette);
        ArenaDirectSourceRuntimeV01.Activate(identity, source, cache, ArenaSourceSession.Open(source, identity, pins), null, null, null, ArenaFileProvider.Open(source));
        ArenaPublicRuntimeBootGuardV01.MarkReady();

        var frames = ArenaHydratedPlayerPresentationAssetsV01.LoadCombatBloodFrames();

        Assert.Equal(5, frames.Length);
        // Unity rows start at the bottom, so the top row's pixels are the last 51.
        var top = frames[4].GetPixels32().Skip(43 * 51).ToArray();
        Assert.Equal(new byte[] { 40, 80, 120, 255 }, new[] { top[8].r, top[8].g, top[8].b, top[8].a });
        Assert.Equal(0, top[9].a);
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
