using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// What one AI tick asked for: whether the actor moved and to where (Arena units), whether an
    /// attack landed this tick with its raw damage, and the spell cast (negative for none).
    /// </summary>
    public sealed record ArenaEnemyAiTickV01(bool Moved, ArenaPoint2 Position, bool Impact, int RawDamage, int SpellId);
}
