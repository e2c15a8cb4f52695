using System;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Shared RPG arithmetic. Attributes are stored encoded on a 0-256 scale for 0-100 percent, and
/// both conversions round to nearest like the thieving skill does: percent = (encoded * 100 +
/// 128) / 256 and encoded = (percent * 256 + 50) / 100. Every percent survives the round trip,
/// and 100 percent encodes to 256, above a byte. Levels are
/// the stored (zero-based) level: the first advance needs the class's threshold seed in
/// experience, and each later one twice the one before.
/// </summary>
public static class ArenaGlobalRpgMathV01
{
    public static int EncodedToPercentUnsigned(int encoded)
    {
        if (encoded < 0) throw new ArgumentOutOfRangeException(nameof(encoded));
        return (encoded * 100 + 128) / 256;
    }

    public static int PercentToEncodedUnsigned(int percent)
    {
        if (percent < 0) throw new ArgumentOutOfRangeException(nameof(percent));
        return (percent * 256 + 50) / 100;
    }

    /// <summary>
    /// The signed form rounds the magnitude, so -10 percent is -26 like +10 is +26.
    /// </summary>
    public static int PercentToEncodedSigned(int percent)
    {
        int magnitude = PercentToEncodedUnsigned(Math.Abs(percent));
        return percent < 0 ? -magnitude : magnitude;
    }

    /// <summary>
    /// The stored level the experience reaches: 0 below the seed, n once experience reaches
    /// seed * 2^(n-1), at most 255. A seed of 0 or less throws.
    /// </summary>
    public static int LevelForExperience(long experienceThresholdSeed, long experience)
    {
        if (experienceThresholdSeed <= 0) throw new ArgumentOutOfRangeException(nameof(experienceThresholdSeed));
        if (experience < 0) throw new ArgumentOutOfRangeException(nameof(experience));
        int level = 0;
        long threshold = experienceThresholdSeed;
        while (level < byte.MaxValue && experience >= threshold)
        {
            level++;
            if (threshold > long.MaxValue / 2) break;
            threshold *= 2;
        }

        return level;
    }

    /// <summary>
    /// A spell costs its stored point cost at every level; the level is taken so that callers
    /// name the caster's level in one place, and a negative level or cost throws.
    /// </summary>
    public static int CastingCost(int storedPointCost, int storedLevel)
    {
        if (storedPointCost < 0) throw new ArgumentOutOfRangeException(nameof(storedPointCost));
        if (storedLevel < 0) throw new ArgumentOutOfRangeException(nameof(storedLevel));
        return storedPointCost;
    }
}
