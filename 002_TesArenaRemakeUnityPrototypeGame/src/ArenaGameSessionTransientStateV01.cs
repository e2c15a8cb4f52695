/*
 * Tracks the generation counters of the current game session and the single transient cinematic
 * event bound to it, including the death flow. Starting a new or loaded session advances every
 * counter and clears events. BindCinematic stamps a pending event with the current session and
 * character, and TryConsumeCinematic succeeds once, only while the caller's expected ids and
 * action still match. Events replaced before consumption are kept as LastInvalidatedCinematicEvent
 * with a cancellation reason.
 */
using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed class ArenaGameStartCinematicEventV02
{
    public long GameSessionGenerationId { get; set; }

    public long CharacterGenerationId { get; set; }

    public long CinematicEventGenerationId { get; set; }

    public string EventType { get; set; } = "";

    public string TriggerReason { get; set; } = "";

    public ArenaGameStartCinematicActionV01 PostCinematicAction { get; set; }

    /// <summary>
    /// Set only by TryConsumeCinematic; a consumed event is refused on any later consume.
    /// </summary>
    public bool Consumed { get; internal set; }

    /// <summary>
    /// Filled when a pending event is replaced or cleared before it is consumed.
    /// </summary>
    public string CancellationReason { get; internal set; } = "";
}

public sealed class ArenaGameSessionTransientStateV01
{
    public long GameSessionGenerationId { get; private set; }

    public long CharacterGenerationId { get; private set; }

    public long CinematicEventGenerationId { get; private set; }

    /// <summary>
    /// -1 while no event is bound; the counters start at 0 and only grow, so -1 never matches a
    /// session.
    /// </summary>
    public long CinematicEventSessionId { get; private set; } = -1;

    public long CinematicEventCharacterId { get; private set; } = -1;

    public long WorldInstanceGenerationId { get; private set; }

    public long MapInstanceGenerationId { get; private set; }

    public ArenaGameStartCinematicActionV01 PendingCinematicAction { get; private set; }

    public ArenaGameStartCinematicEventV02? PendingCinematicEvent { get; private set; }

    public ArenaGameStartCinematicEventV02? LastInvalidatedCinematicEvent { get; private set; }

    public bool CurrentCharacterDead { get; private set; }

    public bool DeathRequested { get; private set; }

    public bool DeathPending { get; private set; }

    public bool DeathHandled { get; private set; }

    public long BeginNewCharacterSession()
    {
        // Checked, so an overflowing counter throws instead of wrapping back to an older
        // generation.
        checked
        {
            GameSessionGenerationId++;
            CharacterGenerationId++;
            WorldInstanceGenerationId++;
            MapInstanceGenerationId++;
        }
        ClearTransientEvents();
        return GameSessionGenerationId;
    }

    /// <summary>
    /// Same effect as BeginNewCharacterSession: every counter advances, so ids captured before the
    /// load stop matching.
    /// </summary>
    public long BeginLoadedGameSession()
    {
        checked
        {
            GameSessionGenerationId++;
            CharacterGenerationId++;
            WorldInstanceGenerationId++;
            MapInstanceGenerationId++;
        }
        ClearTransientEvents();
        return GameSessionGenerationId;
    }

    public ArenaGameStartCinematicEventV02 BindCinematic(
        ArenaGameStartCinematicActionV01 action,
        string eventType = "CINEMATIC",
        string triggerReason = "STATE_TRANSITION")
    {
        if (action == ArenaGameStartCinematicActionV01.None)
        {
            throw new ArgumentOutOfRangeException(nameof(action));
        }

        // Any unconsumed event is marked SUPERSEDED_BY_NEW_EVENT, so at most one event is pending
        // at a time.
        InvalidatePending("SUPERSEDED_BY_NEW_EVENT");
        checked { CinematicEventGenerationId++; }
        CinematicEventSessionId = GameSessionGenerationId;
        CinematicEventCharacterId = CharacterGenerationId;
        PendingCinematicAction = action;
        PendingCinematicEvent = new ArenaGameStartCinematicEventV02
        {
            GameSessionGenerationId = GameSessionGenerationId,
            CharacterGenerationId = CharacterGenerationId,
            CinematicEventGenerationId = CinematicEventGenerationId,
            EventType = eventType,
            TriggerReason = triggerReason,
            PostCinematicAction = action
        };
        return PendingCinematicEvent;
    }

