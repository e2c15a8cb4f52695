using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Resolves one frame of player movement. The source movement rate is 30 plus a fifth of the
/// speed attribute, scaled by the speed tier (out of 8, or 8 under the maximum-speed override),
/// reduced by the encumbrance modifier percentage, halved in water, and doubled for a run while
/// fatigue remains. The Unity speed is the rate over 16; the direction is the normalised input.
/// </summary>
public static class ArenaPlayerMovementRuntimeV02
{
    private const int BaseMovementRate = 30;
    private const int MaximumSpeedTier = 8;
    private const float RatePerUnityUnit = 16f;
    private const int ArenaUnitsPerCell = 128;
    private const int FlatBlockingHalfExtent = 32;

    public static ArenaPlayerMovementStepV02 Resolve(ArenaPlayerMovementIntentV02 intent, int fatigue,
        byte speedEncoded, byte encumbranceModifier)
    {
        if (intent == null) throw new ArgumentNullException(nameof(intent));
        int tier = intent.MaximumSpeedOverride ? MaximumSpeedTier : Math.Clamp(intent.SelectedSpeedTier, 1, MaximumSpeedTier);
        int rate = (BaseMovementRate + speedEncoded / 5) * tier / MaximumSpeedTier;
        rate = rate * (100 - Math.Min(100, (int)encumbranceModifier)) / 100;
        if (intent.Wet) rate /= 2;
        bool running = intent.Run && fatigue > 0 && !intent.Wet;
        if (running) rate *= 2;
        rate = Math.Max(intent.MaximumSpeedOverride ? 1 : 0, rate);
        float x = Math.Clamp(intent.Strafe, -1f, 1f);
        float z = Math.Clamp(intent.Forward, -1f, 1f);
        float length = (float)Math.Sqrt(x * x + z * z);
        if (length > 1f) { x /= length; z /= length; }
        return new ArenaPlayerMovementStepV02(x, z, rate / RatePerUnityUnit, running && length > 0f, rate);
    }

    /// <summary>
    /// Whether a flat standing in a cell blocks a player point (arena units): the flat occupies
    /// the middle of its cell, 32 units each way from the centre.
    /// </summary>
    public static bool SourceFlatBlocksPlayerPoint(int cellX, int cellY, int pointX, int pointY)
    {
        int centreX = cellX * ArenaUnitsPerCell + ArenaUnitsPerCell / 2;
        int centreY = cellY * ArenaUnitsPerCell + ArenaUnitsPerCell / 2;
        return Math.Abs(pointX - centreX) <= FlatBlockingHalfExtent
            && Math.Abs(pointY - centreY) <= FlatBlockingHalfExtent;
    }
}
