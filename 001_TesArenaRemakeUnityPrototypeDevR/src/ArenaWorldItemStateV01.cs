namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaWorldItemStateV01
    {
    }
}
