/*
 * Names five attack directions; CenterOrThrust is zero and the default.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public enum ArenaAttackIntent
{
    CenterOrThrust,
    LeftToRight,
    RightToLeft,
    HighToLow,
    LowToHigh
}
