namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCinematicQueueEntryV01
    {
    }
}
