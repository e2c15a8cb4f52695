namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCreatureCombatAuthorityV01
    {
    }
}
