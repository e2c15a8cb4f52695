using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Saves and loads the global RPG state as snake_case JSON with enums as names, like the
    /// starting-dungeon save beside it. Load(Save(state)) gives a detached copy of the state.
    /// </summary>
    public static class ArenaGlobalRpgPersistenceV01
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Save(ArenaGlobalRpgStateV01 state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            return JsonSerializer.Serialize(state, Options);
        }

        public static ArenaGlobalRpgStateV01 Load(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("GLOBAL_RPG_SAVE_EMPTY");
            ArenaGlobalRpgStateV01 state;
            try
            {
                state = JsonSerializer.Deserialize<ArenaGlobalRpgStateV01>(json, Options);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("GLOBAL_RPG_SAVE_INVALID", exception);
            }
            return state ?? throw new InvalidDataException("GLOBAL_RPG_SAVE_INVALID");
        }
    }
}
