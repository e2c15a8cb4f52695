using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.PlayableRuntime
{
    /// <summary>
    /// Saves and loads the starting-dungeon state as snake_case JSON. A production save refuses a
    /// state that still carries the review-only loadout or a noncanonical temporary character, so
    /// review material never reaches a game save; review saves (production false) take any state.
    /// </summary>
    public static class ArenaStartingDungeonPersistenceV01
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Save(ArenaStartingDungeonStateV01 state, bool production = true)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (production && (state.ReviewOnlyLoadoutEnabled
                || (state.Player != null && state.Player.NoncanonicalTemporaryCharacter)))
            {
                throw new InvalidOperationException("STARTING_DUNGEON_PRODUCTION_SAVE_LEAK");
            }
            return JsonSerializer.Serialize(state, Options);
        }

        public static ArenaStartingDungeonStateV01 Load(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("STARTING_DUNGEON_SAVE_EMPTY");
            ArenaStartingDungeonStateV01 state;
            try
            {
                state = JsonSerializer.Deserialize<ArenaStartingDungeonStateV01>(json, Options);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("STARTING_DUNGEON_SAVE_INVALID", exception);
            }
            return state ?? throw new InvalidDataException("STARTING_DUNGEON_SAVE_INVALID");
        }

        /// <summary>
        /// Moves the loot provenance of the state's current generation onto a new game session
        /// and map generation. It runs while state.ItemRuntime still holds the previous ids: only
        /// records written under those ids are rebound, and records of other generations keep
        /// theirs.
        /// </summary>
        public static void RebindLootProvenance(
            ArenaStartingDungeonStateV01 state,
            long gameSessionGenerationId,
            long mapGenerationId)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (state.ItemRuntime == null) return;
            long previousSession = state.ItemRuntime.GameSessionGenerationId;
            long previousMap = state.ItemRuntime.MapGenerationId;
            foreach (ArenaLootGenerationProvenanceV02 record in state.LootGenerationProvenance
                         .Where(value => value.GameSessionGenerationId == previousSession
                             && value.MapGenerationId == previousMap))
            {
                record.GameSessionGenerationId = gameSessionGenerationId;
                record.MapGenerationId = mapGenerationId;
            }
        }
    }
}
