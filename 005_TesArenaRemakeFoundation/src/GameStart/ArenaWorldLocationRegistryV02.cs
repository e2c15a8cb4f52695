using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The world's provinces and locations as the canonical registry JSON lists them (snake_case
/// names, enum values by name). Lookups match ids ordinally and throw for an unknown id.
/// </summary>
public sealed class ArenaWorldLocationRegistryV02
{
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() }
    };

    public string SchemaId { get; set; } = "";
    public List<ArenaProvinceDefinitionV01> Provinces { get; set; } = new();
    public List<ArenaWorldLocationDefinitionV02> Locations { get; set; } = new();

    /// <summary>
    /// Reads the registry and checks that province and location ids are present and unique and
    /// that every location names a known province.
    /// </summary>
    public static ArenaWorldLocationRegistryV02 LoadCanonical(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("WORLD_LOCATION_REGISTRY_JSON_EMPTY");
        var registry = JsonSerializer.Deserialize<ArenaWorldLocationRegistryV02>(json, ReadOptions)
            ?? throw new InvalidDataException("WORLD_LOCATION_REGISTRY_JSON_NULL");
        if (registry.Provinces is null || registry.Locations is null) throw new InvalidDataException("WORLD_LOCATION_REGISTRY_INCOMPLETE");
        if (registry.Provinces.Any(value => string.IsNullOrWhiteSpace(value.ProvinceId))
            || registry.Provinces.Select(value => value.ProvinceId).Distinct(StringComparer.Ordinal).Count() != registry.Provinces.Count)
            throw new InvalidDataException("WORLD_LOCATION_REGISTRY_PROVINCE_INVALID");
        var provinceIds = new HashSet<string>(registry.Provinces.Select(value => value.ProvinceId), StringComparer.Ordinal);
        if (registry.Locations.Any(value => string.IsNullOrWhiteSpace(value.LocationId) || !provinceIds.Contains(value.ProvinceId))
            || registry.Locations.Select(value => value.LocationId).Distinct(StringComparer.Ordinal).Count() != registry.Locations.Count)
            throw new InvalidDataException("WORLD_LOCATION_REGISTRY_LOCATION_INVALID");
        return registry;
    }

    public ArenaWorldLocationDefinitionV02 Require(string locationId)
    {
        return Locations.SingleOrDefault(value => string.Equals(value.LocationId, locationId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("WORLD_LOCATION_NOT_FOUND:" + locationId);
    }

    public ArenaProvinceDefinitionV01 RequireProvince(string provinceId)
    {
        return Provinces.SingleOrDefault(value => string.Equals(value.ProvinceId, provinceId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("WORLD_PROVINCE_NOT_FOUND:" + provinceId);
    }

    /// <summary>
    /// The active locations of a province that the player has revealed and whose name contains the
    /// text (ignoring case; blank text matches all), in source slot order.
    /// </summary>
    public ArenaWorldLocationDefinitionV02[] Search(string provinceId, string text, IEnumerable<string> revealedLocationIds)
    {
        var revealed = new HashSet<string>(revealedLocationIds ?? Array.Empty<string>(), StringComparer.Ordinal);
        string needle = (text ?? "").Trim();
        return Locations
            .Where(value => string.Equals(value.ProvinceId, provinceId, StringComparison.Ordinal)
                && value.Active
                && revealed.Contains(value.LocationId)
                && (needle.Length == 0
                    || (value.DisplayName ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase)
                    || (value.SourceName ?? "").Contains(needle, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(value => value.SourceSlot)
            .ToArray();
    }
}
