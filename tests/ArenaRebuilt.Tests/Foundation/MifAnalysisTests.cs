/*
 * The MIF readers are tested here on tiny map files built in memory from tags, each a four-letter
 * ASCII name, a little-endian 16-bit length and a payload. Header gives the MHDR tag. Level wraps
 * tags in a LEVL tag. Layer puts the uncompressed size before a compressed stream. Words packs
 * 16-bit little-endian values, and Mif joins the parts. The parser, interaction extractor, layer
 * grid extractor, dimension resolver and trigger binding analyzer are each fed these bytes. Layer
 * streams come from Type08TestEncoder, whose literal and copy steps fix the decoded contents
 * exactly.
 */
using System.Text;
using TesArenaRemake.Foundation;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The MIF readers (header, levels, tags, decoded layers, LOCK/TARG/TRIG records) on small
/// made-up maps. Layers are written with the test-side type-08 encoder.
/// </summary>
public sealed class MifAnalysisTests
{
    /// <summary>
    /// MHDR with a 25-byte body: start points, level bytes and the map size at offsets 27 and 29.
    /// </summary>
    static byte[] Header(int width, int height)
    {
        // Four name bytes and two length bytes come before the body, so body index i is file
        // offset i + 6: index 2 is offset 8, and index 21 is offset 27.
        var body = new byte[25];
        body[2] = 128; // first start point X = 128 (offset 8)
        body[10] = 64; // first start point Y = 64 (offset 16)
        // Only the low byte of each size is written, so this helper suits widths and heights below
        // 256.
        body[21] = (byte)width;
        body[23] = (byte)height;
        return Tag("MHDR", body);
    }

    /// <summary>
    /// The length is written low byte first and counts only the payload, not the six bytes of name
    /// and length.
    /// </summary>
    static byte[] Tag(string name, byte[] payload)
        => Encoding.ASCII.GetBytes(name).Concat(new[] { (byte)payload.Length, (byte)(payload.Length >> 8) }).Concat(payload).ToArray();

    /// <summary>
    /// A layer tag: its size counts the two uncompressed-size bytes before the stream.
    /// </summary>
    static byte[] Layer(string name, byte[] stream, int uncompressedSize)
        => Tag(name, new[] { (byte)uncompressedSize, (byte)(uncompressedSize >> 8) }.Concat(stream).ToArray());

    /// <summary>
    /// Each value becomes two bytes, low byte first, which is the order the parser's word
    /// statistics read back.
    /// </summary>
    static byte[] Words(params int[] words)
        => words.SelectMany(word => new[] { (byte)word, (byte)(word >> 8) }).ToArray();

    static byte[] Level(params byte[][] tags) => Tag("LEVL", tags.SelectMany(tag => tag).ToArray());

    static byte[] Mif(params byte[][] parts) => parts.SelectMany(part => part).ToArray();

    /// <summary>
    /// A stream made only of literals decodes back to exactly the bytes given.
    /// </summary>
    static byte[] LiteralStream(byte[] bytes) => new Type08TestEncoder().Literal(bytes).ToArray();

    [Fact]
    public void Parse_ReadsHeaderLevelsTagsAndLayers()
    {
        // Four words, three of them distinct and all non-zero. The minimum is 1, the maximum is
        // 0x0D05, and 1 is the most common, with two occurrences.
        byte[] floor = Words(0x0C00, 0x0001, 0x0001, 0x0D05);
        // Words that the test expects to fall into four wall-layer classes.
        byte[] map1 = Words(0x0303, 0x0203, 0x8001, 0xB012);
        byte[] mif = Mif(
            Header(2, 2),
            Level(
                Tag("INFO", Encoding.ASCII.GetBytes("LEVEL1.INF\0")),
                Layer("FLOR", LiteralStream(floor), floor.Length),
                Layer("MAP1", LiteralStream(map1), map1.Length),
                Tag("LOCK", new byte[] { 1, 2, 30, 4, 5, 40, 9 })));

        var metadata = MifParser.Parse("TEST.MIF", mif);

        Assert.Empty(metadata.Issues);
        Assert.Equal(("MHDR", 2, 2, 128, 64), (metadata.Header.Magic, metadata.Header.MapWidth, metadata.Header.MapHeight, metadata.Header.StartPoints[0].X, metadata.Header.StartPoints[0].Y));
        Assert.Equal(1, metadata.LevelCount);
        var level = Assert.Single(metadata.Levels);
        Assert.Equal(new[] { "LEVEL1.INF" }, level.InfoReferences);
        // ParsedBytes includes the LEVL tag's six-byte name and length on top of the level's
        // payload size.
        Assert.Equal(level.LevelSize + 6, level.ParsedBytes);

        var flor = level.Tags.Single(tag => tag.Tag == "FLOR").Layer;
        Assert.Equal((4, 3, 4, 1, 0x0D05), (flor.WordCount, flor.UniqueWordCount, flor.NonZeroWordCount, flor.MinWord, flor.MaxWord));
        // The top entry pairs word 1 with its count of 2.
        Assert.Equal(new WordCountMetadata(1, 2), flor.TopWords[0]);
        Assert.Equal(1, flor.ClassCounts["DryChasm"]);
        Assert.Equal(1, flor.ClassCounts["WetChasm"]);
        Assert.Equal(2, flor.ClassCounts["Floor"]);

        var walls = level.Tags.Single(tag => tag.Tag == "MAP1").Layer;
        // The class keys are expected in alphabetical order.
        Assert.Equal(new[] { "Door", "EntityOrFlat", "Raised", "Wall" }, walls.ClassCounts.Keys.ToArray());

        // Seven LOCK bytes hold two whole three-byte records.
        Assert.Equal((2, 3), (level.Tags.Single(tag => tag.Tag == "LOCK").RecordCount, level.Tags.Single(tag => tag.Tag == "LOCK").RecordSize));
        // TagCounts counts tags across the whole file, and FLOR appears once.
        Assert.Equal(1, metadata.TagCounts["FLOR"]);
    }

