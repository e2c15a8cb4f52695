using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Levitation's eye height. It starts at the standing eye height (60 vertical units) and each
/// rising step lifts it by 8 units up to 188, one Unity unit (128 units) above the dry camera;
/// a sinking step lowers it back towards 60.
/// </summary>
public static class ArenaOriginalLevitationTraversalV01
{
    public const int StandingEyeArenaUnits = 60;
    public const int MaximumEyeArenaUnits = 188;
    private const int StepArenaUnits = 8;

    public static ArenaOriginalLevitationTraversalStateV01 Reconstruct(bool active) =>
        new ArenaOriginalLevitationTraversalStateV01(StandingEyeArenaUnits);

    public static ArenaOriginalLevitationTraversalStateV01 Advance(ArenaOriginalLevitationTraversalStateV01 state, bool rising)
    {
        int current = state?.VerticalArenaUnits ?? StandingEyeArenaUnits;
        int next = rising
            ? Math.Min(MaximumEyeArenaUnits, current + StepArenaUnits)
            : Math.Max(StandingEyeArenaUnits, current - StepArenaUnits);
        return new ArenaOriginalLevitationTraversalStateV01(next);
    }
}
