/*
 * Defines a building-name binding record and a 32-bit multiplicative generator that counts its
 * draws and reduces its 16-bit outputs to ranges.
 */
using System;

namespace TesArenaRemake.Foundation;

public sealed record ArenaSettlementBuildingNameBindingV01(
    string SurfaceBindingId,
    string BuildingFamily,
    int SourceRowIndex,
    int FirstIndex,
    int SecondIndex,
    string DisplayNameTemplate,
    string Authority);

public sealed class ArenaSettlementBuildingNameRngV01
{
    public uint State { get; private set; }
    public int DrawCount { get; private set; }

    public ArenaSettlementBuildingNameRngV01(uint state) => State = state;

    public ushort Next()
    {
        ushort low = (ushort)State;
        ushort high = (ushort)(State >> 16);
        uint product = (uint)low * 45U;
        ushort newLow = (ushort)product;
        // Equals State * 7143469 mod 2^32 split into halves, since high*109 lands above bit 32;
        // from State 1, newLow 45 and newHigh 109, returning 109.
        ushort newHigh = (ushort)(high * 45 + low * 109 + (product >> 16));
        State = ((uint)newHigh << 16) | newLow;
        DrawCount++;
        return newHigh;
    }

    public int NextOriginalRangeExclusive(int minimumInclusive, int maximumExclusive)
    {
        // An empty or inverted range throws before drawing, so State and DrawCount stay unchanged.
        if (maximumExclusive <= minimumInclusive)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumExclusive));
        }

        // The draw is reduced by modulo; a draw of 109 in [0, 10) gives 9.
        return minimumInclusive + Next() % (maximumExclusive - minimumInclusive);
    }
}
