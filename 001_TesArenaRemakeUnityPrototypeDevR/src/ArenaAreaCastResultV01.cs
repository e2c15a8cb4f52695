namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaAreaCastResultV01
    {
    }
}
