namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaEnvironmentalDamageResultV02
    {
    }
}
