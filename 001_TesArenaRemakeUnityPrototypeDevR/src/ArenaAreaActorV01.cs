namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaAreaActorV01
    {
    }
}
