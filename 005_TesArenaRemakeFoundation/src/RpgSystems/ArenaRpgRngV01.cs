using System;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The original game's random generator as the RPG rules use it: the 32-bit state is multiplied
/// by 7143469 (109 * 65536 + 45) with wrap-around and each draw is the high 16 bits of the new
/// state. ConsumptionCount counts the draws so a saved state can be resumed exactly.
/// </summary>
public sealed class ArenaRpgRngV01
{
    public ArenaRpgRngV01(uint seed)
    {
        State = seed;
    }

    public uint State { get; private set; }
    public ulong ConsumptionCount { get; set; }

    /// <summary>
    /// A new stream for a session that is not resumed from a save: the seed comes from the
    /// system's random source and is never zero (a zero state would stay zero).
    /// </summary>
    public static ArenaRpgRngV01 CreateProductionStream()
    {
        return new ArenaRpgRngV01((uint)Random.Shared.NextInt64(1, uint.MaxValue));
    }

    public ushort NextUInt16()
    {
        State = unchecked(State * 7143469u);
        ConsumptionCount++;
        return (ushort)(State >> 16);
    }

    /// <summary>
    /// draw % exclusiveMaximum, so 0 to exclusiveMaximum - 1; a maximum below 1 throws.
    /// </summary>
    public int NextBelow(int exclusiveMaximum)
    {
        if (exclusiveMaximum <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(exclusiveMaximum));
        }

        return NextUInt16() % exclusiveMaximum;
    }

    /// <summary>
    /// minimumInclusive + draw % (maximumExclusive - minimumInclusive); an empty or reversed range
    /// throws.
    /// </summary>
    public int NextOriginalRangeExclusive(int minimumInclusive, int maximumExclusive)
    {
        if (maximumExclusive <= minimumInclusive)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumExclusive));
        }

        return minimumInclusive + NextUInt16() % (maximumExclusive - minimumInclusive);
    }
}
