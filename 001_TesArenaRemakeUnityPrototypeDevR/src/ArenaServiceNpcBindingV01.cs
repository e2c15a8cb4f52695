namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaServiceNpcBindingV01
    {
    }
}
