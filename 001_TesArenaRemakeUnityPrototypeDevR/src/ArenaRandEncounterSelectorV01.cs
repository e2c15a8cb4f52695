using System;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Picks the encounter row of one roll: the table's level selectors list candidate rows, one
    /// slot is drawn from the source stream and its row becomes the encounter.
    /// Plain choice: the slot is a uniform draw; with the special level floor enabled the draw is
    /// taken no lower than the player's level band (one slot per five levels).
    /// </summary>
    public static class ArenaRandEncounterSelectorV01
    {
        public static ArenaRandEncounterSelectionV01 Select(
            ArenaSourceEncounterRegistryV02 registry,
            int encounterTableIndex,
            int playerStoredLevel,
            bool specialLevelFloorEnabled,
            ArenaRandEncounterRngV01 rng)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            if (encounterTableIndex < 0 || encounterTableIndex >= registry.EncounterTableLevelSelectors.Length)
                throw new ArgumentOutOfRangeException(nameof(encounterTableIndex));
            int[] selectors = registry.EncounterTableLevelSelectors[encounterTableIndex];
            if (selectors == null || selectors.Length == 0) throw new InvalidOperationException("RAND_ENCOUNTER_TABLE_EMPTY:" + encounterTableIndex);
            uint prestate = rng.State;
            int slot = rng.NextUInt16() % selectors.Length;
            if (specialLevelFloorEnabled)
                slot = Math.Max(slot, Math.Min(selectors.Length - 1, Math.Max(0, playerStoredLevel) / 5));
            int row = selectors[slot];
            if (row < 0 || row >= registry.Records.Length) throw new InvalidOperationException("RAND_ENCOUNTER_SELECTOR_ROW_INVALID:" + row);
            return new ArenaRandEncounterSelectionV01(encounterTableIndex, slot, registry.Records[row], prestate, rng.State);
        }
    }
}
