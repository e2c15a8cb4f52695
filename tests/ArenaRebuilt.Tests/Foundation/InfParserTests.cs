/*
 * Exercises InfParser on small ASCII INF texts wrapped as loose file blobs named TEST.INF. Sample
 * touches every section, and the other tests cover lines before any section, ceiling fields that
 * fail to parse, malformed key and flat modifier lines, and the hash, length and line count
 * recorded for the blob.
 */
using System.Text;
using TesArenaRemake.Foundation;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The level INF reader on small made-up files.
/// </summary>
public sealed class InfParserTests
{
    static InfMetadata Parse(string text)
        => InfParser.Parse("TEST.INF", new ArenaFileBlob("TEST.INF", "LOOSE", Encoding.ASCII.GetBytes(text)));

    /// <summary>
    /// Wall textures are numbered in file order: CEIL.IMG is 0 and FLOOR1.IMG is 1. "wallset.set
    /// #3" expands to three entries, 2, 3 and 4, with set indexes 0 to 2, and UP.IMG is 5, for six
    /// entries in all. That is why *BOXCAP 3 maps to 2 and *LEVELUP maps to 5.
    /// </summary>
    const string Sample =
        "@FLOORS\r\n" +
        "*CEILING 120 2 1\r\n" +
        "ceil.img\r\n" +
        "floor1.img\r\n" +
        "@WALLS\r\n" +
        "*BOXCAP 3\r\n" +
        "wallset.set #3\r\n" +
        "*LEVELUP\r\n" +
        "up.img\r\n" +
        "@FLATS\r\n" +
        "*ITEM 7\r\n" +
        "-chest.img F:1 S:20 Y:-4\r\n" +
        "torch.img\r\n" +
        "@SOUND\r\n" +
        "door.voc 4\r\n" +
        "lock.voc 4\r\n" +
        "@TEXT\r\n" +
        "*TEXT 0\r\n" +
        "+13\r\n" +
        "A rusty key.\r\n" +
        "*TEXT 1\r\n" +
        "^What has keys but no locks?\r\n" +
        "*TEXT 2\r\n" +
        "~Old lore.\r\n";

    [Fact]
    public void Parse_ReadsEverySectionOfASmallFile()
    {
        var info = Parse(Sample);

        // The ceiling line gives height 120, box scale 2, and 1 read as an outdoor dungeon. The
        // following filename is stored in upper case.
        Assert.Equal(new InfCeilingMetadata(120, 2, true, "CEIL.IMG"), info.Ceiling);
        Assert.Equal(0, info.SpecialTextureIds["*CEILING"]);
        Assert.Equal(2, info.SpecialTextureIds["*BOXCAP:3"]);
        Assert.Equal(5, info.SpecialTextureIds["*LEVELUP"]);
        Assert.Equal(6, info.VoxelTextureEntryCount);
        Assert.Equal(new int?[] { null, null, 0, 1, 2, null }, info.VoxelTextureEntries.Select(e => e.SetIndex).ToArray());

        Assert.Equal(2, info.FlatTextureEntryCount);
        var chest = info.FlatEntries[0];
        // *ITEM 7 attaches to the next flat only. The leading minus is recorded and stripped, and
        // F, S and Y supply properties 1, light 20 and y offset -4. The torch that follows gets no
        // item id.
        Assert.Equal(("CHEST.IMG", 7, 1, 20, -4, true),
            (chest.Filename, chest.ItemId, chest.SourceFlatProperties, chest.SourceLightIntensity, chest.SourceYOffsetArenaUnits, chest.SourceFilenamePrefixedWithMinus));
        Assert.Null(info.FlatEntries[1].ItemId);

        // Both sounds use index 4, and the later line replaces the earlier one.
        Assert.Equal("LOCK.VOC", info.SoundFilenames[4]);
        // "+13" inside *TEXT 0 gives one key definition, for block 0 with value 13.
        Assert.Equal(new InfKeyMetadata(0, 13, 0), Assert.Single(info.KeyDefinitions));
        Assert.Equal(new[] { 1 }, info.RiddleTextIds);
        // A plain line inside a text block counts as lore text of that block.
        Assert.Equal(new[] { 0, 2 }, info.LoreTextIds);
        Assert.Equal(3, info.TextBlockCount);
    }

    [Fact]
    public void Parse_LinesBeforeAnySectionAreFloors()
    {
        var info = Parse("stone.img\n@WALLS\nbrick.img\n");

        Assert.Equal(1, info.SectionLineCounts["@FLOORS"]);
        // The stray first line counts under @FLOORS, and filenames are returned upper-cased in
        // sorted order.
        Assert.Equal(new[] { "BRICK.IMG", "STONE.IMG" }, info.VoxelTextureFilenames);
    }

    [Fact]
    public void Parse_CeilingFieldsThatDoNotParseKeepTheDefaults()
    {
        var info = Parse("@FLOORS\n*CEILING high x\nceil.img\n");

        // A height that fails to parse keeps the default of 100, and a box scale that fails
        // becomes null.
        Assert.Equal(100, info.Ceiling.Height);
        Assert.Null(info.Ceiling.BoxScale);
        Assert.False(info.Ceiling.OutdoorDungeon);
    }

    [Theory]
    [InlineData("@TEXT\n+3\n")]
    [InlineData("@TEXT\n*TEXT 4\n+3\n+5\n")]
    [InlineData("@TEXT\n*TEXT 4\n+0\n")]
    [InlineData("@TEXT\n*TEXT 4\n+3 4\n")]
    [InlineData("@FLATS\nbarrel.img S:-1\n")]
    [InlineData("@FLATS\nbarrel.img S:4 S:5\n")]
    [InlineData("@FLATS\nbarrel.img Q:5\n")]
    [InlineData("@FLATS\nbarrel.img FF:5\n")]
    public void Parse_RejectsMalformedKeysAndFlatModifiers(string text)
        => Assert.Throws<InvalidDataException>(() => Parse(text));

    [Fact]
    public void Parse_HashIsOverTheBytesAndTheBlobIsDescribed()
    {
        byte[] bytes = Encoding.ASCII.GetBytes("@SOUND\nwind.voc 1\n");
        var info = InfParser.Parse("WIND.INF", new ArenaFileBlob("WIND.INF", "LOOSE", bytes));

        // The blob's hash is taken over the raw bytes, and the parser reports the same value.
        Assert.Equal(info.DecodedSha256, info.File.Sha256);
        Assert.Equal(bytes.Length, info.File.Length);
        // The text ends with a line break, and it still counts as two lines.
        Assert.Equal(2, info.LineCount);
    }
}
