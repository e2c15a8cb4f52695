namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One frame's resolved player movement: the planar direction in the player's local frame (X
/// right, Z forward), the speed along it, whether it is a run, and the original movement rate it
/// came from.
/// </summary>
public sealed record ArenaPlayerMovementStepV02(
    float LocalX,
    float LocalZ,
    float Speed,
    bool Running,
    int SourceMovementRate);
