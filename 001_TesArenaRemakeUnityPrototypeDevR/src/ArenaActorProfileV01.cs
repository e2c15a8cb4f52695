namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaActorProfileV01
    {
    }
}
