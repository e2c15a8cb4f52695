namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaAutomapAnnotationV01
    {
    }
}
