namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// One citizen's move for one tick: the destination in Arena units (128 per cell), the heading
/// (512 steps per turn, cardinal), the walking frame and flags, and whether the citizen stood idle
/// or only turned away from an obstacle.
/// </summary>
public sealed record ArenaCitizenMovementDecisionV01(
    int X,
    int Y,
    int Angle,
    byte Frame,
    int Flags,
    bool IsIdling,
    bool TurnedForObstacle);
