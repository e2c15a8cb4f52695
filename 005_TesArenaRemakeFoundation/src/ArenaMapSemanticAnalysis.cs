/*
 * Decodes the chunked MIF map format in three ways and matches its triggers to text and sound
 * tables. Each reader skips the header chunk using the 16-bit length at offset 4 plus 6 tag/length
 * bytes. It then walks consecutive LEVL chunks, each holding tags with 6-byte headers. MifParser
 * builds a descriptive report and logs structural problems as issue strings. MifLayerGridExtractor
 * decodes the FLOR, MAP1 and MAP2 layers into word grids sized by MifLayerDimensionResolver.
 * MifInteractionExtractor pulls LOCK, TARG and TRIG records per level, which
 * MifTriggerBindingAnalyzer then checks against the first INF table's text and sound ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// LEVL timer/message records: LOCK is three bytes, TARG is two bytes, and TRIG is four bytes.
    /// </summary>
    public static class MifInteractionExtractor
    {
        /// <summary>
        /// Returns one entry per LEVL chunk, numbered from 0 in file order. It stops at the first
        /// chunk that is not LEVL or whose 6-byte header would pass the end; any data after that
        /// point is ignored rather than reported.
        /// </summary>
        public static IReadOnlyList<MifInteractionMetadata> Extract(ReadOnlySpan<byte> bytes)
        {
            ushort declaredLength = Endian.U16(bytes, 4);
            var records = new List<MifInteractionMetadata>();
            // The header chunk's length counts only its body, so 6 is added for its tag and length
            // field; a declared length of 100 puts the first LEVL at offset 106.
            int offset = declaredLength + 6;
            int levelIndex = 0;

            while (offset < bytes.Length)
            {
                if (offset + 6 > bytes.Length || ReadTag(bytes, offset) != "LEVL")
                {
                    break;
                }

                int bodyLength = Endian.U16(bytes, offset + 4);
                int contentOffset = offset + 6;
                // Tags are read until the cursor reaches or passes contentEnd, the end of this
                // level's declared body.
                int contentEnd = contentOffset + bodyLength;
                var locks = new List<MifLockRecordMetadata>();
                var targets = new List<MifTargetRecordMetadata>();
                var triggers = new List<MifTriggerRecordMetadata>();

                while (contentOffset < contentEnd)
                {
                    // Only the 6-byte tag header is bounds-checked here. A short header ends the
                    // tag scan, but the lists gathered so far are still recorded for the level.
                    if (contentOffset + 6 > bytes.Length)
                        break;

                    string tag = ReadTag(bytes, contentOffset);
                    int tagLength = Endian.U16(bytes, contentOffset + 4);
                    int tagContent = contentOffset + 6;

                    if (tag == "LOCK")
                    {
                        // The condition item + 2 < tagLength admits only whole 3-byte records, so
                        // a 7-byte LOCK payload yields records at 0 and 3 and its last byte is
                        // ignored.
                        for (int item = 0; item + 2 < tagLength; item += 3)
                        {
                            locks.Add(new MifLockRecordMetadata(
                                bytes[tagContent + item],
                                bytes[tagContent + item + 1],
                                bytes[tagContent + item + 2]));
                        }
                    }
                    else if (tag == "TARG")
                    {
                        for (int item = 0; item + 1 < tagLength; item += 2)
                        {
                            targets.Add(new MifTargetRecordMetadata(
                                bytes[tagContent + item],
                                bytes[tagContent + item + 1]));
                        }
                    }
                    else if (tag == "TRIG")
                    {
                        // The last two bytes are reinterpreted as signed, so 0xFF becomes -1.
                        // MifTriggerBindingAnalyzer only counts non-negative text and sound
                        // indices, so such values drop out of its counts.
                        for (int item = 0; item + 3 < tagLength; item += 4)
                        {
                            triggers.Add(new MifTriggerRecordMetadata(
                                bytes[tagContent + item],
                                bytes[tagContent + item + 1],
                                unchecked((sbyte)bytes[tagContent + item + 2]),
                                unchecked((sbyte)bytes[tagContent + item + 3])));
                        }
                    }

                    // Every tag, known or not, is skipped by its own length plus the 6-byte
                    // header. For layer tags that length field is their compressed size.
                    contentOffset += tagLength + 6;
                }

                records.Add(new MifInteractionMetadata(levelIndex, locks, triggers)
                {
                    Targets = targets
                });
                // This moves offset to wherever the tag scan stopped. That is the next LEVL only
                // when the tag lengths add up exactly to the level's declared length.
                offset += contentOffset - offset;
                levelIndex++;
            }

            return records;
        }

        private static string ReadTag(ReadOnlySpan<byte> bytes, int offset)
            => Encoding.ASCII.GetString(bytes.Slice(offset, 4));
    }

    /// <summary>
    /// Publishes decoded MIF tile words by level and layer.
    /// </summary>
    public static class MifLayerGridExtractor
    {
        /// <summary>
        /// Only these three compressed layer tags are decoded; every other tag in a level is
        /// skipped by its length.
        /// </summary>
        private static readonly HashSet<string> LayerTags = new(StringComparer.Ordinal) { "FLOR", "MAP1", "MAP2" };

        public static IReadOnlyList<MifLayerGridMetadata> Extract(ReadOnlySpan<byte> bytes)
        {
            ushort declaredLength = Endian.U16(bytes, 4);
            // Map width and height are 16-bit header fields at offsets 27 and 29. They are read
            // once and applied to the layers of every level.
            int declaredWidth = Endian.U16(bytes, 27);
            int declaredHeight = Endian.U16(bytes, 29);
            var grids = new List<MifLayerGridMetadata>();
            int offset = declaredLength + 6;
            int levelIndex = 0;

            while (offset < bytes.Length)
            {
                if (offset + 6 > bytes.Length || ReadTag(bytes, offset) != "LEVL")
                    break;

                int levelLength = Endian.U16(bytes, offset + 4);
                int cursor = offset + 6;
                int levelEnd = cursor + levelLength;

                while (cursor < levelEnd)
                {
                    if (cursor + 6 > bytes.Length)
                        break;

                    string tag = ReadTag(bytes, cursor);
                    if (LayerTags.Contains(tag))
                    {
                        // For layer tags the length at +4 covers the 2-byte uncompressed size at
                        // +6 plus the compressed payload. The payload is therefore the
                        // compressedSize - 2 bytes starting at +8: compressedSize 1000 reads 998
                        // bytes, and the next tag starts at cursor + 1006.
                        int compressedSize = Endian.U16(bytes, cursor + 4);
                        int uncompressedSize = Endian.U16(bytes, cursor + 6);
                        byte[] decoded = Type08Decompressor.Decode(
                            bytes.Slice(cursor + 8, compressedSize - 2), uncompressedSize);
                        // Decoded bytes are paired into 16-bit words and an odd trailing byte is
                        // dropped, so 8193 bytes give 4096 words.
                        int wordCount = decoded.Length / 2;
                        var words = new int[wordCount];
                        for (int item = 0; item < wordCount; item++)
                            words[item] = Endian.U16(decoded, item * 2);

                        // Throws InvalidDataException when the word count fits neither the header
                        // size nor the 100x100 form, which aborts the whole extraction.
                        var dimensions = MifLayerDimensionResolver.Resolve(
                            declaredWidth,
                            declaredHeight,
                            levelIndex,
                            wordCount);
                        // The SHA-256 hex is computed over the decoded bytes, including any odd
                        // trailing byte, not over the word array.
                        grids.Add(new MifLayerGridMetadata(
                            levelIndex,
                            tag,
                            dimensions.Width,
                            dimensions.Height,
                            wordCount,
                            Hashing.Sha256Hex(decoded),
                            words));
                        cursor += compressedSize + 6;
                    }
                    else
                    {
                        int payloadSize = Endian.U16(bytes, cursor + 4);
                        cursor += payloadSize + 6;
                    }
                }
                offset += cursor - offset;
                levelIndex++;
            }
            return grids;
        }

        private static string ReadTag(ReadOnlySpan<byte> bytes, int offset)
            => Encoding.ASCII.GetString(bytes.Slice(offset, 4));
    }

    /// <summary>
    /// Resolves the two authorized Arena MIF grid forms without creating a second
    /// source of truth for an ambiguous layer.
    /// </summary>
    public static class MifLayerDimensionResolver
    {
        /// <summary>
        /// A level after the first may hold 100x100 words whatever the header says; this is the
        /// only alternative size accepted.
        /// </summary>
        private const int SourceMixedLevelDimension = 100;
        private const int SourceMixedLevelWordCount = 100 * 100;

        public static (int Width, int Height) Resolve(
            int headerWidth,
            int headerHeight,
            int levelIndex,
            int wordCount)
        {
            // Zero or negative header dimensions are rejected before any matching, even when the
            // layer itself is empty.
            if (headerWidth <= 0 || headerHeight <= 0)
            {
                throw new InvalidDataException(
                    $"Invalid MIF header dimensions {headerWidth}x{headerHeight}.");
            }

            // The checked block makes width*height throw OverflowException instead of wrapping;
            // 65535x65535, the largest pair of 16-bit values, exceeds the int range.
            checked
            {
                int declaredWordCount = headerWidth * headerHeight;
                if (wordCount == declaredWordCount)
                    return (headerWidth, headerHeight);

                // A 64x64 header with 4096 words returns (64,64) at any level, and 10000 words
                // return (100,100) only when levelIndex > 0. At level 0, 10000 words fall through
                // to the exception. The header match is tried first, so a 100x100 header is
                // returned as the header's own size.
                if (levelIndex > 0 && wordCount == SourceMixedLevelWordCount)
                    return (SourceMixedLevelDimension, SourceMixedLevelDimension);
            }

            throw new InvalidDataException(
                $"No source-authorized MIF layer dimensions for level {levelIndex}: " +
                $"header {headerWidth}x{headerHeight}, decoded words {wordCount}.");
        }
    }

    /// <summary>
    /// Builds a descriptive report of a whole MIF file. Unlike the extractors, problems at level or
    /// tag boundaries become issue strings that end the scan instead of being silently dropped.
    /// </summary>
    public static class MifParser
    {
        public static MifMetadata Parse(string filename, ReadOnlySpan<byte> bytes)
        {
            var issues = new List<string>();
            string magic = ReadTag(bytes, 0);
            int declaredLength = Endian.U16(bytes, 4);
            var startPoints = new List<MifStartPointMetadata>();
            // There are four start slots, with x words at offsets 8, 10, 12 and 14 and z words at
            // 16, 18, 20 and 22. Each is also converted to a cell coordinate rounded to 6
            // decimals.
            for (int slot = 0; slot < 4; slot++)
            {
                int x = Endian.U16(bytes, 8 + slot * 2);
                int z = Endian.U16(bytes, 16 + slot * 2);
                startPoints.Add(new MifStartPointMetadata(
                    slot,
                    x,
                    z,
                    Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(x), 6),
                    Math.Round(ArenaCoordinateBridgeV01.ArenaUnitsToCanonicalCellCoordinate(z), 6)));
            }
            // Bytes 6, 7 and 24 to 26 are kept raw; width and height at 27 and 29 are the same
            // fields MifLayerGridExtractor reads.
            var header = new MifHeaderMetadata(
                magic,
                declaredLength,
                bytes[6],
                bytes[7],
                startPoints,
                bytes[24],
                bytes[25],
                bytes[26],
                Endian.U16(bytes, 27),
                Endian.U16(bytes, 29));
            // Counts every tag occurrence across all levels, layer tags included.
            var tagCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var levels = new List<MifLevelMetadata>();
            int offset = declaredLength + 6;
            int levelIndex = 0;
            while (offset < bytes.Length)
            {
                // Fewer than 6 remaining bytes cannot hold a chunk header, so they are reported as
                // trailing bytes.
                if (offset + 6 > bytes.Length)
                {
                    issues.Add($"Trailing bytes at offset {offset}.");
                    break;
                }
                string levelTag = ReadTag(bytes, offset);
                if (levelTag != "LEVL")
                {
                    issues.Add($"Expected LEVL at offset {offset}, found {levelTag}.");
                    break;
                }
                int levelLength = Endian.U16(bytes, offset + 4);
                int cursor = offset + 6;
                int end = cursor + levelLength;
                var tags = new List<MifTagMetadata>();
                var names = new List<string>();
                while (cursor < end)
                {
                    if (cursor + 6 > bytes.Length)
                    {
                        issues.Add($"Truncated tag at offset {cursor}.");
                        break;
                    }
                    string tag = ReadTag(bytes, cursor);
                    tagCounts[tag] = tagCounts.TryGetValue(tag, out int count) ? count + 1 : 1;
                    if (LayerTags.Contains(tag))
                    {
                        int compressed = Endian.U16(bytes, cursor + 4);
                        int uncompressed = Endian.U16(bytes, cursor + 6);
                        int total = compressed + 6;
                        byte[] decoded = Type08Decompressor.Decode(bytes.Slice(cursor + 8, compressed - 2), uncompressed);
                        // The expected voxel byte count is width*height*2 from the header, so
                        // 64x64 gives 8192. It is only stored beside the actual sizes; no size
                        // check is made here.
                        var layer = BuildLayerMetadata(tag, decoded, compressed, uncompressed, header.MapWidth * header.MapHeight * 2);
                        tags.Add(new MifTagMetadata(tag, cursor, compressed, total, null, null, null, null, null, layer));
                        cursor += total;
                        continue;
                    }
                    // Non-layer tags share one layout: a 16-bit size at +4 and a body from +6. The
                    // per-tag fields below stay null unless the switch fills them.
                    int size = Endian.U16(bytes, cursor + 4);
                    int content = cursor + 6;
                    int tagTotal = size + 6;
                    string? name = null;
                    int? nameLength = null;
                    int? fieldNumber = null;
                    int? recordLength = null;
                    int? recordCount = null;
                    switch (tag)
                    {
                        case "INFO":
                            // The slice is clipped to the remaining bytes, so an INFO size that
                            // runs past the end reads only what exists. The name stops at the
                            // first zero byte, and blank names are kept out of the level's name
                            // list.
                            name = ReadNullTerminatedAscii(bytes.Slice(content, Math.Min(size, bytes.Length - content)));
                            if (!string.IsNullOrWhiteSpace(name))
                                names.Add(name);
                            break;
                        case "NAME":
                            // Only the length of the NAME text is recorded, not the text itself.
                            nameLength = ReadNullTerminatedAscii(
                                bytes.Slice(content, Math.Min(size, bytes.Length - content))).Length;
                            break;
                        case "NUMF":
                            // NUMF keeps just its first body byte, and only when the tag has one.
                            if (size > 0 && content < bytes.Length)
                                fieldNumber = bytes[content];
                            break;
                        // Record counts use integer division, matching the whole-record rule in
                        // MifInteractionExtractor; a 10-byte TRIG gives 2.
                        case "LOCK":
                            recordLength = 3;
                            recordCount = size / recordLength.Value;
                            break;
                        case "TARG":
                            recordLength = 2;
                            recordCount = size / recordLength.Value;
                            break;
                        case "TRIG":
                            recordLength = 4;
                            recordCount = size / recordLength.Value;
                            break;
                    }
                    tags.Add(new MifTagMetadata(
                        tag,
                        cursor,
                        size,
                        tagTotal,
                        name,
                        nameLength,
                        fieldNumber,
                        recordCount,
                        recordLength));
                    cursor += tagTotal;
                }
                // The consumed length (cursor - offset) is stored beside the declared one so a
                // mismatch is visible. Names are de-duplicated ignoring case, keeping first
                // occurrences in order.
                levels.Add(new MifLevelMetadata(
                    levelIndex,
                    offset,
                    levelLength,
                    cursor - offset,
                    names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    tags));
                offset += cursor - offset;
                levelIndex++;
            }
            // Tag counts are ordered by key before being copied into the result dictionary.
            return new MifMetadata(
                filename,
                header,
                levels.Count,
                tagCounts.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value),
                levels,
                issues);
        }

        /// <summary>
        /// Summarises one decoded layer in a single pass: distinct words, the non-zero count, the
        /// value range, the 16 most frequent words and counts per ClassifyWord class.
        /// </summary>
        private static LayerMetadata BuildLayerMetadata(
            string layerTag,
            byte[] decoded,
            int compressedSize,
            int uncompressedSize,
            int expectedVoxelBytes)
        {
            int wordCount = decoded.Length / 2;
            var distinct = new HashSet<int>();
            var frequencies = new Dictionary<int, int>();
            var classes = new Dictionary<string, int>(StringComparer.Ordinal);
            int nonZero = 0;
            int minimum = int.MaxValue;
            int maximum = int.MinValue;
            for (int item = 0; item < wordCount; item++)
            {
                int value = Endian.U16(decoded, item * 2);
                distinct.Add(value);
                frequencies[value] = frequencies.TryGetValue(value, out int count) ? count + 1 : 1;
                IncrementClass(classes, ClassifyWord(layerTag, value));
                if (value != 0)
                    nonZero++;
                minimum = Math.Min(minimum, value);
                maximum = Math.Max(maximum, value);
            }
            // With no words, minimum and maximum would keep their int sentinels, so both are
            // reported as 0.
            if (wordCount == 0)
            {
                minimum = 0;
                maximum = 0;
            }
            // Ties in frequency go to the smaller word, so counts {5:3, 2:3, 7:1} are listed as 2,
            // 5, 7.
            var top = frequencies
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key)
                .Take(16)
                .Select(pair => new WordCountMetadata(pair.Key, pair.Value))
                .ToArray();
            return new LayerMetadata(
                compressedSize,
                uncompressedSize,
                expectedVoxelBytes,
                Hashing.Sha256Hex(decoded),
                wordCount,
                distinct.Count,
                nonZero,
                minimum,
                maximum,
                top,
                classes.OrderBy(pair => pair.Key).ToDictionary(pair => pair.Key, pair => pair.Value));
        }

        /// <summary>
        /// Splits a word into tag-specific bit fields. For FLOR only the high byte matters, so
        /// 0x0D01 has high byte 13 and is WetChasm.
        /// </summary>
        private static string ClassifyWord(string layerTag, int value)
        {
            if (layerTag == "FLOR")
            {
                return ((value & 0xFF00) >> 8) switch
                {
                    12 => "DryChasm",
                    13 => "WetChasm",
                    14 => "LavaChasm",
                    _ => "Floor"
                };
            }
            if (layerTag == "MAP1")
            {
                if (value == 0)
                    return "Empty";
                // The kind is the top nibble. Kind 8 is tested first because it also sets bit 15,
                // so 0x8012 is EntityOrFlat rather than reaching the switch below.
                int kind = (value & 0xF000) >> 12;
                if (kind == 8)
                    return "EntityOrFlat";
                // With bit 15 clear, equal high and low bytes mean Wall: 0x0303 is Wall, while
                // 0x0305 is Raised.
                if ((value & 0x8000) == 0)
                {
                    int outer = (value & 0xFF00) >> 8;
                    int current = value & 0xFF;
                    return outer == current ? "Wall" : "Raised";
                }
                // Only nibbles 9 to 15 reach this switch; 14 and 15 fall to OtherVoxel.
                return kind switch
                {
                    9 => "TransparentWall",
                    10 => "Edge",
                    11 => "Door",
                    12 => "Unknown0xC",
                    13 => "Diagonal",
                    _ => "OtherVoxel"
                };
            }
            if (layerTag == "MAP2")
                return value == 0 ? "Empty" : "CeilingWall";
            return "Unknown";
        }

        private static void IncrementClass(Dictionary<string, int> values, string key)
            => values[key] = values.TryGetValue(key, out int count) ? count + 1 : 1;

        private static string ReadTag(ReadOnlySpan<byte> bytes, int offset)
            => Encoding.ASCII.GetString(bytes.Slice(offset, 4));

        private static readonly HashSet<string> LayerTags =
            new HashSet<string>(StringComparer.Ordinal) { "FLOR", "MAP1", "MAP2" };

        /// <summary>
        /// Reads up to the first zero byte or the end of the span, so an unterminated field returns
        /// all of its bytes.
        /// </summary>
        private static string ReadNullTerminatedAscii(ReadOnlySpan<byte> bytes)
        {
            int length = 0;
            while (length < bytes.Length && bytes[length] != 0)
                length++;
            return Encoding.ASCII.GetString(bytes.Slice(0, length));
        }
    }

    public static class MifTriggerBindingAnalyzer
    {
        /// <summary>
        /// Produces one summary per interaction level, in input order. Each summary counts how many
        /// trigger text and sound indices appear in the first INF table's id sets.
        /// </summary>
        public static IReadOnlyList<MifTriggerBindingSummaryMetadata> Analyze(
            IReadOnlyList<MifInteractionMetadata> interactions,
            IReadOnlyList<InfMetadata> infoMetadata)
        {
            // Only the first INF entry is used. With none, all sets are empty and every
            // non-negative index counts as unresolved.
            InfMetadata? information = infoMetadata.Count > 0 ? infoMetadata[0] : null;
            var keyText = information == null
                ? new HashSet<int>()
                : new HashSet<int>(information.KeyTextIds);
            var riddleText = information == null
                ? new HashSet<int>()
                : new HashSet<int>(information.RiddleTextIds);
            var loreText = information == null
                ? new HashSet<int>()
                : new HashSet<int>(information.LoreTextIds);
            var sounds = information == null
                ? new HashSet<int>()
                : new HashSet<int>(information.SoundFilenames.Keys);

            var summaries = new List<MifTriggerBindingSummaryMetadata>();
            foreach (var level in interactions)
            {
                int textTriggers = 0;
                int keyMatches = 0;
                int riddleMatches = 0;
                int loreMatches = 0;
                int unresolvedText = 0;
                int soundTriggers = 0;
                int soundMatches = 0;
                int unresolvedSound = 0;

                foreach (var trigger in level.Triggers)
                {
                    if (trigger.TextIndex >= 0)
                    {
                        textTriggers++;
                        // Each text index is counted once, with priority key, then riddle, then
                        // lore. An id present in both the key and lore sets adds only to
                        // keyMatches.
                        if (keyText.Contains(trigger.TextIndex))
                            keyMatches++;
                        else if (riddleText.Contains(trigger.TextIndex))
                            riddleMatches++;
                        else if (loreText.Contains(trigger.TextIndex))
                            loreMatches++;
                        else
                            unresolvedText++;
                    }

                    if (trigger.SoundIndex >= 0)
                    {
                        soundTriggers++;
                        // Sound indices are matched only against the keys of SoundFilenames.
                        if (sounds.Contains(trigger.SoundIndex))
                            soundMatches++;
                        else
                            unresolvedSound++;
                    }
                }

                // Matches plus unresolved counts always equal textTriggers and soundTriggers.
                // Triggers.Count can exceed both when indices are negative.
                summaries.Add(new MifTriggerBindingSummaryMetadata(
                    level.LevelIndex,
                    level.Triggers.Count,
                    textTriggers,
                    keyMatches,
                    riddleMatches,
                    loreMatches,
                    unresolvedText,
                    soundTriggers,
                    soundMatches,
                    unresolvedSound));
            }
            return summaries;
        }
    }
}
