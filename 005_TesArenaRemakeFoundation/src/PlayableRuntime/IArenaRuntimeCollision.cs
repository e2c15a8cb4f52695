/*
 * Declares grid queries for blocking, doors and line of effect, plus door opening outcomes.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public interface IArenaRuntimeCollision
{
    bool Blocks(ArenaPoint2 point);
    bool IsDoor(ArenaPoint2 point);
    /// <summary>
    /// Returns nothing, so a caller learns no outcome from this call itself.
    /// </summary>
    void RequestDoorOpen(ArenaPoint2 point);
    bool HasLineOfEffect(ArenaPoint2 source, ArenaPoint2 target);
}

public enum ArenaDoorOpenOutcomeKindV01
{
    Opened,
    KeyRequired,
    OrdinaryLocked,
    SourceSpecialLocked,
    MissingKey,
    SourceSpecialLockUnresolved,
}
