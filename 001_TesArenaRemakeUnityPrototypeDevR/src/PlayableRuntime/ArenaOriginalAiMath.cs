using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>Integer distance estimate the AI uses between two points in Arena units.</summary>
public static class ArenaOriginalAiMath
{
    /// <summary>Octagonal estimate: the longer axis plus half the shorter one.</summary>
    public static int ApproximateDistance(ArenaPoint2 a, ArenaPoint2 b)
    {
        if (a == null) throw new ArgumentNullException(nameof(a));
        if (b == null) throw new ArgumentNullException(nameof(b));
        int dx = Math.Abs(a.X - b.X);
        int dy = Math.Abs(a.Y - b.Y);
        return Math.Max(dx, dy) + Math.Min(dx, dy) / 2;
    }
}
