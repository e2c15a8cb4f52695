/*
 * Holds the encounter authority package: per-table level selectors and encounter rows, with
 * lookups that check their indices and throw on bad input rather than return a default.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.Population
{
    public sealed record ArenaRandEncounterRowV01(int OriginalRowIndex, int Count, int EntityId, int Level);

    public sealed class ArenaRandEncounterAuthorityPackageV01
    {
        public string SchemaId { get; init; } = "ARENA_RAND_DAT_AUTHORITY_V01";
        public string SourceSha256 { get; init; } = "";
        public string LevelSelectorSha256 { get; init; } = "";
        public string EncounterRowsSha256 { get; init; } = "";
        public string Disposition { get; init; } = "ENCOUNTER_POPULATION_AUTHORITY_NOT_ITEM_LOOT";
        public int[][] EncounterTableLevelSelectors { get; init; } = Array.Empty<int[]>();
        public ArenaRandEncounterRowV01[] EncounterRows { get; init; } = Array.Empty<ArenaRandEncounterRowV01>();

        /// <summary>
        /// Checks the table index, then the slot index against that table's own length, because
        /// selector tables can be ragged.
        /// </summary>
        public int LevelSelectorAt(int tableIndex, int slotIndex)
        {
            if (tableIndex < 0 || tableIndex >= EncounterTableLevelSelectors.Length) throw new ArgumentOutOfRangeException(nameof(tableIndex));
            if (slotIndex < 0 || slotIndex >= EncounterTableLevelSelectors[tableIndex].Length) throw new ArgumentOutOfRangeException(nameof(slotIndex));
            return EncounterTableLevelSelectors[tableIndex][slotIndex];
        }

        /// <summary>
        /// Returned indices are positions within the chosen table's selector array, not
        /// EncounterRows entries. Example: selectors [3,5,3,3] and level 3 give [0,2]. If only one
        /// slot matches, the method throws, and the message ends with the match count 1.
        /// </summary>
        public int[] FindFirstTwoRowIndices(int tableIndex, int desiredLevel)
        {
            if (tableIndex < 0 || tableIndex >= EncounterTableLevelSelectors.Length) throw new ArgumentOutOfRangeException(nameof(tableIndex));
            var matches = EncounterTableLevelSelectors[tableIndex]
                .Select((level, rowIndex) => (Level: level, RowIndex: rowIndex))
                .Where(value => value.Level == desiredLevel)
                .Take(2)
                .Select(value => value.RowIndex)
                .ToArray();
            return matches.Length == 2
                ? matches
                : throw new InvalidOperationException($"RAND_DAT_LEVEL_SELECTOR_REQUIRES_TWO_ROWS:{tableIndex}:{desiredLevel}:{matches.Length}");
        }
    }
}
