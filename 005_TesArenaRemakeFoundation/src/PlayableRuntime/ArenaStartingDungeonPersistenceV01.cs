using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.PlayableRuntime
{
    /// <summary>
    /// Saves and loads the starting-dungeon state as snake_case JSON: an envelope holding the
    /// persistence schema id and the state. A production save refuses a state that still carries
    /// review material (the review-only loadout, a noncanonical temporary character or review-only
    /// inventory), so it never reaches a game save; a review save (production false) takes any
    /// state. Load accepts only the schema id this class writes.
    /// </summary>
    public static class ArenaStartingDungeonPersistenceV01
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private sealed class Envelope
        {
            public string Schema { get; set; } = "";
            public ArenaStartingDungeonStateV01 State { get; set; }
        }

        public static string Save(ArenaStartingDungeonStateV01 state, bool production = true)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (production && (state.ReviewOnlyLoadoutEnabled
                || (state.Player != null
                    && (state.Player.NoncanonicalTemporaryCharacter || state.Player.HasProductionSaveLeak()))))
            {
                throw new InvalidOperationException("STARTING_DUNGEON_PRODUCTION_SAVE_LEAK");
            }
            return JsonSerializer.Serialize(
                new Envelope { Schema = ArenaPlayableRuntimeAuthority.Schema, State = state },
                Options);
        }

        public static ArenaStartingDungeonStateV01 Load(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new InvalidDataException("STARTING_DUNGEON_SAVE_EMPTY");
            Envelope envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<Envelope>(json, Options);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("STARTING_DUNGEON_SAVE_INVALID", exception);
            }
            if (envelope == null || envelope.State == null
                || !string.Equals(envelope.Schema, ArenaPlayableRuntimeAuthority.Schema, StringComparison.Ordinal))
            {
                throw new InvalidDataException("STARTING_DUNGEON_SAVE_INVALID");
            }
            return envelope.State;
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
