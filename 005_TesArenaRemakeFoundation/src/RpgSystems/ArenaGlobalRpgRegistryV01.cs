using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The RPG tables the rules read: attributes, races, classes, effects and their compatibility,
/// spells, artifacts, weapons, shields, qualities and magic item effect rows. The registry is one
/// JSON document (snake_case names, enum values by name) named RegistryFileName in the registry
/// folder. Lookups match original ids and throw for an unknown id.
/// </summary>
public sealed class ArenaGlobalRpgRegistryV01
{
    public const string RegistryFileName = "ARENA_GLOBAL_RPG_REGISTRY_V01.json";

    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() }
    };

    public string SchemaId { get; set; } = "";
    public List<string> Attributes { get; set; } = new();
    public List<ArenaRaceDefinitionV01> Races { get; set; } = new();
    public List<ArenaClassDefinitionV01> Classes { get; set; } = new();
    public List<ArenaEffectDefinitionV01> Effects { get; set; } = new();
    public Dictionary<byte, HashSet<byte>> EffectCompatibility { get; set; } = new();
    public List<ArenaSpellDefinitionV01> Spells { get; set; } = new();
    public List<ArenaArtifactDefinitionV01> Artifacts { get; set; } = new();
    public List<ArenaWeaponDefinitionV01> Weapons { get; set; } = new();
    public List<ArenaShieldDefinitionV01> Shields { get; set; } = new();
    public List<ArenaQualityDefinitionV01> Qualities { get; set; } = new();
    public List<ArenaMagicEffectRowDefinitionV01> MagicEffectRows { get; set; } = new();

    /// <summary>
    /// Reads the registry from the folder that holds RegistryFileName.
    /// </summary>
    public static ArenaGlobalRpgRegistryV01 Load(string root)
    {
        return Parse(File.ReadAllText(Path.Combine(root, RegistryFileName)));
    }

    /// <summary>
    /// Reads the registry from the file the content authority hands out for RegistryFileName.
    /// </summary>
    public static ArenaGlobalRpgRegistryV01 LoadFromAuthenticatedArtifacts(Func<string, string> resolveArtifactPath)
    {
        if (resolveArtifactPath == null) throw new ArgumentNullException(nameof(resolveArtifactPath));
        return Parse(File.ReadAllText(resolveArtifactPath(RegistryFileName)));
    }

    /// <summary>
    /// Parses the registry JSON and checks that every table is present and that original ids are
    /// unique within their table.
    /// </summary>
    public static ArenaGlobalRpgRegistryV01 Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("GLOBAL_RPG_REGISTRY_EMPTY");
        var registry = JsonSerializer.Deserialize<ArenaGlobalRpgRegistryV01>(json, ReadOptions)
            ?? throw new InvalidDataException("GLOBAL_RPG_REGISTRY_EMPTY");
        if (registry.Attributes is null || registry.Races is null || registry.Classes is null || registry.Effects is null || registry.EffectCompatibility is null
            || registry.Spells is null || registry.Artifacts is null || registry.Weapons is null || registry.Shields is null || registry.Qualities is null || registry.MagicEffectRows is null)
            throw new InvalidDataException("GLOBAL_RPG_REGISTRY_TABLE_MISSING");
        if (!Unique(registry.Races.Select(value => value.OriginalId)) || !Unique(registry.Classes.Select(value => value.OriginalId))
            || !Unique(registry.Effects.Select(value => (int)value.OriginalId)) || !Unique(registry.Spells.Select(value => (int)value.OriginalId))
            || !Unique(registry.Artifacts.Select(value => (int)value.ArtifactId)) || !Unique(registry.Qualities.Select(value => (int)value.OriginalId))
            || registry.Attributes.Distinct(StringComparer.Ordinal).Count() != registry.Attributes.Count)
            throw new InvalidDataException("GLOBAL_RPG_REGISTRY_DUPLICATE_ID");
        return registry;
    }

    public ArenaRaceDefinitionV01 Race(int originalId) => Require(Races, value => value.OriginalId == originalId, "RACE", originalId);
    public ArenaClassDefinitionV01 Class(int originalId) => Require(Classes, value => value.OriginalId == originalId, "CLASS", originalId);
    public ArenaEffectDefinitionV01 Effect(int originalId) => Require(Effects, value => value.OriginalId == originalId, "EFFECT", originalId);
    public ArenaSpellDefinitionV01 Spell(int originalId) => Require(Spells, value => value.OriginalId == originalId, "SPELL", originalId);
    public ArenaArtifactDefinitionV01 Artifact(int artifactId) => Require(Artifacts, value => value.ArtifactId == artifactId, "ARTIFACT", artifactId);
    public ArenaQualityDefinitionV01 Quality(int originalId) => Require(Qualities, value => value.OriginalId == originalId, "QUALITY", originalId);

    private static T Require<T>(IEnumerable<T> values, Func<T, bool> match, string table, int id) where T : class
    {
        return values.SingleOrDefault(match) ?? throw new InvalidOperationException("GLOBAL_RPG_" + table + "_NOT_FOUND:" + id);
    }

    private static bool Unique(IEnumerable<int> ids)
    {
        var list = ids.ToList();
        return list.Distinct().Count() == list.Count;
    }
}
