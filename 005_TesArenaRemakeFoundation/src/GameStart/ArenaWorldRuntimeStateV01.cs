using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The saved state of the world's maps: every visited map's persistent state by map id, which map,
/// location, level and arrival anchor are current, the lifecycle of the current map and the
/// return context stored for each destination map.
/// </summary>
public sealed class ArenaWorldRuntimeStateV01
{
    public const string CurrentSchemaId = "ARENA_WORLD_RUNTIME_STATE_V01";

    public string SchemaId { get; set; } = CurrentSchemaId;
    public Dictionary<string, ArenaPersistentMapStateV01> Maps { get; set; } = new(StringComparer.Ordinal);
    public string CurrentMapId { get; set; } = "";
    public string CurrentLocationId { get; set; } = "";
    public string CurrentLevelId { get; set; } = "";
    public string CurrentArrivalAnchorId { get; set; } = "";
    public long LoadSequence { get; set; }
    public ArenaProductionMapLifecycleV01 Lifecycle { get; set; }
    public Dictionary<string, ArenaMapReturnContextV01> ReturnContextByDestinationMapId { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The state of the current map; throws when no map is current or its state is missing.
    /// </summary>
    public ArenaPersistentMapStateV01 RequireCurrent()
    {
        if (string.IsNullOrWhiteSpace(CurrentMapId) || Maps is null || !Maps.TryGetValue(CurrentMapId, out var state) || state is null)
            throw new InvalidOperationException("WORLD_RUNTIME_CURRENT_MAP_MISSING");
        return state;
    }

    /// <summary>
    /// Checks the schema, that every map state is stored under its own map id and passes its own
    /// validation, and that a current map, when set, has a stored state.
    /// </summary>
    public void Validate()
    {
        if (!string.Equals(SchemaId, CurrentSchemaId, StringComparison.Ordinal))
            throw new InvalidDataException("WORLD_RUNTIME_SCHEMA_INVALID");
        if (Maps is null || ReturnContextByDestinationMapId is null || LoadSequence < 0)
            throw new InvalidDataException("WORLD_RUNTIME_STATE_INVALID");
        foreach (var pair in Maps)
        {
            if (pair.Value is null || !string.Equals(pair.Key, pair.Value.MapId, StringComparison.Ordinal))
                throw new InvalidDataException("WORLD_RUNTIME_MAP_KEY_MISMATCH");
            pair.Value.ValidateStoredState();
        }

        if (!string.IsNullOrEmpty(CurrentMapId) && !Maps.ContainsKey(CurrentMapId))
            throw new InvalidDataException("WORLD_RUNTIME_CURRENT_MAP_MISSING");
    }
}
