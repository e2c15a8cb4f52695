/*
 * Builds a JSON catalog of citizen dialogue from TEMPLATE.DAT and NAMECHNK.DAT, both read through
 * ArenaDirectSourceRuntimeV01.ValidatedSourceProvider. It also serves single template sections for
 * holiday notices and directions. Each entry point checks the source bytes against a fixed
 * SHA-256, splits TEMPLATE.DAT into labelled sections of '&'-separated items and requires exact
 * item counts. Results are cached under one lock and rebuilt whenever the source session identity
 * changes. The catalog is written as key-sorted, indented, LF-only UTF-8 JSON whose length and
 * hash must match fixed values, so any change to parsing or serialization makes compilation throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TesArenaRemake.Foundation.GameStart;

internal static class ArenaInProcessCitizenDialogueCompilerV01
{
    /// <summary>
    /// This is the only key served, compared after NormalizeKey, so a backslash-separated form or
    /// one with leading slashes also matches.
    /// </summary>
    private const string AssetKey = "Arena/ClassicOriginal/Population/Resources/ArenaCitizenDialogueCatalogV01.json";
    /// <summary>
    /// Expected digests are lowercase hex so they compare ordinally with Sha256's output; a
    /// mismatch on either input or the output throws.
    /// </summary>
    private const string NameSha256 = "83387da10c327961c2beed52c0cb3a7a756c5e70bca8dba47a204d30eaa701f6";
    private const string TemplateSha256 = "dae070edf25b137daa2d023c8335d2e276aa6a8bd1f64ef05011ce7cc1254bd7";
    private const string OutputSha256 = "a5223b1069633fb77784e99d0089b89b52cf9a35bfc620cdfe3c161169da9105";
    /// <summary>
    /// Matches a heading line: '#' plus exactly four hex digits and optional trailing whitespace,
    /// per line because of (?m). Group 1 becomes the dictionary key, e.g. "#0262" gives "0262";
    /// lookups build labels with D4 formatting, and keys compare ordinally, so case matters.
    /// </summary>
    private static readonly Regex SectionPattern = new(@"(?m)^#([0-9A-Fa-f]{4})\s*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Gate guards all three caches together with the identities they were built under.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Each cache is paired with the session identity it was built for; a different current
    /// identity forces a rebuild.
    /// </summary>
    private static byte[] cachedPayload;
    private static string cachedSourceIdentity = string.Empty;
    private static IReadOnlyDictionary<int, IReadOnlyList<string>> directionSections;
    private static string directionSourceIdentity = string.Empty;
    private static IReadOnlyList<string> holidayNotices;
    private static string holidaySourceIdentity = string.Empty;

    /// <summary>
    /// Index 0..14 maps to template section 47 + index, e.g. 3 reads "0050"; each such section must
    /// hold exactly one item.
    /// </summary>
    internal static string RequireHolidayNotice(int sourceIndex)
    {
        if (sourceIndex < 0 || sourceIndex >= 15) { throw new ArgumentOutOfRangeException(nameof(sourceIndex)); }
        var identity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        lock (Gate)
        {
            if (holidayNotices == null || !string.Equals(holidaySourceIdentity, identity, StringComparison.Ordinal))
            {
                var template = ArenaDirectSourceRuntimeV01.ValidatedSourceProvider.ReadAllBytes("TEMPLATE.DAT").Bytes;
                RequireHash(template, TemplateSha256, "HOLIDAY_NOTICE_TEMPLATE");
                var sections = ParseTemplate(template);
                // Range(47, 15) yields 47..61, i.e. labels "0047" through "0061".
                holidayNotices = Array.AsReadOnly(Enumerable.Range(47, 15)
                    .Select(section => RequireSection(sections, section.ToString("D4", CultureInfo.InvariantCulture), 1).Single())
                    .ToArray());
                holidaySourceIdentity = identity;
            }
            return holidayNotices[sourceIndex];
        }
    }

    internal static IReadOnlyList<string> RequireDirectionSection(int section)
    {
        // Only sections 260 and 261 are cached, and each must hold exactly 8 items.
        if (section != 260 && section != 261) { throw new ArgumentOutOfRangeException(nameof(section)); }
        var identity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        lock (Gate)
        {
            if (directionSections == null || !string.Equals(directionSourceIdentity, identity, StringComparison.Ordinal))
            {
                var template = ArenaDirectSourceRuntimeV01.ValidatedSourceProvider.ReadAllBytes("TEMPLATE.DAT").Bytes;
                RequireHash(template, TemplateSha256, "CITIZEN_DIALOGUE_TEMPLATE");
                CacheDirectionSections(ParseTemplate(template), identity);
            }
            return directionSections[section];
        }
    }

    /// <summary>
    /// Callers must hold Gate. Compile also calls this, so building the catalog fills the direction
    /// cache too.
    /// </summary>
    private static void CacheDirectionSections(IReadOnlyDictionary<string, List<string>> sections, string identity)
    {
        var values = new Dictionary<int, IReadOnlyList<string>>();
        foreach (var section in new[] { 260, 261 })
            values.Add(section, Array.AsReadOnly(RequireSection(sections, section.ToString("D4", CultureInfo.InvariantCulture), 8).ToArray()));
        directionSections = values;
        directionSourceIdentity = identity;
    }

    internal static bool SupportsAsset(string assetKey) => string.Equals(NormalizeKey(assetKey), AssetKey, StringComparison.Ordinal);

    /// <summary>
    /// The payload is compiled once per session identity. A blank identity throws before the lock
    /// is taken.
    /// </summary>
    internal static byte[] RequireCanonicalAsset(string assetKey)
    {
        var key = NormalizeKey(assetKey);
        if (!SupportsAsset(key)) { throw new InvalidDataException("CITIZEN_DIALOGUE_ASSET_UNSUPPORTED:" + key); }
        var identity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        if (string.IsNullOrWhiteSpace(identity)) { throw new InvalidDataException("CITIZEN_DIALOGUE_SOURCE_SESSION_MISSING"); }
        lock (Gate)
        {
            if (cachedPayload == null || !string.Equals(cachedSourceIdentity, identity, StringComparison.Ordinal))
            {
                // The identity is stored only after Compile returns, so a failed compile leaves
                // the stale identity and the next call retries.
                cachedPayload = Compile();
                cachedSourceIdentity = identity;
            }
            // A copy is returned so callers that write into the array cannot change the cached
            // bytes.
            return (byte[])cachedPayload.Clone();
        }
    }

    private static byte[] Compile()
    {
        var template = ArenaDirectSourceRuntimeV01.ValidatedSourceProvider.ReadAllBytes("TEMPLATE.DAT").Bytes;
        var names = ArenaDirectSourceRuntimeV01.ValidatedSourceProvider.ReadAllBytes("NAMECHNK.DAT").Bytes;
        RequireHash(template, TemplateSha256, "CITIZEN_DIALOGUE_TEMPLATE");
        RequireHash(names, NameSha256, "CITIZEN_DIALOGUE_NAMECHNK");
        var sections = ParseTemplate(template);
        // 32 labels: "0100".."0129" plus "0159" and "0160"; these need only be non-empty (null
        // expected count).
        var quoteLabels = Enumerable.Range(100, 30).Select(value => value.ToString("D4", CultureInfo.InvariantCulture)).Concat(new[] { "0159", "0160" }).ToArray();
        var sectionNode = new JsonObject();
        foreach (var label in quoteLabels) { sectionNode.Add(label, Strings(RequireSection(sections, label, null))); }

        // The counts are fixed: 100 occupations, 100 description sections (263..362) of 3 items
        // each, 24 jokes and 8 oath sections (364..371) of 10 items each.
        var occupations = RequireSection(sections, "0262", 100);
        var descriptions = new JsonArray();
        for (var section = 263; section < 363; section++)
            descriptions.Add(Strings(RequireSection(sections, section.ToString("D4", CultureInfo.InvariantCulture), 3)));
        var jokes = RequireSection(sections, "0363", 24);
        var oaths = new JsonArray();
        for (var section = 364; section < 372; section++)
            oaths.Add(Strings(RequireSection(sections, section.ToString("D4", CultureInfo.InvariantCulture), 10)));
        var nameChunks = ParseNameChunks(names);
        // NAMECHNK.DAT must yield exactly 58 records, none of them with zero strings.
        if (nameChunks.Count != 58 || nameChunks.Any(chunk => chunk.Count == 0)) { throw new InvalidDataException("CITIZEN_DIALOGUE_NAME_CHUNK_COUNT_MISMATCH:" + nameChunks.Count); }
        var namesNode = new JsonArray();
        foreach (var chunk in nameChunks) { namesNode.Add(Strings(chunk)); }
        // Field order here does not matter, because CanonicalPretty sorts keys. J deep-copies the
        // JsonNode values added.
        var payload = CanonicalPretty(O(
            ("schema_id", "ARENA_CITIZEN_DIALOGUE_CATALOG_V01"), ("template_source_sha256", TemplateSha256), ("name_chunk_source_sha256", NameSha256),
            ("sections", sectionNode), ("occupations", Strings(occupations)), ("occupation_descriptions", descriptions), ("jokes", Strings(jokes)), ("oaths_by_province", oaths), ("name_chunks", namesNode)));
        // The length is checked before the hash, so a serialization drift reports a readable byte
        // count.
        if (payload.Length != 53079) { throw new InvalidDataException("CITIZEN_DIALOGUE_OUTPUT_LENGTH_MISMATCH:" + payload.Length); }
        RequireHash(payload, OutputSha256, "CITIZEN_DIALOGUE_OUTPUT");
        CacheDirectionSections(sections, ArenaDirectSourceRuntimeV01.SourceSessionIdentity);
        return payload;
    }

    /// <summary>
    /// A section's text runs from the end of its heading match to the start of the next heading,
    /// and text before the first heading is ignored. Items split on '&amp;' are
    /// whitespace-collapsed and empties dropped, e.g. "#0262\r\nA &amp;\r\n B&amp;&amp;" gives
    /// ["A","B"]. A section with no items is stored empty, and RequireSection then reports it
    /// missing.
    /// </summary>
    private static IReadOnlyDictionary<string, List<string>> ParseTemplate(byte[] data)
    {
        var text = DecodeCp437(data);
        var headings = SectionPattern.Matches(text);
        var sections = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        for (var i = 0; i < headings.Count; i++)
        {
            var current = headings[i];
            var label = current.Groups[1].Value;
            var end = i + 1 < headings.Count ? headings[i + 1].Index : text.Length;
            var values = text[(current.Index + current.Length)..end].Split('&').Select(NormalizeText).Where(value => value.Length != 0).ToList();
            // A repeated label throws instead of overwriting the earlier section.
            if (!sections.TryAdd(label, values)) { throw new InvalidDataException("CITIZEN_DIALOGUE_DUPLICATE_TEMPLATE_SECTION:" + label); }
        }
        return sections;
    }

    /// <summary>
    /// Each record is a 2-byte little-endian length covering the whole record including its header,
    /// a 1-byte string count, then that many NUL-terminated strings. For example, 09 00 02 'A' 'b'
    /// 00 'C' 'd' 00 is 3 + 3 + 3 = 9 bytes holding ["Ab","Cd"].
    /// </summary>
    private static List<List<string>> ParseNameChunks(byte[] data)
    {
        var chunks = new List<List<string>>();
        for (var position = 0; position < data.Length;)
        {
            if (position + 3 > data.Length) { throw new InvalidDataException("CITIZEN_DIALOGUE_TRUNCATED_NAME_HEADER:" + position); }
            var length = data[position] | (data[position + 1] << 8);
            var recordEnd = position + length;
            // Requiring length >= 3 guarantees the position advances; a zero length would
            // otherwise loop forever on the same record.
            if (length < 3 || recordEnd > data.Length) { throw new InvalidDataException("CITIZEN_DIALOGUE_INVALID_NAME_RECORD:" + position); }
            var count = data[position + 2];
            var cursor = position + 3;
            var values = new List<string>();
            for (var i = 0; i < count; i++)
            {
                // The NUL search is bounded by recordEnd, so a string cannot run into the next
                // record.
                var end = Array.IndexOf(data, (byte)0, cursor, recordEnd - cursor);
                if (end < 0) { throw new InvalidDataException("CITIZEN_DIALOGUE_UNTERMINATED_NAME_STRING:" + chunks.Count); }
                var raw = new byte[end - cursor];
                Buffer.BlockCopy(data, cursor, raw, 0, raw.Length);
                values.Add(DecodeCp437(raw));
                cursor = end + 1;
            }
            // Bytes left over after count strings mean the header's length and count disagree.
            if (cursor != recordEnd) { throw new InvalidDataException("CITIZEN_DIALOGUE_NAME_RECORD_RESIDUE:" + chunks.Count); }
            chunks.Add(values);
            position = recordEnd;
        }
        return chunks;
    }

    /// <summary>
    /// With a null expectedCount, any non-empty section passes; an absent section and an empty one
    /// produce the same error.
    /// </summary>
    private static List<string> RequireSection(IReadOnlyDictionary<string, List<string>> sections, string label, int? expectedCount)
    {
        if (!sections.TryGetValue(label, out var value) || value.Count == 0) { throw new InvalidDataException("CITIZEN_DIALOGUE_REQUIRED_TEMPLATE_SECTION_MISSING:" + label); }
        if (expectedCount.HasValue && value.Count != expectedCount.Value) { throw new InvalidDataException("CITIZEN_DIALOGUE_TEMPLATE_SECTION_COUNT_MISMATCH:" + label + ":" + value.Count); }
        return value;
    }

    private static string DecodeCp437(byte[] data)
    {
        const string tail = "\u00C7\u00FC\u00E9\u00E2\u00E4\u00E0\u00E5\u00E7\u00EA\u00EB\u00E8\u00EF\u00EE\u00EC\u00C4\u00C5\u00C9\u00E6\u00C6\u00F4\u00F6\u00F2\u00FB\u00F9\u00FF\u00D6\u00DC\u00A2\u00A3\u00A5\u20A7\u0192\u00E1\u00ED\u00F3\u00FA\u00F1\u00D1\u00AA\u00BA\u00BF\u2310\u00AC\u00BD\u00BC\u00A1\u00AB\u00BB\u2591\u2592\u2593\u2502\u2524\u2561\u2562\u2556\u2555\u2563\u2551\u2557\u255D\u255C\u255B\u2510\u2514\u2534\u252C\u251C\u2500\u253C\u255E\u255F\u255A\u2554\u2569\u2566\u2560\u2550\u256C\u2567\u2568\u2564\u2565\u2559\u2558\u2552\u2553\u256B\u256A\u2518\u250C\u2588\u2584\u258C\u2590\u2580\u03B1\u00DF\u0393\u03C0\u03A3\u03C3\u00B5\u03C4\u03A6\u0398\u03A9\u03B4\u221E\u03C6\u03B5\u2229\u2261\u00B1\u2265\u2264\u2320\u2321\u00F7\u2248\u00B0\u2219\u00B7\u221A\u207F\u00B2\u25A0\u00A0";
        var value = new StringBuilder(data.Length);
        // Bytes below 128 map to the same code point; higher bytes index the table at b - 128.
        foreach (var b in data) { value.Append(b < 128 ? (char)b : tail[b - 128]); }
        return value.ToString();
    }

    /// <summary>
    /// CR and LF become spaces, then splitting with a null separator breaks on any whitespace and
    /// rejoins with single spaces, e.g. " a\r\n  b " becomes "a b". Whitespace-only input yields
    /// "".
    /// </summary>
    private static string NormalizeText(string value) => string.Join(' ', value.Replace('\r', ' ').Replace('\n', ' ').Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    /// <summary>
    /// Null becomes empty, backslashes become slashes and leading slashes are trimmed, so
    /// "/Arena\\ClassicOriginal/..." normalizes to "Arena/ClassicOriginal/...".
    /// </summary>
    private static string NormalizeKey(string value) => (value ?? string.Empty).Replace('\\', '/').TrimStart('/');
    private static JsonObject O(params (string Key, object Value)[] fields)
    {
        var result = new JsonObject();
        foreach (var (key, value) in fields) { result.Add(key, J(value)); }
        return result;
    }
    private static JsonNode J(object value)
    {
        if (value == null) { return null; }
        // A node is re-parsed from its JSON text because a JsonNode can have only one parent, and
        // adding a parented node throws.
        if (value is JsonNode node) { return JsonNode.Parse(node.ToJsonString()); }
        if (value is string text) { return JsonValue.Create(text); }
        if (value is int number) { return JsonValue.Create(number); }
        throw new InvalidDataException("CITIZEN_DIALOGUE_JSON_VALUE_UNSUPPORTED:" + value.GetType().FullName);
    }
    private static JsonArray Strings(IEnumerable<string> values)
    {
        var result = new JsonArray();
        foreach (var value in values) { result.Add(value); }
        return result;
    }
    private static byte[] CanonicalPretty(JsonObject root)
    {
        var value = Sort(root).ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver() });
        value = value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        return new UTF8Encoding(false).GetBytes(value + "\n");
    }
    /// <summary>
    /// Object keys are reordered by ordinal comparison at every depth, and array order is kept.
    /// Leaf values are cloned by re-parsing, so the result shares no node with the input.
    /// </summary>
    private static JsonNode Sort(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            var result = new JsonObject();
            foreach (var pair in obj.OrderBy(pair => pair.Key, StringComparer.Ordinal)) { result.Add(pair.Key, pair.Value == null ? null : Sort(pair.Value)); }
            return result;
        }
        if (node is JsonArray array)
        {
            var result = new JsonArray();
            foreach (var value in array) { result.Add(value == null ? null : Sort(value)); }
            return result;
        }
        return JsonNode.Parse(node.ToJsonString()) ?? throw new InvalidDataException("CITIZEN_DIALOGUE_JSON_CLONE_FAILED");
    }
    private static string Sha256(byte[] value)
    {
        using var sha = SHA256.Create();
        // Produces lowercase hex with no dashes, the same format as the digest constants.
        return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
    }
    private static void RequireHash(byte[] value, string expected, string owner)
    {
        var actual = Sha256(value);
        // The message carries the owner tag and the actual digest, so a failure shows which input
        // or output differed and what its hash was.
        if (!string.Equals(actual, expected, StringComparison.Ordinal)) { throw new InvalidDataException(owner + "_SHA256_MISMATCH:" + actual); }
    }
}
