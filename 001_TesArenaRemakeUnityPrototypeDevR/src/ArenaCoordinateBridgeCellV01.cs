namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCoordinateBridgeCellV01
    {
    }
}
