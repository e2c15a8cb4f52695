namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaEnemyAttackDefenseV01
    {
    }
}
