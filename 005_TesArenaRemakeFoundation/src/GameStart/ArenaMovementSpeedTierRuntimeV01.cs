using System.IO;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Movement speed tiers run from 1 (slowest) to 8 (fastest). The wheel steps one tier at a time
/// and stops at either end; the invert flag swaps which direction is up.
/// </summary>
public static class ArenaMovementSpeedTierRuntimeV01
{
    public const int MinimumTier = 1;
    public const int MaximumTier = 8;

    public static int Increase(int tier, bool invert) => Step(tier, invert ? -1 : 1);

    public static int Decrease(int tier, bool invert) => Step(tier, invert ? 1 : -1);

    public static void Validate(int tier)
    {
        if (tier is < MinimumTier or > MaximumTier)
        {
            throw new InvalidDataException("Movement speed tier is outside the supported range.");
        }
    }

    private static int Step(int tier, int delta)
    {
        Validate(tier);
        int next = tier + delta;
        return next < MinimumTier ? MinimumTier : next > MaximumTier ? MaximumTier : next;
    }
}
