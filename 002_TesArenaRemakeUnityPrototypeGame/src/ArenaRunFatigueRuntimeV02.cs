using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Fatigue spent by moving: one point per second of walking, and the class's extra deductions
/// per second of running on top. Fractions carry over in the caller's remainder, so short frames
/// add up; fatigue never drops below zero or rises above the maximum.
/// </summary>
public static class ArenaRunFatigueRuntimeV02
{
    private const double WalkingDeductionsPerSecond = 1.0;

    public static int Advance(int fatigue, int maximumFatigue, bool running, bool moving, float deltaSeconds,
        ref double remainder, int runExtraDeductions)
    {
        if (!moving || deltaSeconds <= 0f)
        {
            return Math.Clamp(fatigue, 0, Math.Max(0, maximumFatigue));
        }
        double perSecond = WalkingDeductionsPerSecond + (running ? Math.Max(0, runExtraDeductions) : 0);
        remainder += perSecond * deltaSeconds;
        int spent = (int)Math.Floor(remainder);
        remainder -= spent;
        return Math.Clamp(fatigue - spent, 0, Math.Max(0, maximumFatigue));
    }
}
