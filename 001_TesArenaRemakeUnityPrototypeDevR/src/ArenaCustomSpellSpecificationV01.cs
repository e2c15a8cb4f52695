namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCustomSpellSpecificationV01
    {
    }
}
