using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Converts between the swing families and the older five attack intents, and gives each swing
/// family its weapon animation frames: the six swings take five frames each in declaration order
/// (frames 0-29), before the draw frames 30-32.
/// </summary>
public static class ArenaAttackFamilyRegistryV02
{
    private const int FramesPerSwing = 5;

    public static (ArenaAttackFamilyV02 Family, int SourceFirstFrame, int SourceFrameCount) Require(ArenaAttackFamilyV02 family)
    {
        switch (family)
        {
            case ArenaAttackFamilyV02.HorizontalLeft:
            case ArenaAttackFamilyV02.HorizontalRight:
            case ArenaAttackFamilyV02.DiagonalDownLeft:
            case ArenaAttackFamilyV02.DiagonalDownRight:
            case ArenaAttackFamilyV02.VerticalChop:
            case ArenaAttackFamilyV02.ForwardThrust:
                return (family, (int)family * FramesPerSwing, FramesPerSwing);
            default:
                throw new ArgumentOutOfRangeException(nameof(family), family, "ATTACK_FAMILY_HAS_NO_SWING_FRAMES");
        }
    }

    /// <summary>
    /// A drag to the left is RightToLeft; diagonals and the chop come down, so they are
    /// HighToLow; the thrust and every non-swing family count as CenterOrThrust.
    /// </summary>
    public static ArenaAttackIntent ToLegacy(ArenaAttackFamilyV02 family)
    {
        return family switch
        {
            ArenaAttackFamilyV02.HorizontalLeft => ArenaAttackIntent.RightToLeft,
            ArenaAttackFamilyV02.HorizontalRight => ArenaAttackIntent.LeftToRight,
            ArenaAttackFamilyV02.DiagonalDownLeft => ArenaAttackIntent.HighToLow,
            ArenaAttackFamilyV02.DiagonalDownRight => ArenaAttackIntent.HighToLow,
            ArenaAttackFamilyV02.VerticalChop => ArenaAttackIntent.HighToLow,
            _ => ArenaAttackIntent.CenterOrThrust,
        };
    }

    /// <summary>
    /// An upward stroke is a thrust, as ClassicAttackFamily decodes a mostly vertical upward drag.
    /// </summary>
    public static ArenaAttackFamilyV02 FromLegacy(ArenaAttackIntent intent)
    {
        return intent switch
        {
            ArenaAttackIntent.LeftToRight => ArenaAttackFamilyV02.HorizontalRight,
            ArenaAttackIntent.RightToLeft => ArenaAttackFamilyV02.HorizontalLeft,
            ArenaAttackIntent.HighToLow => ArenaAttackFamilyV02.VerticalChop,
            _ => ArenaAttackFamilyV02.ForwardThrust,
        };
    }
}
