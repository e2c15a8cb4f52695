/*
 * Computes parts of a player's physical-attack damage: a race-based weapon addend, a
 * class-specific bump to the low byte of a damage word, strength scaled by a critical multiplier,
 * and health after the hit. The addend reuses the critical-strike dagger-or-bow predicate. Results
 * wrap to 16-bit words.
 */
using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Exact addends consumed by original Arena's sampled physical-attack path.
/// This leaf owns racial/class addends, the strength and critical product, and the final 16-bit health carrier
/// after the damage word is subtracted.
/// </summary>
public static class ArenaOriginalPlayerPhysicalDamageRuntimeV01
{
    /// <summary>
    /// With no weapon (null) the addend is zero. For example, race 3 at level 10 gets 10/4 = 2.
    /// </summary>
    public static int RacialWeaponDamageAddend(int raceId, byte storedLevel, int? equippedOriginalWeaponId)
    {
        if (equippedOriginalWeaponId is null)
            return 0;

        if (raceId == 3)
            return storedLevel / 4;

        bool race1WithDaggerOrBow = raceId == 1
            && ArenaOriginalCriticalStrikeRuntimeV01.WeaponPredicateCarry(equippedOriginalWeaponId);
        bool race5WithOtherWeapon = raceId == 5
            && !ArenaOriginalCriticalStrikeRuntimeV01.WeaponPredicateCarry(equippedOriginalWeaponId);
        return race1WithDaggerOrBow || race5WithOtherWeapon ? storedLevel / 3 : 0;
    }

    public static ushort WithRangerClassDamage(ushort damageWord, byte fullClassCode, byte storedLevel, bool targetIsCreature)
    {
        byte rawDamage = unchecked((byte)damageWord);
        bool excludedCreatureKind = targetIsCreature
            && (rawDamage is 7 or 10 or 12 or 13 or 15 or 22 or 23);
        // Only the low byte changes, and it wraps. For example, low byte 250 plus level 9 plus one
        // gives 4, and the high byte is kept.
        if (fullClassCode == 14 && !excludedCreatureKind)
            return (ushort)((damageWord & 0xFF00) | unchecked((byte)(rawDamage + storedLevel + 1)));
        return damageWord;
    }

    public static ushort WithStrength(int baseDamage, int strengthAddend, int criticalMultiplier)
        => unchecked((ushort)((baseDamage + strengthAddend) * criticalMultiplier));

    /// <summary>
    /// For example, health 5 minus damage 8 wraps to 0xFFFD, which reads as -3 and is clamped to 0.
    /// </summary>
    public static int HealthAfterDamageWord(int healthBefore, ushort damageWord)
        => Math.Max(0, (int)(short)unchecked((ushort)(healthBefore - damageWord)));
}
