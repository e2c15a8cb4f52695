/*
 * Names attack families; None is 7, so an unset value reads as HorizontalLeft, not None.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public enum ArenaAttackFamilyV02
{
    HorizontalLeft,
    HorizontalRight,
    DiagonalDownLeft,
    DiagonalDownRight,
    VerticalChop,
    ForwardThrust,
    Block,
    None,
    RangedPull,
    RangedRelease,
    Slash,
    Thrust,
    Unarmed,
    Whip,
    Wake,
    Kick,
    TwoHandedSmash,
    ShortReach,
    Ranged,
    OneHandedSlash,
    MarksmanLongRangeWeapon,
    FullReleaseBash,
    /// <summary>
    /// Chop (22) differs from VerticalChop (4), and Thrust (11) from ForwardThrust (5).
    /// </summary>
    Chop,
}
