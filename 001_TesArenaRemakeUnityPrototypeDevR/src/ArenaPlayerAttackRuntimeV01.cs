namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaPlayerAttackRuntimeV01
    {
    }
}
