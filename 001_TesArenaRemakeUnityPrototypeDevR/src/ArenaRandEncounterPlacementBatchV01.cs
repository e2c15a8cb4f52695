namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaRandEncounterPlacementBatchV01
    {
    }
}
