namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// What the player asks of one movement frame: strafe and forward input (−1 to 1), run, whether
/// the body is in water, the selected speed tier (1 to 8), whether the tier is overridden by the
/// maximum speed, and the race.
/// </summary>
public sealed record ArenaPlayerMovementIntentV02(
    float Strafe,
    float Forward,
    bool Run,
    bool Wet,
    int SelectedSpeedTier,
    bool MaximumSpeedOverride,
    int RaceId);
