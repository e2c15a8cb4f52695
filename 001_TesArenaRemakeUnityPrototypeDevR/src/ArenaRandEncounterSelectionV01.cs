using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The encounter row a roll picked: the table and level-selector slot it came from and the
    /// encounter definition (creature, level, how many).
    /// </summary>
    public sealed record ArenaRandEncounterSelectionV01(
        int EncounterTableIndex,
        int SelectorSlotIndex,
        ArenaSourceEncounterDefinitionV02 Definition,
        uint RngPrestate,
        uint RngPoststate);
}
