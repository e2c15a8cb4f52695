using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Character fatigue is stored in fixed-point units where 16384 stands for one
/// hundred percent; character UI shows it as a whole visible percentage.
/// </summary>
public static class ArenaFatiguePresentationV01
{
    public const int StoredOneHundred = 16384;

    /// <summary>
    /// Rounds half away from zero. For example, stored 8274 is 50.5%, which shows as 51, and 16384
    /// shows as 100.
    /// </summary>
    public static int ToDisplay(int stored)
        => checked((int)Math.Round(stored * 100.0 / StoredOneHundred,
            MidpointRounding.AwayFromZero));

    public static string CurrentAndMaximum(int currentStored, int maximumStored)
        => $"{ToDisplay(currentStored)}/{ToDisplay(maximumStored)}";
}
