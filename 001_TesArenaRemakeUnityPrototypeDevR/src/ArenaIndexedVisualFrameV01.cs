namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaIndexedVisualFrameV01
    {
    }
}
