namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaInventoryStackV01
    {
    }
}
