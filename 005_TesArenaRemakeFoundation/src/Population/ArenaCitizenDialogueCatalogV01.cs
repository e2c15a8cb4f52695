using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The citizen dialogue catalog compiled from the original TEMPLATE.DAT and NAMECHNK.DAT
/// (schema ARENA_CITIZEN_DIALOGUE_CATALOG_V01): quote sections by four-digit label, occupations
/// and their descriptions, jokes, the oaths of each province and the name chunks.
/// </summary>
public sealed class ArenaCitizenDialogueCatalogV01
{
    public const string SchemaId = "ARENA_CITIZEN_DIALOGUE_CATALOG_V01";

    private ArenaCitizenDialogueCatalogV01()
    {
    }

    public string TemplateSourceSha256 { get; private init; } = "";
    public string NameChunkSourceSha256 { get; private init; } = "";
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Sections { get; private init; }
    public IReadOnlyList<string> Occupations { get; private init; }
    public IReadOnlyList<IReadOnlyList<string>> OccupationDescriptions { get; private init; }
    public IReadOnlyList<string> Jokes { get; private init; }
    public IReadOnlyList<IReadOnlyList<string>> OathsByProvince { get; private init; }
    public IReadOnlyList<List<string>> NameChunks { get; private init; }

    /// <summary>
    /// Reads the canonical catalog JSON. Another schema id, a missing property, a non-string entry
    /// or an empty oath table or name chunk list throws InvalidDataException.
    /// </summary>
    public static ArenaCitizenDialogueCatalogV01 LoadCanonical(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_EMPTY");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (Require(root, "schema_id").GetString() != SchemaId)
                throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_SCHEMA_MISMATCH");
            var sections = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
            foreach (var section in Require(root, "sections").EnumerateObject())
                sections.Add(section.Name, Strings(section.Value));
            var catalog = new ArenaCitizenDialogueCatalogV01
            {
                TemplateSourceSha256 = Require(root, "template_source_sha256").GetString() ?? "",
                NameChunkSourceSha256 = Require(root, "name_chunk_source_sha256").GetString() ?? "",
                Sections = sections,
                Occupations = Strings(Require(root, "occupations")),
                OccupationDescriptions = Require(root, "occupation_descriptions").EnumerateArray().Select(value => Strings(value)).ToArray(),
                Jokes = Strings(Require(root, "jokes")),
                OathsByProvince = Require(root, "oaths_by_province").EnumerateArray().Select(value => Strings(value)).ToArray(),
                NameChunks = Require(root, "name_chunks").EnumerateArray().Select(value => Strings(value).ToList()).ToArray()
            };
            if (catalog.OathsByProvince.Count == 0 || catalog.OathsByProvince.Any(value => value.Count == 0))
                throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_OATHS_EMPTY");
            if (catalog.NameChunks.Count == 0 || catalog.NameChunks.Any(value => value.Count == 0))
                throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_NAME_CHUNKS_EMPTY");
            return catalog;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_MALFORMED", exception);
        }
    }

    /// <summary>
    /// The oath at index of the province's oath list; an index outside either list throws.
    /// </summary>
    public string RequireOath(int provinceIndex, int oathIndex)
    {
        if (provinceIndex < 0 || provinceIndex >= OathsByProvince.Count) throw new ArgumentOutOfRangeException(nameof(provinceIndex));
        var oaths = OathsByProvince[provinceIndex];
        if (oathIndex < 0 || oathIndex >= oaths.Count) throw new ArgumentOutOfRangeException(nameof(oathIndex));
        return oaths[oathIndex];
    }

    /// <summary>
    /// Picks an oath from an RNG state without advancing anything. A province with its own oath
    /// list indexes it with the high 16 bits of the state. A province past the table (the Imperial
    /// Province, 8, has none) first picks one of the listed provinces with the low 16 bits.
    /// </summary>
    public string ResolveOathForProvince(int provinceIndex, uint rngState)
    {
        if (provinceIndex < 0) throw new ArgumentOutOfRangeException(nameof(provinceIndex));
        int source = provinceIndex < OathsByProvince.Count
            ? provinceIndex
            : (int)((rngState & 0xFFFFu) % (uint)OathsByProvince.Count);
        return RequireOath(source, (int)((rngState >> 16) % (uint)OathsByProvince[source].Count));
    }

    private static JsonElement Require(JsonElement value, string name)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out var result))
            throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_PROPERTY_MISSING:" + name);
        return result;
    }

    private static IReadOnlyList<string> Strings(JsonElement value)
        => value.EnumerateArray()
            .Select(item => item.ValueKind == JsonValueKind.String
                ? item.GetString()
                : throw new InvalidDataException("CITIZEN_DIALOGUE_CATALOG_ENTRY_NOT_STRING"))
            .ToArray();
}
