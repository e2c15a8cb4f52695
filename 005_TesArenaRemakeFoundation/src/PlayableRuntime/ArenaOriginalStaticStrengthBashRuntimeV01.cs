/*
 * Resolves strength-bash attempts against locked doors and closed chests by comparing a percent
 * roll with a ceiling derived from encoded strength. Strength is scaled to 0–99 by multiplying by
 * 100 and shifting right 8. The lock level times 5, or a fixed 50 for chests, is then subtracted.
 * An attempt opens only if the attack consequence exceeds 5, the ceiling is non-negative and the
 * roll does not exceed it. A separate check decides unarmed recoil from its own roll.
 */
using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

public readonly record struct ArenaOriginalStaticDoorBashResolutionV01(
    bool SourceLockPresent,
    bool AttackConsequenceQualified,
    int SuccessCeiling,
    bool Opened);

public readonly record struct ArenaOriginalStaticChestBashResolutionV01(
    bool SourceClosedChestPresent,
    bool AttackConsequenceQualified,
    int SuccessCeiling,
    bool Opened);

/// <summary>
/// Extremely narrow source-backed strength-bash mechanics: locked one-opening
/// doors and currently contained exact <c>Chest_Closed</c> sources only.
/// </summary>
public static class ArenaOriginalStaticDoorBashRuntimeV01
{
    public static ArenaOriginalStaticDoorBashResolutionV01 ResolveLockedSourceDoor(
        int? sourceLockLevel,
        byte strengthEncoded,
        int attackConsequence,
        int percentRoll)
    {
        // A null lock level passes this pattern check and is handled below as no lock present.
        if (sourceLockLevel is < 0 or > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(sourceLockLevel));
        }

        if (attackConsequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(attackConsequence));
        }

        if (percentRoll is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(percentRoll));
        }

        if (sourceLockLevel is not { } lockLevel)
        {
            return new ArenaOriginalStaticDoorBashResolutionV01(
                false,
                false,
                0,
                false);
        }

        // With strength 128, 128 * 100 = 12800 and 12800 >> 8 = 50. With lock level 4, 50 - 20 =
        // 30, so rolls 0–30 open the door (31 of 100). The maximum strength of 255 scales to 99.
        var ceiling = (strengthEncoded * 100 >> 8) - (lockLevel * 5);
        // Attack consequence must be above 5; without that, the ceiling is still reported but the
        // door stays shut.
        var qualified = attackConsequence > 5;
        return new ArenaOriginalStaticDoorBashResolutionV01(
            true,
            qualified,
            ceiling,
            qualified && ceiling >= 0 && percentRoll <= ceiling);
    }

    public static ArenaOriginalStaticChestBashResolutionV01 ResolveClosedSourceChest(
        bool sourceClosedChestPresent,
        byte strengthEncoded,
        int attackConsequence,
        int percentRoll)
    {
        if (attackConsequence < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(attackConsequence));
        }

        if (percentRoll is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(percentRoll));
        }

        if (!sourceClosedChestPresent)
        {
            return new ArenaOriginalStaticChestBashResolutionV01(
                false,
                false,
                0,
                false);
        }

        // Strength below 128 scales to at most 49, giving a negative ceiling, so the chest never
        // opens. Strength 255 gives 99 - 50 = 49, so rolls 0–49 open it.
        var ceiling = (strengthEncoded * 100 >> 8) - 50;
        var qualified = attackConsequence > 5;
        return new ArenaOriginalStaticChestBashResolutionV01(
            true,
            qualified,
            ceiling,
            qualified && ceiling >= 0 && percentRoll <= ceiling);
    }

    public static bool ShouldApplyUnarmedRecoil(int percentRoll)
    {
        if (percentRoll is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(percentRoll));
        }

        // Recoil applies for rolls 20–99, that is, 80 of the 100 possible rolls.
        return percentRoll > 19;
    }
}