    [Fact]
    public void Parse_RecordsStructuralProblemsAsIssues()
    {
        // The header tag is 31 bytes (six of name and length plus the 25-byte body), so the bogus
        // tag begins at offset 31, where LEVL is required.
        byte[] wrongTag = Mif(Header(2, 2), Tag("XXXX", new byte[2]));
        Assert.Contains(MifParser.Parse("A.MIF", wrongTag).Issues, issue => issue.StartsWith("Expected LEVL at offset 31", StringComparison.Ordinal));

        // Three bytes after the header are too short to hold a tag name and length, so no level is
        // read and the bytes are reported as trailing.
        byte[] trailing = Mif(Header(2, 2), new byte[] { 1, 2, 3 });
        var metadata = MifParser.Parse("B.MIF", trailing);
        Assert.Equal(0, metadata.LevelCount);
        Assert.Contains(metadata.Issues, issue => issue.StartsWith("Trailing bytes", StringComparison.Ordinal));
    }

    [Fact]
    public void InteractionExtractor_ReadsWholeRecordsWithSignedTriggerIndices()
    {
        byte[] mif = Mif(
            Header(2, 2),
            Level(
                Tag("LOCK", new byte[] { 1, 2, 30, 4, 5, 40, 9 }),
                Tag("TARG", new byte[] { 7, 8, 9 }),
                Tag("TRIG", new byte[] { 3, 4, 5, 0xFF, 6, 7, 0x81, 2 }),
                Tag("NAME", Encoding.ASCII.GetBytes("Cellar\0"))),
            Level(Tag("TRIG", new byte[] { 1, 1, 0, 0 })));

        var levels = MifInteractionExtractor.Extract(mif);

        Assert.Equal(2, levels.Count);
        // LOCK records are three bytes long, so the seventh byte, 9, is left over and dropped.
        Assert.Equal(new[] { new MifLockRecordMetadata(1, 2, 30), new MifLockRecordMetadata(4, 5, 40) }, levels[0].Locks);
        // TARG records are two bytes long, so the third byte, 9, is dropped.
        Assert.Equal(new[] { new MifTargetRecordMetadata(7, 8) }, levels[0].Targets);
        // TRIG records are four bytes long, and the last two are read as signed: 0xFF gives -1 and
        // 0x81 gives -127.
        Assert.Equal(new[] { new MifTriggerRecordMetadata(3, 4, 5, -1), new MifTriggerRecordMetadata(6, 7, -127, 2) }, levels[0].Triggers);
        // Levels are numbered from zero in file order.
        Assert.Equal(1, levels[1].LevelIndex);
    }

    [Fact]
    public void LayerGridExtractor_DecodesWordsAndSizesThemFromTheHeader()
    {
        // One literal, then a copy of distance 0 repeats it: eight bytes of 0x41.
        byte[] stream = new Type08TestEncoder().Literal(0x41).Copy(0, 7).ToArray();
        // A decoded size of 8 bytes gives four words, matching the 2 by 2 size in the header.
        byte[] mif = Mif(Header(2, 2), Level(Layer("FLOR", stream, 8)));

        var grid = Assert.Single(MifLayerGridExtractor.Extract(mif));

        Assert.Equal(("FLOR", 2, 2, 4), (grid.LayerTag, grid.Width, grid.Height, grid.WordCount));
        Assert.Equal(new[] { 0x4141, 0x4141, 0x4141, 0x4141 }, grid.Words);
    }

    [Fact]
    public void LayerGridExtractor_BackReferenceBeforeTheFirstByteReadsSpaces()
    {
        // At the start the window is all spaces, so any copy yields 0x20 bytes.
        byte[] stream = new Type08TestEncoder().Copy(100, 4).ToArray();
        // A decoded size of 4 bytes gives two words for a 1 by 2 grid.
        byte[] mif = Mif(Header(1, 2), Level(Layer("MAP2", stream, 4)));

        Assert.Equal(new[] { 0x2020, 0x2020 }, Assert.Single(MifLayerGridExtractor.Extract(mif)).Words);
    }

