/*
 * Names rest modes and every outcome a rest request can end in.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public enum ArenaRestModeV02
{
    CampForAWhile,
    UntilFullyHealed,
    Cancel,
    Spell,
    Wait,
    ExactHours,
}

/// <summary>
/// RestCompletedFullyHealed (6) and RestCompleteFullyHealed (14), and
/// RestCompletedRequestedDuration (5) and RestComplete (13), are distinct outcomes.
/// </summary>
public enum ArenaRestOutcomeV02
{
    RestAllowed,
    RestDeniedCityNoRoom,
    RestDeniedHostileNearby,
    RestInterruptedByExistingHostile,
    RestInterruptedByRandomEncounter,
    RestCompletedRequestedDuration,
    RestCompletedFullyHealed,
    Cancelled,
    InvalidDuration,
    RestInterruptedByDeath,
    Ambushed,
    CorpseFound,
    CorpseRaised,
    RestComplete,
    RestCompleteFullyHealed,
}
