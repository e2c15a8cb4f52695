using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The original game's random generator as the quest code uses it: the 32-bit state is multiplied
/// by 7143469 (109 * 65536 + 45) with wrap-around and each draw is the high 16 bits of the new
/// state. The sequence depends only on the seed.
/// </summary>
public sealed class ArenaQuestRngV01
{
    public ArenaQuestRngV01(uint seed)
    {
        State = seed;
    }

    public uint State { get; private set; }
    public int DrawCount { get; private set; }

    public ushort NextUInt16()
    {
        State = unchecked(State * 7143469u);
        DrawCount++;
        return (ushort)(State >> 16);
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