    [Fact]
    public void LayerGridExtractor_MixedCopiesAndLiteralsRoundTrip()
    {
        byte[] expected = Encoding.ASCII.GetBytes("ABCABCABCXYZXYZ!");
        // A distance of d reaches back d + 1 bytes, as the first grid test shows with distance 0.
        // So Copy(2, 6) after ABC yields ABCABC, and Copy(2, 3) after XYZ yields XYZ. That makes
        // 16 bytes, or eight words for the 4 by 2 grid.
        byte[] stream = new Type08TestEncoder()
            .Literal((byte)'A', (byte)'B', (byte)'C').Copy(2, 6)
            .Literal((byte)'X', (byte)'Y', (byte)'Z').Copy(2, 3)
            .Literal((byte)'!').ToArray();
        byte[] mif = Mif(Header(4, 2), Level(Layer("MAP1", stream, expected.Length)));

        var words = Assert.Single(MifLayerGridExtractor.Extract(mif)).Words;

        // Each expected word is the little-endian pair of bytes at 2i and 2i + 1.
        Assert.Equal(Enumerable.Range(0, 8).Select(i => expected[i * 2] | expected[i * 2 + 1] << 8), words);
    }

    [Fact]
    public void LayerGridExtractor_TruncatedStreamThrows()
    {
        byte[] stream = LiteralStream(Words(1, 2, 3, 4));
        // Dropping the last two stream bytes leaves fewer bytes than the declared 8 to decode.
        byte[] cut = stream.Take(stream.Length - 2).ToArray();
        byte[] mif = Mif(Header(2, 2), Level(Layer("FLOR", cut, 8)));

        Assert.Throws<InvalidDataException>(() => MifLayerGridExtractor.Extract(mif));
    }

    [Fact]
    public void LayerGridExtractor_CopyPastTheDeclaredLengthThrows()
    {
        // One literal plus a copy of 10 makes 11 bytes against a declared size of 8.
        byte[] stream = new Type08TestEncoder().Literal(1).Copy(0, 10).ToArray();
        byte[] mif = Mif(Header(2, 2), Level(Layer("FLOR", stream, 8)));

        Assert.Throws<InvalidDataException>(() => MifLayerGridExtractor.Extract(mif));
    }

    [Fact]
    public void DimensionResolver_AllowsTheMixedLevelFormOnlyAfterTheFirstLevel()
    {
        // A count that matches 64 by 64 keeps the header size. A count of 10000, which is 100 by
        // 100, is accepted only when the level index is above zero. A zero width in the header
        // throws.
        Assert.Equal((64, 64), MifLayerDimensionResolver.Resolve(64, 64, 0, 4096));
        Assert.Equal((100, 100), MifLayerDimensionResolver.Resolve(64, 64, 1, 10000));
        Assert.Throws<InvalidDataException>(() => MifLayerDimensionResolver.Resolve(64, 64, 0, 10000));
        Assert.Throws<InvalidDataException>(() => MifLayerDimensionResolver.Resolve(0, 64, 1, 0));
    }

    [Fact]
    public void TriggerBindingAnalyzer_ResolvesTextOnceInKeyRiddleLoreOrderAndSoundsByInf()
    {
        // Text 0 carries key, lore or riddle markers on its lines, text 1 is a riddle, text 2 is
        // lore, and sound 4 is the only sound the INF declares.
        var info = InfParser.Parse("L.INF", new ArenaFileBlob("L.INF", "LOOSE", Encoding.ASCII.GetBytes(
            "@SOUND\nbell.voc 4\n@TEXT\n*TEXT 0\n+2\nkey text\n*TEXT 1\n^riddle\n*TEXT 2\n~lore\n")));
        byte[] mif = Mif(Header(2, 2), Level(Tag("TRIG", new byte[]
        {
            0, 0, 0, 4,     // text 0 is a key text (and lore text): counted as key; sound 4 known
            1, 0, 1, 5,     // riddle text; sound 5 unknown
            2, 0, 2, 0xFF,  // lore text; no sound
            3, 0, 9, 0xFF,  // unknown text
            4, 0, 0xFF, 4,  // sound only
        })));

        var summary = Assert.Single(MifTriggerBindingAnalyzer.Analyze(MifInteractionExtractor.Extract(mif), new[] { info }));

        // Five triggers: four have a text index, one each resolving as key, riddle and lore, with
        // one unresolved. Three have a sound: two are found in the INF and one, 5, is not.
        Assert.Equal(
            (5, 4, 1, 1, 1, 1, 3, 2, 1),
            (summary.TriggerCount, summary.TextTriggerCount, summary.KeyTextMatchCount, summary.RiddleTextMatchCount, summary.LoreTextMatchCount,
             summary.UnresolvedTextCount, summary.SoundTriggerCount, summary.SoundMatchCount, summary.UnresolvedSoundCount));
    }
}
