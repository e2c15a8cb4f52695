namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaHumanoidCombatProfileV01
    {
    }
}