    public bool TryConsumeCinematic(
        long expectedSession,
        ArenaGameStartCinematicActionV01 expectedAction)
        => TryConsumeCinematic(expectedSession, CharacterGenerationId, expectedAction);

    /// <summary>
    /// Every stamp must agree; e.g. an event bound in session 3 is refused after a load moves the
    /// session to 4.
    /// </summary>
    public bool TryConsumeCinematic(
        long expectedSession,
        long expectedCharacter,
        ArenaGameStartCinematicActionV01 expectedAction)
    {
        if (expectedSession != GameSessionGenerationId
            || expectedCharacter != CharacterGenerationId
            || CinematicEventSessionId != GameSessionGenerationId
            || CinematicEventCharacterId != CharacterGenerationId
            || PendingCinematicAction != expectedAction
            || PendingCinematicEvent == null
            || PendingCinematicEvent.Consumed
            || PendingCinematicEvent.GameSessionGenerationId != expectedSession
            || PendingCinematicEvent.CharacterGenerationId != expectedCharacter
            || PendingCinematicEvent.PostCinematicAction != expectedAction)
        {
            return false;
        }

        // The event object is marked consumed before the pending slot is cleared, so a caller
        // still holding it can see it was used.
        PendingCinematicEvent.Consumed = true;
        PendingCinematicAction = ArenaGameStartCinematicActionV01.None;
        CinematicEventSessionId = -1;
        CinematicEventCharacterId = -1;
        PendingCinematicEvent = null;
        // Consuming the death cinematic completes the death flow: the pending flag ends and the
        // handled flag is set.
        if (expectedAction == ArenaGameStartCinematicActionV01.ReturnToMainMenuAfterDeath)
        {
            DeathPending = false;
            DeathHandled = true;
        }

        return true;
    }

    public bool RequestDeath(long expectedSession)
        => RequestDeath(expectedSession, CharacterGenerationId);

    public bool RequestDeath(long expectedSession, long expectedCharacter)
    {
        // Death is accepted once per character: a dead character, or one whose death is already
        // pending, is refused.
        if (expectedSession != GameSessionGenerationId
            || expectedCharacter != CharacterGenerationId
            || CurrentCharacterDead
            || DeathPending)
        {
            return false;
        }

        CurrentCharacterDead = true;
        DeathRequested = true;
        DeathPending = true;
        DeathHandled = false;
        // Binding the death cinematic supersedes any other pending event.
        BindCinematic(
            ArenaGameStartCinematicActionV01.ReturnToMainMenuAfterDeath,
            "EARLY_DUNGEON_DEATH",
            "PLAYER_HEALTH_REACHED_ZERO");
        return true;
    }

    public bool IsCurrent(long expectedSession) => expectedSession == GameSessionGenerationId;

    public bool IsCurrent(long expectedSession, long expectedCharacter)
        => expectedSession == GameSessionGenerationId
           && expectedCharacter == CharacterGenerationId;

    public void ClearTransientEvents()
    {
        // A live event is invalidated with a generation-change reason, and all death flags reset
        // for the next character.
        InvalidatePending("SESSION_OR_CHARACTER_GENERATION_CHANGED");
        CinematicEventSessionId = -1;
        CinematicEventCharacterId = -1;
        PendingCinematicAction = ArenaGameStartCinematicActionV01.None;
        CurrentCharacterDead = false;
        DeathRequested = false;
        DeathPending = false;
        DeathHandled = false;
    }

    private void InvalidatePending(string reason)
    {
        if (PendingCinematicEvent == null)
        {
            return;
        }

        PendingCinematicEvent.CancellationReason = reason;
        // Only the most recently invalidated event is kept.
        LastInvalidatedCinematicEvent = PendingCinematicEvent;
        PendingCinematicEvent = null;
    }
}
