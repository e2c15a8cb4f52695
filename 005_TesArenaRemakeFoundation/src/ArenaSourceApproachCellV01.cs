/*
 * Checks that extra approach cells each sit one orthogonal step from cell (x, y) and repeat
 * neither each other nor the primary approach cell.
 */
namespace TesArenaRemake.Foundation;

using System;
using System.Collections.Generic;

public sealed record ArenaSourceApproachCellV01(int X, int Y)
{
    public static bool AreValidAdditionalApproaches(
        int x,
        int y,
        int primaryX,
        int primaryY,
        IReadOnlyList<ArenaSourceApproachCellV01>? additional)
    {
        if (additional is null)
            return true;
        // Seeding the set with the primary cell makes any extra approach equal to it fail.
        var seen = new HashSet<(int, int)> { (primaryX, primaryY) };
        foreach (var approach in additional)
        {
            // Long casts keep the Manhattan distance from overflowing; target (5,5) with (5,6)
            // gives 1 and passes, but (6,6) gives 2 and fails.
            if (approach is null || Math.Abs((long)approach.X - x) + Math.Abs((long)approach.Y - y) != 1
                || !seen.Add((approach.X, approach.Y)))
                return false;
        }

        return true;
    }
}
