namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Exact leaf for original Arena's attack slot-9 critical-strike overwrite. Callers own the random stream and message
/// lifecycle; this type owns eligibility, threshold and the damage multiplier values.
/// </summary>
public static class ArenaOriginalCriticalStrikeRuntimeV01
{
    public const byte EligibilityMask = 0x40;
    public const byte ClassIndexMask = 0x1F;
    public const byte ThiefClassIndex = 10;
    public const byte AssassinFullClassCode = 0xCB;
    public const byte MonkFullClassCode = 0x40 | 12;
    public const byte ArcherFullClassCode = 0x40 | 13;
    public const int CriticalDamageMultiplier = 3;
    public const int NoncriticalDamageMultiplier = 1;
    public const int MessageDurationTicks = 15;
    public const string Message = "Critical strike...";
    public const int DaggerOriginalWeaponId = 1;
    public const int ShortBowOriginalWeaponId = 16;
    public const int LongBowOriginalWeaponId = 17;

    internal static bool WeaponPredicateCarry(int? equippedOriginalWeaponId) =>
        equippedOriginalWeaponId is DaggerOriginalWeaponId or ShortBowOriginalWeaponId or LongBowOriginalWeaponId;

    public static bool IsEligible(byte fullClassCode, int? equippedOriginalWeaponId)
    {
        if ((fullClassCode & EligibilityMask) == 0)
            return false;
        bool weaponCarry = WeaponPredicateCarry(equippedOriginalWeaponId);
        // Archers qualify only with a dagger or bow equipped. Every other class with the 0x40 bit
        // qualifies only without one, including when no weapon is equipped (null).
        return fullClassCode == ArcherFullClassCode ? weaponCarry : !weaponCarry;
    }

    public static int Threshold(byte fullClassCode, byte storedLevel)
    {
        int level = storedLevel;
        int coefficient = 1;
        // Thief is matched on the class index alone, so the upper bits of the code do not affect
        // its coefficient of 2.
        if ((fullClassCode & ClassIndexMask) == ThiefClassIndex)
            coefficient = 2;
        else if (fullClassCode == ArcherFullClassCode || fullClassCode == AssassinFullClassCode)
            coefficient = 3;
        else if (fullClassCode == MonkFullClassCode)
        {
            coefficient = 3;
            // Monk halves the level before multiplying, so level 9 gives 3 * 4 = 12.
            level /= 2;
        }
        return (ushort)(coefficient * level);
    }

    /// <summary>
    /// Exact original slot-9 carrier for a sampled attack whose weapon carry does not qualify for critical strike.
    /// It consumes no stream values, changes no message state, and multiplies the pre-critical magnitude by one.
    /// </summary>
    public static ArenaOriginalCriticalStrikeResultV01 NotEligible(byte fullClassCode)
        => new(false, Threshold(fullClassCode, 0), -1, NoncriticalDamageMultiplier, false);

    public static ArenaOriginalCriticalStrikeResultV01 ResolveEligible(
        byte fullClassCode,
        byte storedLevel,
        int? equippedOriginalWeaponId,
        ushort percentRandomRaw)
    {
        if (!IsEligible(fullClassCode, equippedOriginalWeaponId))
            return new ArenaOriginalCriticalStrikeResultV01(false, Threshold(fullClassCode, storedLevel), -1, NoncriticalDamageMultiplier, false);

        int threshold = Threshold(fullClassCode, storedLevel);
        // The roll is 0..99, so a threshold of 100 or more always crits and 0 never does. For
        // example, raw 1234 gives 34, which is critical for a level-20 archer (threshold 60).
        int percentRandom = percentRandomRaw % 100;
        bool critical = percentRandom < threshold;
        return new(true, threshold, percentRandom, critical ? CriticalDamageMultiplier : NoncriticalDamageMultiplier, critical);
    }
}
