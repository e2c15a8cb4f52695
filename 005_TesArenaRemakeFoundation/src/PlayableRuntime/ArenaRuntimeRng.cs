using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// The original game's random generator as the playable runtime (actors, doors, loot) uses it: the 32-bit state is multiplied
/// by 7143469 (109 * 65536 + 45) with wrap-around and each draw is the high 16 bits of the new
/// state. ConsumptionCount counts the draws so a saved state can be resumed exactly.
/// </summary>
public sealed class ArenaRuntimeRng
{
    public ArenaRuntimeRng(uint seed)
    {
        State = seed;
    }

    public uint State { get; set; }
    public ulong ConsumptionCount { get; set; }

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
