/*
 * Immutable value records describe guard spawning: an appearance chance and whether guards appear,
 * a batch plan, and a placement result with its cell and rejected-candidate count.
 */
namespace TesArenaRemake.Foundation.Population;

public readonly record struct ArenaGuardAppearanceDecisionV01(
    int Chance,
    bool Appears);

public readonly record struct ArenaGuardBatchPlanV01(
    int GuardType,
    int GuardLevel,
    int RequestedGuardCount);

public readonly record struct ArenaGuardPlacementResultV01(
    bool Placed,
    int CandidateOrdinal,
    int CellX,
    int CellY,
    int RejectedCandidates);
