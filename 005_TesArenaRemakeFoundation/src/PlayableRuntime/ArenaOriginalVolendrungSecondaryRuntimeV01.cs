using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// One VOLENDRUNG secondary-effect encounter: a willpower-derived threshold,
/// a percent roll and a ten-minute action suppression of the target.
/// </summary>
public static class ArenaOriginalVolendrungSecondaryRuntimeV01
{
    /// <summary>
    /// Suppression length added to the world minute at the moment of a fresh hit.
    /// </summary>
    public const int DurationMinutes = 10;
    public const int FixedConditionLoss = 800;

    /// <summary>
    /// Convert only the player's displayed 0..100 WILLPOWER value to a percent
    /// threshold: (128 - WILLPOWER) * 100 / 256, with a remainder of at least
    /// half rounding the quotient away from zero.
    /// </summary>
    public static int ThresholdFromDisplayedWillpower(int displayedWillpower)
    {
        if (displayedWillpower is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(displayedWillpower));
        int numerator = checked((128 - displayedWillpower) * 100);
        int quotient = numerator / 256;
        int remainder = Math.Abs(numerator % 256);
        // Rounds half away from zero. Willpower 100 gives 2800 / 256 = 10 remainder 240, so 11;
        // willpower 0 gives 12800 / 256 = 50 exactly. The numerator stays positive across 0..100,
        // so the threshold runs from 11 to 50.
        return quotient + (remainder >= 128 ? Math.Sign(numerator) : 0);
    }

    /// <summary>
    /// Resolve one VOLENDRUNG roll.  A roll below the threshold hits; a hit on
    /// a target that is not already suppressed suppresses its actions for ten
    /// minutes, while a hit on a suppressed target leaves the deadline as is.
    /// </summary>
    public static ArenaOriginalVolendrungSecondaryResultV01 Resolve(
        ArenaActorRuntimeStateV01 target,
        int displayedPlayerWillpower,
        long worldMinutes,
        int percentRoll)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        // The upper bound keeps worldMinutes + DurationMinutes from overflowing when the deadline
        // is set below.
        if (worldMinutes is < 0 or > long.MaxValue - DurationMinutes)
            throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        if (percentRoll is < 0 or >= 100)
            throw new ArgumentOutOfRangeException(nameof(percentRoll));
        int threshold = ThresholdFromDisplayedWillpower(displayedPlayerWillpower);
        // A miss returns the current deadline without touching the target.
        if (percentRoll >= threshold)
            return new(false, false, threshold, percentRoll,
                target.VolendrungSuppressedUntilWorldMinute);
        // Checked before writing so a hit on an already suppressed target does not extend its
        // deadline; the result then reports a hit that applied nothing new.
        bool wasSuppressed = SuppressesActions(target, worldMinutes);
        if (!wasSuppressed)
            target.VolendrungSuppressedUntilWorldMinute =
                checked(worldMinutes + DurationMinutes);
        return new(true, !wasSuppressed, threshold, percentRoll,
            target.VolendrungSuppressedUntilWorldMinute);
    }

    /// <summary>
    /// Whether a struck target can take the secondary effect: any class actor, and any other
    /// actor with a non-zero full class code.
    /// </summary>
    public static bool IsTargetEligible(byte fullClassCode, bool isClassActor)
    {
        return isClassActor || fullClassCode != 0;
    }

    /// <summary>
    /// True while the stored deadline lies strictly after worldMinutes.
    /// </summary>
    public static bool SuppressesActions(ArenaActorRuntimeStateV01 target, long worldMinutes)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        if (worldMinutes < 0) throw new ArgumentOutOfRangeException(nameof(worldMinutes));
        return target.VolendrungSuppressedUntilWorldMinute > worldMinutes;
    }
}

// Duplicate copy left out of the build; the built copy is in PlayableActorRuntimeState.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
public sealed record ArenaOriginalPhysicalWeaponAdmissionResultV01(
    bool Restricted,
    bool Admitted,
    int RequiredMaterialIndex,
    int EquippedMaterialIndex,
    bool SilverAlternative);
#endif

// Duplicate copy left out of the build; the built copy is in PlayableActorRuntimeState.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
/// <summary>
/// Whether a physical weapon's material can hurt a target that requires a
/// minimum material.  Silver also admits against a Vampire; a target that is
/// not listed is unrestricted.
/// </summary>
public static class ArenaOriginalPhysicalWeaponAdmissionRuntimeV01
{
    public const int Iron = 0;
    public const int Steel = 1;
    public const int Silver = 2;
    public const int Elven = 3;
    public const int Dwarven = 4;
    public const int Mithril = 5;
    public const byte IceGolemType = 16;
    public const byte StoneGolemType = 17;
    public const byte IronGolemType = 18;
    public const byte FireDaemonType = 19;
    public const byte MedusaType = 20;
    public const byte VampireType = 21;
    public const byte LichType = 22;

    public static ArenaOriginalPhysicalWeaponAdmissionResultV01 Resolve(
        byte targetOriginalDynamicActorType,
        int? equippedMaterialIndex)
    {
        // Only the seven listed actor types have a minimum material; any other type maps to -1 and
        // is admitted with any weapon or none.
        int required = targetOriginalDynamicActorType switch {
            IceGolemType => Elven,
            StoneGolemType => Dwarven,
            IronGolemType => Mithril,
            FireDaemonType => Mithril,
            MedusaType => Dwarven,
            VampireType => Dwarven,
            LichType => Mithril,
            _ => -1
        };
        // A missing material is reported as -1 in the result but never meets a requirement, since
        // admission tests HasValue.
        int equipped = equippedMaterialIndex ?? -1;
        if (required < 0)
            return new(false, true, required, equipped, false);
        // Silver is below Dwarven, so against a Vampire it is admitted only through this
        // exception.
        bool silver = targetOriginalDynamicActorType == VampireType &&
                      equippedMaterialIndex == Silver;
        // Material indices are ordered, so any material at or above the requirement admits, e.g.
        // Mithril (5) against a Stone Golem needing Dwarven (4).
        bool admitted = silver || (equippedMaterialIndex.HasValue &&
                                    equippedMaterialIndex.Value >= required);
        return new(true, admitted, required, equipped, silver);
    }
}
#endif
