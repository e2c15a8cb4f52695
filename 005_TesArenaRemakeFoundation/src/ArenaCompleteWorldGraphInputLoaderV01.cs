/*
 * Builds the input for a world graph from three sources: a package catalog under a store root, a
 * world registry of locations, and one bootstrap package and manifest pair. Each catalog entry is
 * checked against the package and manifest it points to. Entries that share a package path,
 * manifest path and compression reuse one parsed template. Materialized entries rewrite template
 * identifiers into target ones before their ids are compared with the declared ones. Each entry
 * yields a map record plus its transitions, and the bootstrap map is added last. A missing
 * property, hash mismatch, unsupported compression or path outside the store root throws
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TesArenaRemake.Foundation;

public static class ArenaCompleteWorldGraphInputLoaderV01
{
    /// <summary>
    /// Trailing commas and comments make JsonDocument.Parse throw, so every JSON input here must be
    /// plain standard JSON.
    /// </summary>
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow
    };

    public static ArenaCompleteWorldGraphInputV01 Load(
        string storeRoot,
        string worldRegistryPath,
        string bootstrapPackagePath,
        string bootstrapManifestPath)
    {
        // The normalized root is the prefix that ResolveOwned checks every catalog-relative path
        // against; the world registry and bootstrap paths are used as given and never checked
        // against it.
        string root = Path.GetFullPath(storeRoot);
        byte[] catalogBytes = File.ReadAllBytes(Path.Combine(root, "ARENA_PRODUCTION_MAP_PACKAGE_CATALOG_V01.json"));
        byte[] worldBytes = File.ReadAllBytes(worldRegistryPath);
        // The bootstrap files are kept as decoded strings, so their hashes cover the text
        // re-encoded as UTF-8 rather than the raw file bytes.
        string bootstrapPackageJson = File.ReadAllText(bootstrapPackagePath, Encoding.UTF8);
        string bootstrapManifestJson = File.ReadAllText(bootstrapManifestPath, Encoding.UTF8);
        using JsonDocument catalog = JsonDocument.Parse(catalogBytes, DocumentOptions);
        using JsonDocument world = JsonDocument.Parse(worldBytes, DocumentOptions);
        var locations = LoadLocations(world.RootElement);
        var maps = new List<ArenaWorldGraphMapInputV01>();
        var transitions = new List<ArenaWorldGraphTransitionInputV01>();
        // Keys are compared ordinally, so paths that differ only in case or separator style get
        // separate templates and are read twice.
        var templates = new Dictionary<string, PackageTemplate>(StringComparer.Ordinal);
        foreach (JsonElement entry in RequireProperty(catalog.RootElement, "entries").EnumerateArray())
        {
            string mapId = String(entry, "map_id");
            string locationId = String(entry, "location_id");
            string packagePath = String(entry, "package_relative_path");
            string manifestPath = String(entry, "manifest_relative_path");
            string compression = String(entry, "compression");
            // The key joins the three values with newlines, for example "p/a.json.gz",
            // "p/a.manifest.json" and "GZIP_UTF8" become one key, so entries differing in any of
            // them never share a template.
            string templateKey = packagePath + "\n" + manifestPath + "\n" + compression;
            if (!templates.TryGetValue(templateKey, out PackageTemplate? template))
            {
                string packageFile = ResolveOwned(root, packagePath);
                string manifestFile = ResolveOwned(root, manifestPath);
                byte[] storedPackage = File.ReadAllBytes(packageFile);
                string storedPackageHash = Sha256(storedPackage);
                // The stored-file check is optional: an absent, null or empty declared hash skips
                // it, and when present it covers the bytes as stored on disk, before
                // decompression.
                string declaredStoredHash = OptionalString(entry, "stored_package_sha256");
                if (declaredStoredHash.Length > 0 &&
                    !string.Equals(storedPackageHash, declaredStoredHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("WORLD_GRAPH_STORED_PACKAGE_HASH_MISMATCH:" + mapId);
                }
                string packageJson = compression switch
                {
                    "GZIP_UTF8" => DecodeGzip(storedPackage),
                    "NONE_UTF8" => Encoding.UTF8.GetString(storedPackage),
                    _ => throw new InvalidDataException("WORLD_GRAPH_PACKAGE_COMPRESSION_UNSUPPORTED")
                };
                string manifestJson = File.ReadAllText(manifestFile, Encoding.UTF8);
                // Template hashes are taken over the decoded package text and the manifest text,
                // so the later checks compare content hashes and not stored-file hashes.
                template = ParseTemplate(packageJson, manifestJson);
                templates.Add(templateKey, template);
            }
            // A missing or JSON-null materialization sends the entry down the direct branch, where
            // no identifiers are rewritten.
            JsonElement? materialization = NullableProperty(entry, "materialization");
            var replacements = new Dictionary<string, string>(StringComparer.Ordinal);
            // Parent ids and the source MIF name stay empty for direct entries and are set only
            // from a materialization descriptor.
            string parentMap = "", parentLocation = "", sourceMif = "", effectiveHash;
            if (materialization is JsonElement m)
            {
                JsonElement descriptor = RequireProperty(m, "descriptor");
                // Each template id maps to its target id; pairs that are already equal add
                // nothing, and a repeated template id keeps the last target written.
                AddReplacement(replacements, String(descriptor, "template_map_id"), String(descriptor, "target_map_id"));
                AddReplacement(replacements, String(descriptor, "template_location_id"), String(descriptor, "target_location_id"));
                AddReplacement(replacements, String(descriptor, "template_parent_map_id"), String(descriptor, "target_parent_map_id"));
                AddReplacement(replacements, String(descriptor, "template_parent_location_id"), String(descriptor, "target_parent_location_id"));
                parentMap = String(descriptor, "target_parent_map_id");
                parentLocation = String(descriptor, "target_parent_location_id");
                sourceMif = String(descriptor, "source_mif_name");
                string packageHash = String(m, "stored_package_content_sha256");
                string manifestHash = String(m, "stored_manifest_sha256");
                // Materialized entries are checked with the hashes inside the materialization
                // object, not with the entry's own package_sha256 and manifest_sha256.
                if (!string.Equals(template.PackageContentSha256, packageHash, StringComparison.Ordinal) ||
                    !string.Equals(template.ManifestContentSha256, manifestHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("WORLD_GRAPH_TEMPLATE_CONTENT_HASH_MISMATCH:" + mapId);
                }
                // Materialized maps carry this marker in place of a package hash.
                effectiveHash = "MATERIALIZED_AT_RUNTIME";
            }
            else
            {
                // For a direct entry the declared package hash must equal the template's content
                // hash, and that same value is stored as the map's hash.
                effectiveHash = String(entry, "package_sha256");
                if (!string.Equals(template.PackageContentSha256, effectiveHash, StringComparison.Ordinal) ||
                    !string.Equals(template.ManifestContentSha256, String(entry, "manifest_sha256"), StringComparison.Ordinal))
                {
                    throw new InvalidDataException("WORLD_GRAPH_PACKAGE_CONTENT_HASH_MISMATCH:" + mapId);
                }
            }
            // With no replacements, as for direct entries, the template's own ids must already
            // equal the declared map and location ids.
            string effectiveMapId = Replace(template.MapId, replacements);
            string effectiveLocationId = Replace(template.LocationId, replacements);
            if (!string.Equals(effectiveMapId, mapId, StringComparison.Ordinal) ||
                !string.Equals(effectiveLocationId, locationId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("WORLD_GRAPH_MATERIALIZED_IDENTITY_MISMATCH:" + mapId);
            }
            string[] levelIds = template.LevelIds.Select(value => Replace(value, replacements)).ToArray();
            string[] anchors = template.ArrivalAnchorIds.Select(value => Replace(value, replacements)).ToArray();
            string[] declaredLevels = Strings(entry, "level_ids");
            string[] declaredAnchors = Strings(entry, "arrival_anchor_ids");
            // Level ids must match in order, while arrival anchors are compared after sorting, so
            // order is ignored but duplicates still count: ["b","a"] matches ["a","b"] but not
            // ["a","a","b"].
            if (!levelIds.SequenceEqual(declaredLevels, StringComparer.Ordinal) ||
                !anchors.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(
                    declaredAnchors.OrderBy(value => value, StringComparer.Ordinal),
                    StringComparer.Ordinal))
            {
                throw new InvalidDataException("WORLD_GRAPH_CATALOG_LEVEL_OR_ARRIVAL_MISMATCH:" + mapId);
            }
            maps.Add(new ArenaWorldGraphMapInputV01(
                mapId,
                locationId,
                template.MapFamily,
                template.SourceKind,
                levelIds,
                anchors,
                parentMap,
                parentLocation,
                packagePath,
                manifestPath,
                sourceMif,
                effectiveHash,
                "AUTO_ACCEPTED_BOUNDED",
                template.ExceptionCount));
            // Transitions go through the same replacements, so a shared template yields distinct
            // transition ids per materialized map.
            transitions.AddRange(template.Transitions.Select(value => Transform(value, replacements)));
        }
        // The bootstrap package gets no declared-hash check; it has empty parent and MIF fields,
        // bare file names, and its transitions are appended without rewriting.
        PackageTemplate bootstrap = ParseTemplate(bootstrapPackageJson, bootstrapManifestJson);
        maps.Add(new ArenaWorldGraphMapInputV01(
            bootstrap.MapId,
            bootstrap.LocationId,
            bootstrap.MapFamily,
            bootstrap.SourceKind,
            bootstrap.LevelIds,
            bootstrap.ArrivalAnchorIds,
            "",
            "",
            Path.GetFileName(bootstrapPackagePath),
            Path.GetFileName(bootstrapManifestPath),
            "",
            Sha256(bootstrapPackageJson),
            "HUMAN_ACCEPTED_EXACT",
            bootstrap.ExceptionCount));
        transitions.AddRange(bootstrap.Transitions);
        // The bootstrap text hash appears both as the bootstrap map's hash and as the third source
        // hash of the result.
        return new ArenaCompleteWorldGraphInputV01(
            locations,
            maps,
            transitions,
            Sha256(catalogBytes),
            Sha256(worldBytes),
            Sha256(bootstrapPackageJson));
    }

    /// <summary>
    /// Every location must carry all required properties; the required flag is true only for the
    /// exact disposition "source_active_required", and the disposition text is kept alongside it.
    /// </summary>
    private static List<ArenaWorldGraphLocationInputV01> LoadLocations(JsonElement root)
    {
        var values = new List<ArenaWorldGraphLocationInputV01>();
        foreach (JsonElement item in RequireProperty(root, "locations").EnumerateArray())
        {
            string disposition = String(item, "disposition");
            values.Add(new ArenaWorldGraphLocationInputV01(
                String(item, "location_id"),
                String(item, "province_id"),
                Int(item, "province_index"),
                Int(item, "source_slot"),
                OptionalString(item, "source_name"),
                String(item, "location_class"),
                string.Equals(disposition, "source_active_required", StringComparison.Ordinal),
                Bool(item, "initially_revealed"),
                Bool(item, "is_bootstrap_location"),
                String(item, "destination_map_id"),
                String(item, "arrival_anchor_id"),
                disposition));
        }
        return values;
    }

    /// <summary>
    /// The map id comes from the package identity but the location id from the manifest, and every
    /// transition is stamped with the template's map id.
    /// </summary>
    private static PackageTemplate ParseTemplate(string packageJson, string manifestJson)
    {
        using JsonDocument package = JsonDocument.Parse(packageJson, DocumentOptions);
        using JsonDocument manifest = JsonDocument.Parse(manifestJson, DocumentOptions);
        JsonElement identity = RequireProperty(package.RootElement, "identity");
        string mapId = String(identity, "map_id");
        string locationId = String(manifest.RootElement, "location_id");
        var transitions = new List<ArenaWorldGraphTransitionInputV01>();
        foreach (JsonElement value in RequireProperty(package.RootElement, "level_transitions").EnumerateArray())
        {
            transitions.Add(new ArenaWorldGraphTransitionInputV01(
                String(value, "transition_id"),
                mapId,
                String(value, "level_id"),
                Int(value, "x"),
                Int(value, "y"),
                String(value, "kind"),
                String(value, "destination_id"),
                String(value, "source_asset_id"),
                OptionalString(value, "activation_policy"),
                OptionalString(value, "reciprocity_policy"),
                String(value, "authority")));
        }
        return new PackageTemplate(
            Sha256(packageJson),
            Sha256(manifestJson),
            mapId,
            locationId,
            String(identity, "map_family"),
            String(identity, "source_kind"),
            RequireProperty(package.RootElement, "levels").EnumerateArray().Select(value => String(value, "level_id")).ToArray(),
            RequireProperty(package.RootElement, "player_start_anchors").EnumerateArray().Select(value => String(value, "anchor_id")).ToArray(),
            transitions,
            RequireProperty(manifest.RootElement, "exception_dispositions").GetArrayLength());
    }

    /// <summary>
    /// Ids, map, level, destination and authority are rewritten, while coordinates, kind, source
    /// asset and both policies are copied unchanged.
    /// </summary>
    private static ArenaWorldGraphTransitionInputV01 Transform(
        ArenaWorldGraphTransitionInputV01 value,
        IReadOnlyDictionary<string, string> replacements)
    {
        return new ArenaWorldGraphTransitionInputV01(
            Replace(value.TransitionId, replacements),
            Replace(value.MapId, replacements),
            Replace(value.LevelId, replacements),
            value.X,
            value.Y,
            value.Kind,
            Replace(value.DestinationId, replacements),
            value.SourceAssetId,
            value.ActivationPolicy,
            value.ReciprocityPolicy,
            Replace(value.Authority, replacements));
    }

    private static void AddReplacement(Dictionary<string, string> values, string from, string to)
    {
        if (!string.Equals(from, to, StringComparison.Ordinal))
        {
            values[from] = to;
        }
    }

    /// <summary>
    /// Longer keys are applied first, so with "ab"→"x" and "abc"→"y" the value "abcd" becomes "yd",
    /// not "xcd". Each pass works on the previous pass's output, so a target containing another key
    /// can be rewritten again.
    /// </summary>
    private static string Replace(string value, IReadOnlyDictionary<string, string> replacements)
    {
        string result = value;
        foreach ((string from, string to) in replacements.OrderByDescending(v => v.Key.Length))
        {
            result = result.Replace(from, to, StringComparison.Ordinal);
        }
        return result;
    }

    private static string ResolveOwned(string root, string relative)
    {
        // Rooted paths and segments that are empty, "." or ".." are rejected, so "maps//a.json",
        // "/maps/a.json" and "maps/../a.json" all throw.
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(value => value is "" or "." or ".."))
        {
            throw new InvalidDataException("WORLD_GRAPH_STORE_PATH_INVALID:" + relative);
        }
        string result = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Trimming the root's trailing separator before adding one keeps the prefix correct
        // whether or not storeRoot ended with a separator; the comparison is ordinal.
        if (!result.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new InvalidDataException("WORLD_GRAPH_STORE_PATH_ESCAPES_ROOT:" + relative);
        }
        return result;
    }

    private static string DecodeGzip(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, false);
        using var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        // A UTF8Encoding constructed with throwOnInvalidBytes set throws on malformed byte
        // sequences in the decompressed stream.
        using var reader = new StreamReader(gzip, new UTF8Encoding(false, true));
        return reader.ReadToEnd();
    }

    private static JsonElement RequireProperty(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out JsonElement result))
        {
            throw new InvalidDataException("WORLD_GRAPH_JSON_PROPERTY_MISSING:" + name);
        }
        return result;
    }

    /// <summary>
    /// An absent property and an explicit JSON null are treated alike, both returning null.
    /// </summary>
    private static JsonElement? NullableProperty(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out JsonElement result) ||
            result.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return null;
        }
        return result;
    }

    /// <summary>
    /// A missing property or JSON null throws InvalidDataException; a non-string value makes
    /// GetString throw InvalidOperationException instead.
    /// </summary>
    private static string String(JsonElement value, string name)
        => RequireProperty(value, name).GetString() ??
           throw new InvalidDataException("WORLD_GRAPH_JSON_STRING_NULL:" + name);

    /// <summary>
    /// Missing, null and non-string values all come back as an empty string, never null.
    /// </summary>
    private static string OptionalString(JsonElement value, string name)
        => value.TryGetProperty(name, out JsonElement result) && result.ValueKind == JsonValueKind.String
            ? result.GetString() ?? ""
            : "";

    /// <summary>
    /// GetInt32 throws when the value is not a number or does not fit in an int, including
    /// fractional numbers.
    /// </summary>
    private static int Int(JsonElement value, string name) => RequireProperty(value, name).GetInt32();

    /// <summary>
    /// Only a literal true yields true; a missing property, false, or any other kind yields false.
    /// </summary>
    private static bool Bool(JsonElement value, string name)
        => value.TryGetProperty(name, out JsonElement result) && result.ValueKind == JsonValueKind.True;

    /// <summary>
    /// JSON null array items become empty strings, while non-string items make GetString throw.
    /// </summary>
    private static string[] Strings(JsonElement value, string name)
        => RequireProperty(value, name).EnumerateArray().Select(item => item.GetString() ?? "").ToArray();

    /// <summary>
    /// Lowercasing keeps these digests ordinal-comparable with the lowercase hex hashes the catalog
    /// declares.
    /// </summary>
    private static string Sha256(byte[] value) => Hashing.Sha256Hex(value).ToLowerInvariant();

    private static string Sha256(string value) => Sha256(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Holds one parsed package and manifest pair with its content hashes, cached per template key
    /// and shared by every catalog entry that uses it.
    /// </summary>
    private sealed record PackageTemplate(
        string PackageContentSha256,
        string ManifestContentSha256,
        string MapId,
        string LocationId,
        string MapFamily,
        string SourceKind,
        IReadOnlyList<string> LevelIds,
        IReadOnlyList<string> ArrivalAnchorIds,
        IReadOnlyList<ArenaWorldGraphTransitionInputV01> Transitions,
        int ExceptionCount);
}
