/*
 * Reads an INF level script into an InfMetadata summary: the bytes are decoded when they come from
 * GLOBAL.BSA, split into trimmed lines, and walked once while '@' headers switch the current
 * section. Floor and wall lines become voxel texture entries, with preceding directives queued and
 * bound to the next texture's index; @FLATS lines become flat entries with F, S and Y modifiers;
 * @SOUND maps ids to filenames; @TEXT tracks text blocks, keys, riddles and lore. Malformed flat
 * modifiers and key definitions throw InvalidDataException naming the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TesArenaRemake.Foundation;

public static class InfParser
{
    /// <summary>
    /// Cycled one byte per input byte by DecodeIfNeeded.
    /// </summary>
    private static readonly byte[] BsaInfEncryptionKeys = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// All parse state lives in the locals below, shared with the local function ParseTextureLine,
    /// so one call does not depend on an earlier one.
    /// </summary>
    public static InfMetadata Parse(string filename, ArenaFileBlob blob)
    {
        byte[] bytes = DecodeIfNeeded(blob);
        string text = Encoding.ASCII.GetString(bytes);
        // Removing CR first lets CRLF and LF files split into the same lines.
        var lines = text.Replace("\r", "").Split('\n');
        // Lines before any '@' header are parsed as floor lines.
        string section = "@FLOORS";
        var sectionLineCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var directiveCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var voxelTextureFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var flatTextureFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var voxelTextureEntries = new List<TextureEntryMetadata>();
        var flatEntries = new List<FlatEntryMetadata>();
        var pendingTextureBindings = new List<string>();
        var specialTextureIds = new SortedDictionary<string, int>();
        var soundFilenames = new SortedDictionary<int, string>();
        var boxCapIds = new SortedSet<int>();
        var boxSideIds = new SortedSet<int>();
        var menuIds = new SortedSet<int>();
        var textIds = new SortedSet<int>();
        var keyTextIds = new SortedSet<int>();
        var keyDefinitions = new List<InfKeyMetadata>();
        var riddleTextIds = new SortedSet<int>();
        var loreTextIds = new SortedSet<int>();
        int voxelTextureEntryCount = 0;
        int flatTextureEntryCount = 0;
        int textBlockCount = 0;
        int keyCount = 0;
        int riddleCount = 0;
        int loreTextCount = 0;
        // -1 means no *TEXT block is open yet.
        int currentTextId = -1;
        int? pendingFlatItemId = null;
        // These ceiling defaults hold unless a *CEILING directive supplies the matching words.
        int ceilingHeight = 100;
        int? ceilingBoxScale = null;
        bool ceilingOutdoorDungeon = false;
        bool nextTextureIsCeiling = false;
        string? ceilingTextureFilename = null;

        foreach (var raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith('@'))
            {
                // Only the first word names the section, uppercased, so "@walls extra" selects
                // @WALLS; the header line itself counts toward its new section.
                section = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0].ToUpperInvariant();
                Increment(sectionLineCounts, section);
                continue;
            }

            // Every other non-empty line counts toward the current section, including lines in
            // sections this parser otherwise ignores.
            Increment(sectionLineCounts, section);
            if (section == "@FLOORS" || section == "@WALLS")
            {
                bool isFloorSection = section == "@FLOORS";
                if (line.StartsWith('*'))
                {
                    string[] directiveWords = SplitWords(line);
                    string directive = directiveWords[0].ToUpperInvariant();
                    // Every directive is counted; *BOXCAP is accepted in both sections, while
                    // *BOXSIDE, *MENU and the single-texture directives only under @WALLS. Each of
                    // these queues a binding key such as "*BOXCAP:3" that ParseTextureLine maps to
                    // the next texture entry; other directives are only counted.
                    Increment(directiveCounts, directive);
                    // Words after *CEILING are height, box scale and an outdoor flag that is true
                    // only for "1"; e.g. "*CEILING 120 2 1" gives 120, 2, true, while a
                    // non-numeric word keeps that default. The next texture line is then taken as
                    // the ceiling.
                    if (directive == "*CEILING")
                    {
                        if (directiveWords.Length >= 2 && int.TryParse(directiveWords[1], out int height))
                        {
                            ceilingHeight = height;
                        }
                        if (directiveWords.Length >= 3 && int.TryParse(directiveWords[2], out int boxScale))
                        {
                            ceilingBoxScale = boxScale;
                        }
                        if (directiveWords.Length >= 4)
                        {
                            ceilingOutdoorDungeon = directiveWords[3] == "1";
                        }
                        nextTextureIsCeiling = true;
                    }
                    else if (directive == "*BOXCAP" && directiveWords.Length >= 2 && int.TryParse(directiveWords[1], out int index))
                    {
                        boxCapIds.Add(index);
                        pendingTextureBindings.Add($"*BOXCAP:{index}");
                    }
                    else if (!isFloorSection && directive == "*BOXSIDE" && directiveWords.Length >= 2 && int.TryParse(directiveWords[1], out int index2))
                    {
                        boxSideIds.Add(index2);
                        pendingTextureBindings.Add($"*BOXSIDE:{index2}");
                    }
                    else if (!isFloorSection && directive == "*MENU" && directiveWords.Length >= 2 && int.TryParse(directiveWords[1], out int menuIndex))
                    {
                        menuIds.Add(menuIndex);
                        pendingTextureBindings.Add($"*MENU:{menuIndex}");
                    }
                    else if (!isFloorSection && IsSingleTextureDirective(directive))
                    {
                        pendingTextureBindings.Add(directive);
                    }
                    continue;
                }

                // Every non-directive line in these sections registers texture entries, including
                // the ceiling texture line, which also takes any queued bindings.
                var textureIndex = ParseTextureLine(line);
                if (nextTextureIsCeiling)
                {
                    // A line starting with '#' yields an empty filename and a null index, so the
                    // ceiling filename becomes empty and no *CEILING id is stored.
                    ceilingTextureFilename = NormalizeTextureFilename(line);
                    if (textureIndex.HasValue)
                    {
                        specialTextureIds["*CEILING"] = textureIndex.Value;
                    }
                    nextTextureIsCeiling = false;
                }
                continue;
            }

            if (section == "@FLATS")
            {
                if (line.StartsWith('*'))
                {
                    string[] directiveWords = SplitWords(line);
                    string directive = directiveWords[0].ToUpperInvariant();
                    Increment(directiveCounts, directive);
                    if (directive == "*ITEM" && directiveWords.Length >= 2 && int.TryParse(directiveWords[1], out int itemId))
                    {
                        // *ITEM applies only to the next flat line and is cleared after it.
                        pendingFlatItemId = itemId;
                    }
                    continue;
                }

                string[] words = SplitWords(line);
                string rawTextureToken = words[0];
                // A leading '-' is stripped from the filename but recorded in
                // SourceFilenamePrefixedWithMinus.
                string filenameToken = rawTextureToken.TrimStart('-');
                string flatFilename = filenameToken.ToUpperInvariant();
                int? flatProperties = null;
                int? lightIntensity = null;
                int? yOffset = null;
                // Modifier words have the form letter, colon, integer; e.g. "-TREE.IMG F:3 S:10
                // Y:-5" gives TREE.IMG with properties 3, light 10 and Y offset -5. Words without
                // a colon are skipped.
                for (int wordIndex = 1; wordIndex < words.Length; wordIndex++)
                {
                    string modifierToken = words[wordIndex];
                    int separatorIndex = modifierToken.IndexOf(':');
                    if (separatorIndex < 0)
                    {
                        continue;
                    }
                    // The colon must be the second character and be followed by an integer, so
                    // "FL:3" or "F:" throws.
                    if (separatorIndex != 1 ||
                        modifierToken.Length <= separatorIndex + 1 ||
                        !int.TryParse(
                            modifierToken.AsSpan(separatorIndex + 1),
                            out int modifierValue))
                    {
                        throw new InvalidDataException(
                            "Malformed INF flat modifier '"
                                + modifierToken
                                + "' in "
                                + filename
                                + ".");
                    }

                    switch (char.ToUpperInvariant(modifierToken[0]))
                    {
                        case 'F':
                            if (flatProperties.HasValue)
                            {
                                throw new InvalidDataException(
                                    "Duplicate INF F modifier for "
                                        + flatFilename
                                        + " in "
                                        + filename
                                        + ".");
                            }
                            flatProperties = modifierValue;
                            break;
                        case 'S':
                            if (lightIntensity.HasValue)
                            {
                                throw new InvalidDataException(
                                    "Duplicate INF S modifier for "
                                        + flatFilename
                                        + " in "
                                        + filename
                                        + ".");
                            }
                            // S is the only modifier that rejects negative values.
                            if (modifierValue < 0)
                            {
                                throw new InvalidDataException(
                                    "Negative INF S modifier for "
                                        + flatFilename
                                        + " in "
                                        + filename
                                        + ".");
                            }
                            lightIntensity = modifierValue;
                            break;
                        case 'Y':
                            if (yOffset.HasValue)
                            {
                                throw new InvalidDataException(
                                    "Duplicate INF Y modifier for "
                                        + flatFilename
                                        + " in "
                                        + filename
                                        + ".");
                            }
                            yOffset = modifierValue;
                            break;
                        // Any letter other than F, S or Y throws rather than being ignored.
                        default:
                            throw new InvalidDataException(
                                "Unknown INF flat modifier '"
                                    + modifierToken
                                    + "' in "
                                    + filename
                                    + ".");
                    }
                }
                flatTextureFilenames.Add(flatFilename);
                // Flat entries are numbered in file order from 0; a repeated filename gives
                // separate entries but only one member of the filename set.
                flatEntries.Add(new FlatEntryMetadata(flatEntries.Count, flatFilename, pendingFlatItemId)
                {
                    SourceFlatProperties = flatProperties,
                    SourceLightIntensity = lightIntensity,
                    SourceYOffsetArenaUnits = yOffset,
                    SourceFilenamePrefixedWithMinus = rawTextureToken.Length > 0 && rawTextureToken[0] == '-',
                });
                flatTextureEntryCount++;
                pendingFlatItemId = null;
                continue;
            }

            if (section == "@SOUND")
            {
                string[] words = SplitWords(line);
                if (words.Length >= 2 && int.TryParse(words[1], out int soundId))
                {
                    // A sound line is "NAME id"; a later line with the same id replaces the
                    // filename, and lines without a numeric second word are skipped.
                    soundFilenames[soundId] = words[0].ToUpperInvariant();
                }
                continue;
            }

            if (section == "@TEXT")
            {
                // A *TEXT header with a non-numeric id is still counted but leaves the previous
                // block open.
                if (line.StartsWith("*TEXT", StringComparison.OrdinalIgnoreCase))
                {
                    string[] words = SplitWords(line);
                    if (words.Length >= 2 && int.TryParse(words[1], out int textId))
                    {
                        currentTextId = textId;
                        textIds.Add(textId);
                        textBlockCount++;
                    }
                    Increment(directiveCounts, "*TEXT");
                }
                else if (line.StartsWith('+'))
                {
                    // A '+' key line must follow a *TEXT block, hold exactly one positive integer
                    // after the '+', and be the only key for that block.
                    if (currentTextId < 0)
                    {
                        throw new InvalidDataException(
                            "INF key definition has no owning *TEXT block in " + filename + ".");
                    }
                    string[] lineWords = SplitWords(line.Substring(1, line.Length - 1));
                    if (lineWords.Length != 1
                        || !int.TryParse(lineWords[0], out int objectNumber)
                        || objectNumber <= 0)
                    {
                        throw new InvalidDataException(
                            "Malformed INF key definition '" + line + "' in " +
                            filename + ".");
                    }
                    if (!keyTextIds.Add(currentTextId))
                    {
                        throw new InvalidDataException(
                            $"Duplicate INF key text index {currentTextId} in {filename}.");
                    }
                    // The third value wraps the object number into 0-11: 1 gives 0, 12 gives 11,
                    // 13 gives 0.
                    keyDefinitions.Add(new InfKeyMetadata(currentTextId, objectNumber, (objectNumber - 1) % 12));
                    keyCount++;
                }
                else if (line.StartsWith('^'))
                {
                    // '^' and '~' lines are counted even before any *TEXT header, but only add a
                    // block id once one is open; the counts are per line, the id sets per block.
                    if (currentTextId >= 0)
                    {
                        riddleTextIds.Add(currentTextId);
                    }
                    riddleCount++;
                }
                else if (line.StartsWith('~'))
                {
                    if (currentTextId >= 0)
                    {
                        loreTextIds.Add(currentTextId);
                    }
                    loreTextCount++;
                }
                else if (currentTextId >= 0)
                {
                    // Any other line inside an open block adds the block to the lore set and
                    // counts as one lore line; text lines before the first *TEXT are ignored.
                    loreTextIds.Add(currentTextId);
                    loreTextCount++;
                }
            }
        }

        // LineCount counts raw lines that are non-empty before trimming, so whitespace-only lines
        // count here though the loop skipped them. The count dictionaries are built from
        // key-sorted pairs, and key definitions are sorted by text id.
        return new InfMetadata(
            Filename: filename,
            File: blob.ToMetadata(),
            DecodedSha256: Hashing.Sha256Hex(bytes),
            LineCount: lines.Count(line => line.Length > 0),
            SectionLineCounts: sectionLineCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            DirectiveCounts: directiveCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
            VoxelTextureEntryCount: voxelTextureEntryCount,
            VoxelTextureEntries: voxelTextureEntries,
            VoxelTextureFilenames: voxelTextureFilenames.OrderBy(filename => filename, StringComparer.OrdinalIgnoreCase).ToArray(),
            SpecialTextureIds: specialTextureIds,
            FlatTextureEntryCount: flatTextureEntryCount,
            FlatEntries: flatEntries,
            FlatTextureFilenames: flatTextureFilenames.OrderBy(filename => filename, StringComparer.OrdinalIgnoreCase).ToArray(),
            SoundFilenames: soundFilenames,
            Ceiling: new InfCeilingMetadata(ceilingHeight, ceilingBoxScale, ceilingOutdoorDungeon, ceilingTextureFilename),
            BoxCapIds: boxCapIds.ToArray(),
            BoxSideIds: boxSideIds.ToArray(),
            MenuIds: menuIds.ToArray(),
            TextBlockCount: textBlockCount,
            TextIds: textIds.ToArray(),
            KeyTextIds: keyTextIds.ToArray(),
            KeyDefinitions: keyDefinitions.OrderBy(value => value.TextId).ToArray(),
            RiddleTextIds: riddleTextIds.ToArray(),
            LoreTextIds: loreTextIds.ToArray(),
            KeyCount: keyCount,
            RiddleCount: riddleCount,
            LoreTextCount: loreTextCount);

        // Registers one texture line and returns the position of its first entry; a "#n" suffix
        // expands it into n entries sharing the filename with expansion indexes 0 to n-1, e.g.
        // "STONE.IMG #3" after 5 entries adds entries 5, 6, 7 and returns 5. Without a usable
        // suffix one entry with a null expansion index is added.
        int? ParseTextureLine(string line)
        {
            string textureFilename = NormalizeTextureFilename(line);
            if (textureFilename.Length == 0)
            {
                // An empty filename returns before the queued bindings are consumed, so they carry
                // over to the next texture line.
                return null;
            }

            voxelTextureFilenames.Add(textureFilename);
            int stableIndex = voxelTextureEntries.Count;
            // A count of zero or less adds no entries, yet the bindings and return value still
            // point at the next free index.
            if (TryGetSetExpansionCount(line, out int expansionCount))
            {
                for (int expansionIndex = 0; expansionIndex < expansionCount; expansionIndex++)
                {
                    voxelTextureEntries.Add(
                        new TextureEntryMetadata(
                            voxelTextureEntries.Count,
                            textureFilename,
                            expansionIndex));
                }
                voxelTextureEntryCount += expansionCount;
            }
            else
            {
                voxelTextureEntries.Add(
                    new TextureEntryMetadata(
                        voxelTextureEntries.Count,
                        textureFilename,
                        null));
                voxelTextureEntryCount++;
            }

            // Every queued binding maps to this line's first entry; a key queued again later is
            // overwritten by the later texture.
            foreach (var binding in pendingTextureBindings)
            {
                specialTextureIds[binding] = stableIndex;
            }
            pendingTextureBindings.Clear();
            return stableIndex;
        }
    }

    private static bool IsSingleTextureDirective(string directive)
    {
        return directive == "*DRYCHASM" || directive == "*LAVACHASM" || directive == "*LEVELDOWN" || directive == "*LEVELUP" || directive == "*WETCHASM";
    }

    private static byte[] DecodeIfNeeded(ArenaFileBlob blob)
    {
        // Decoding works on a clone so the blob's own bytes stay unchanged; only blobs whose
        // source is GLOBAL.BSA are decoded.
        var bytes = (byte[])blob.Bytes.Clone();
        if (!string.Equals(blob.Source, "GLOBAL.BSA", StringComparison.OrdinalIgnoreCase))
        {
            return bytes;
        }

        int keyIndex = 0;
        byte rollover = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            // Each byte is XORed with a rolling counter plus the cycled key byte; the counter is a
            // byte that wraps after 255, and the cast truncates the result to a byte.
            bytes[i] = (byte)(bytes[i] ^ (rollover + BsaInfEncryptionKeys[keyIndex]));
            keyIndex = (keyIndex + 1) % BsaInfEncryptionKeys.Length;
            rollover++;
        }

        return bytes;
    }

    private static string NormalizeTextureFilename(string line)
    {
        // The filename is the first word before any '#', uppercased: "wall1.img #4" gives
        // "WALL1.IMG".
        string directive = line.Split('#', 2)[0].Trim();
        string[] filenameWords = SplitWords(directive);
        return filenameWords.Length == 0 ? string.Empty : filenameWords[0].ToUpperInvariant();
    }

    private static bool TryGetSetExpansionCount(string line, out int count)
    {
        // Only the text after the first '#' is parsed, so "A.IMG #4" gives 4 and "A.IMG #x"
        // returns false.
        string[] parts = line.Split('#', 2);
        if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out count))
        {
            return true;
        }
        count = 0;
        return false;
    }

    private static string[] SplitWords(string line)
    {
        // A null separator splits on whitespace, and empty entries are dropped.
        return line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
    }

    private static void Increment(Dictionary<string, int> values, string key)
    {
        // Adds 1 to a counter, creating it at 1 on first use.
        values[key] = values.TryGetValue(key, out int value) ? value + 1 : 1;
    }
}
