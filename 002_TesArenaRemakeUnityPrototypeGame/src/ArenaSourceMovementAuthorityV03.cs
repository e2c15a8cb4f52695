using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The encumbrance modifier the movement rate is reduced by: 0 while the carried weight is within
/// twice the strength, then the excess as a percentage of that capacity, at most 100.
/// </summary>
public static class ArenaSourceMovementAuthorityV03
{
    public static byte EncumbranceModifier(byte strengthEncoded, int carriedWeightSourceUnits)
    {
        int capacity = Math.Max(1, strengthEncoded * 2);
        if (carriedWeightSourceUnits <= capacity) return 0;
        int excessPercent = (carriedWeightSourceUnits - capacity) * 100 / capacity;
        return (byte)Math.Min(100, excessPercent);
    }
}
