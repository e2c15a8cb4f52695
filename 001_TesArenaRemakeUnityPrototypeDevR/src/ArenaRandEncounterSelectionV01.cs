namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaRandEncounterSelectionV01
    {
    }
}
