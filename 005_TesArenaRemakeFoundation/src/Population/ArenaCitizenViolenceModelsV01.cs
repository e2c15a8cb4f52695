/*
 * Immutable value records hold the result of violence against a citizen and the guard-queue state,
 * and a tick pairs that state with a callback flag.
 */
namespace TesArenaRemake.Foundation.Population;

public readonly record struct ArenaCitizenViolenceResultV01(
    ArenaCitizenViolenceOutcomeV01 Outcome,
    ArenaCitizenDispositionV01 Disposition,
    bool QueueGuardResponse,
    int CorpseGold,
    string PresentationState);

/// <summary>
/// UpdatesRemaining is a byte, so it can only hold 0 to 255.
/// </summary>
public readonly record struct ArenaGuardQueueStateV01(
    byte UpdatesRemaining,
    bool CallbackArmed);

public readonly record struct ArenaGuardQueueTickV01(
    ArenaGuardQueueStateV01 State,
    bool InvokeCallback);
