namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaWorldClockProjectionV02
    {
    }
}
