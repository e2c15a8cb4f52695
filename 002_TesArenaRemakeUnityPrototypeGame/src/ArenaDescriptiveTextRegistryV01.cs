/*
 * Holds the validated descriptive-text definitions of each map, keyed by ordinal map id, and
 * answers cell lookups through At. Load fills every map at the start from one registry document
 * and gives no resolver. CreateOnDemand starts empty, and Map asks the resolver for a map's JSON
 * on the first lookup, then caches the result. Both paths pass each map through Validate, so a
 * text without content or an incomplete riddle throws InvalidDataException and is not stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The non-quest descriptive texts of the maps (signs, inscriptions, riddles), by map, level and
/// cell. Load reads every map from ARENA_NONQUEST_DESCRIPTIVE_TEXT_REGISTRY_V01.json
/// ({"maps": [{"map_id", "entries": [...]}]}); CreateOnDemand reads one map's JSON the first
/// time the map is asked for (null JSON: the map has no texts).
/// </summary>
public sealed class ArenaDescriptiveTextRegistryV01
{
    /// <summary>
    /// Mutable JSON shape of one text; properties absent from the JSON keep their defaults (empty
    /// strings and lists, zero, false).
    /// </summary>
    public sealed class Definition
    {
        [JsonPropertyName("event_id")] public string EventId { get; set; } = "";
        [JsonPropertyName("level_id")] public string LevelId { get; set; } = "";
        [JsonPropertyName("x")] public int X { get; set; }
        [JsonPropertyName("y")] public int Y { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("riddle")] public bool Riddle { get; set; }
        [JsonPropertyName("answers")] public List<string> Answers { get; set; } = new();
        [JsonPropertyName("correct_response")] public string CorrectResponse { get; set; } = "";
        [JsonPropertyName("wrong_response")] public string WrongResponse { get; set; } = "";
        [JsonPropertyName("correct_door_ids")] public List<string> CorrectDoorIds { get; set; } = new();
        [JsonPropertyName("wrong_door_ids")] public List<string> WrongDoorIds { get; set; } = new();

        /// <summary>
        /// Turns null strings and lists, which explicit JSON nulls can produce, into empty ones,
        /// and copies the door lists into new arrays, so the entry never shares the definition's
        /// lists.
        /// </summary>
        public ArenaDescriptiveTextEntryV01 ToEntry() =>
            new ArenaDescriptiveTextEntryV01(EventId ?? "", Text ?? "",
                (CorrectDoorIds ?? new List<string>()).ToArray(), (WrongDoorIds ?? new List<string>()).ToArray());
    }

    public sealed class MapDocument
    {
        [JsonPropertyName("map_id")] public string MapId { get; set; } = "";
        [JsonPropertyName("entries")] public List<Definition> Entries { get; set; } = new();
    }

    private sealed class RegistryDocument
    {
        [JsonPropertyName("maps")] public List<MapDocument> Maps { get; set; } = new();
    }

    /// <summary>
    /// Validated entries per map id, compared ordinally; on-demand lookups add to it, including
    /// maps that resolved to no texts, so a resolved map is not fetched again.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<Definition>> maps = new(StringComparer.Ordinal);
    private readonly Func<string, string> mapJsonResolver;

    private ArenaDescriptiveTextRegistryV01(Func<string, string> mapJsonResolver)
    {
        this.mapJsonResolver = mapJsonResolver;
    }

    public static ArenaDescriptiveTextRegistryV01 Load(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("DESCRIPTIVE_TEXT_REGISTRY_EMPTY");
        var document = JsonSerializer.Deserialize<RegistryDocument>(json)
            ?? throw new InvalidDataException("DESCRIPTIVE_TEXT_REGISTRY_EMPTY");
        // With no resolver, Map answers an id missing from the file with an empty list.
        var registry = new ArenaDescriptiveTextRegistryV01(null);
        foreach (var map in document.Maps ?? new List<MapDocument>())
        {
            if (map == null || string.IsNullOrWhiteSpace(map.MapId))
                throw new InvalidDataException("DESCRIPTIVE_TEXT_MAP_ID_MISSING");
            // TryAdd rejects a second map with the same id rather than merging or replacing it.
            if (!registry.maps.TryAdd(map.MapId, Validate(map)))
                throw new InvalidDataException("DESCRIPTIVE_TEXT_MAP_DUPLICATE:" + map.MapId);
        }
        return registry;
    }

    public static ArenaDescriptiveTextRegistryV01 CreateOnDemand(Func<string, string> mapJsonResolver) =>
        new(mapJsonResolver ?? throw new ArgumentNullException(nameof(mapJsonResolver)));

    /// <summary>The texts of one cell, in registry order.</summary>
    public IReadOnlyList<Definition> At(string mapId, string levelId, int x, int y) =>
        Map(mapId).Where(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal)
            && value.X == x && value.Y == y).ToArray();

    private IReadOnlyList<Definition> Map(string mapId)
    {
        // A null id is looked up, and cached, as the empty string.
        mapId ??= "";
        if (maps.TryGetValue(mapId, out var entries)) return entries;
        if (mapJsonResolver == null) return Array.Empty<Definition>();
        string json = mapJsonResolver(mapId);
        entries = string.IsNullOrWhiteSpace(json)
            ? Array.Empty<Definition>()
            : Validate(JsonSerializer.Deserialize<MapDocument>(json)
                ?? throw new InvalidDataException("DESCRIPTIVE_TEXT_MAP_EMPTY:" + mapId));
        // Reached only after parsing and validation succeed; a resolver result that throws is not
        // cached and is requested again on the next lookup.
        maps[mapId] = entries;
        return entries;
    }

    private static IReadOnlyList<Definition> Validate(MapDocument map)
    {
        // Entries are copied into an array, so later changes to the document's list do not reach
        // the registry.
        var entries = (map.Entries ?? new List<Definition>()).ToArray();
        foreach (var entry in entries)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Text))
                throw new InvalidDataException("DESCRIPTIVE_TEXT_ENTRY_TEXT_MISSING:" + map.MapId);
            // A riddle needs an event id, which the runtime uses as its key for answers and
            // consumption, and at least one answer.
            if (entry.Riddle && (string.IsNullOrWhiteSpace(entry.EventId) || entry.Answers == null || entry.Answers.Count == 0))
                throw new InvalidDataException("DESCRIPTIVE_TEXT_RIDDLE_INCOMPLETE:" + map.MapId + ":" + entry.EventId);
        }
        return entries;
    }
}
