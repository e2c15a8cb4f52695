/*
 * Runs slow self-healing for three monster types by keeping per-actor countdown state on the
 * actor's runtime record. Initialize sets that state once, lazily, and every public entry point
 * calls it first. Advance turns elapsed real seconds into whole-second ticks and heals on each
 * expiry. ApplyMagicalPain can drive health to zero and call OnDeath. Later heal pulses can lift a
 * dead troll or vampire back above zero, and a short tick countdown then returns it to an idle
 * state.
 */
using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Per-call summary: whether any heal pulse fired, the total health actually gained (after
/// capping), and whether the revive countdown finished during this call.
/// </summary>
public readonly record struct ArenaOriginalMonsterRegenerationAdvanceV01(
    bool HealPulse,
    int HealthRestored,
    bool Revived);

/// <summary>
/// Recovered <c>MonsterEntity.UpdateRegeneration</c> mechanics for preserved
/// trolls (13), vampires (21), and liches (22). The caller owns the one-second
/// presentation pulse and decides how/whether display effects are folded.
/// </summary>
public static class ArenaOriginalMonsterRegenerationRuntimeV01
{
    public const byte TrollType = 13;
    public const byte VampireType = 21;
    public const byte LichType = 22;
    /// <summary>
    /// Counted in Advance calls, not seconds, because the countdown is decremented at most once per
    /// call.
    /// </summary>
    public const int ReviveAnimationTicks = 3;

    public static bool IsRegenerator(byte originalDynamicActorType) =>
        originalDynamicActorType is TrollType or VampireType or LichType;

    public static bool RevivesAfterKnockdown(byte originalDynamicActorType) =>
        originalDynamicActorType is TrollType or VampireType;

    /// <summary>
    /// Liches heal 2 per pulse; trolls and vampires heal 1. Any other type gets 0, though such
    /// actors never become active.
    /// </summary>
    public static int HealthPerPulse(byte originalDynamicActorType) =>
        originalDynamicActorType switch
        {
            LichType => 2,
            TrollType or VampireType => 1,
            _ => 0,
        };

    /// <summary>
    /// Idempotent: once the initialized flag is set, later calls do nothing, so state survives
    /// repeated calls from Advance and the other entry points.
    /// </summary>
    public static void Initialize(ArenaActorRuntimeStateV01 actor)
    {
        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        if (actor.OriginalRegenerationInitialized)
        {
            return;
        }

        actor.OriginalRegenerationInitialized = true;
        actor.OriginalRegenerationActive = IsRegenerator(actor.OriginalDynamicActorType)
            && actor.MaximumHealth > 0;
        // The pulse interval in seconds equals maximum health, fixed at this point. A troll with
        // 30 max health heals once every 30 seconds, and later drops in MaximumHealth do not
        // change it.
        actor.OriginalRegenerationIntervalSeconds =
            actor.OriginalRegenerationActive ? actor.MaximumHealth : 0;
        // A countdown of 1 makes the first pulse fire on the first whole second processed by
        // Advance.
        actor.OriginalRegenerationCountdownSeconds =
            actor.OriginalRegenerationActive ? 1 : 0;
        actor.OriginalRegenerationSecondAccumulator = 0;
        actor.OriginalRegenerationReviveTicksRemaining = 0;
    }

    public static void Reset(ArenaActorRuntimeStateV01 actor)
    {
        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        // Clearing the initialized flag is what makes the trailing Initialize call recompute the
        // interval from the current MaximumHealth.
        actor.OriginalRegenerationInitialized = false;
        actor.OriginalRegenerationActive = false;
        actor.OriginalRegenerationIntervalSeconds = 0;
        actor.OriginalRegenerationCountdownSeconds = 0;
        actor.OriginalRegenerationSecondAccumulator = 0;
        actor.OriginalRegenerationReviveTicksRemaining = 0;
        Initialize(actor);
    }

    public static void OnDeath(ArenaActorRuntimeStateV01 actor)
    {
        Initialize(actor);
        if (RevivesAfterKnockdown(actor.OriginalDynamicActorType))
        {
            // Only trolls and vampires count defeats; the counter is incremented and never reset
            // here.
            actor.OriginalRegenerationDefeatSequence++;
        }

        // Liches, and actors with no maximum health, stop regenerating at death, so Advance does
        // nothing for them afterwards.
        if (actor.OriginalDynamicActorType == LichType || actor.MaximumHealth <= 0)
        {
            actor.OriginalRegenerationActive = false;
            actor.OriginalRegenerationReviveTicksRemaining = 0;
        }
    }

    /// <summary>Apply magical Pain damage to the actor.</summary>
    public static void ApplyMagicalPain(ArenaActorRuntimeStateV01 actor, int damage)
    {
        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        if (!actor.Alive || damage <= 0)
        {
            return;
        }

        Initialize(actor);
        if (actor.OriginalRegenerationActive)
        {
            // Only for active regenerators, pain lowers the heal cap too, so their later pulses
            // cannot restore the lost amount.
            actor.MaximumHealth = Math.Max(0, actor.MaximumHealth - damage);
        }
        actor.Health = Math.Max(0, actor.Health - damage);
        actor.StateSeconds = 0;
        // Resets the state timer and picks Dead at zero health, otherwise Hit; OnDeath follows
        // only in the zero case.
        actor.State = actor.Health == 0 ? ArenaAiState.Dead : ArenaAiState.Hit;
        if (actor.Health == 0)
        {
            OnDeath(actor);
        }
    }

    public static ArenaOriginalMonsterRegenerationAdvanceV01 Advance(
        ArenaActorRuntimeStateV01 actor,
        double seconds)
    {
        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        // Negative, NaN or infinite spans are rejected before any state changes.
        if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }

        Initialize(actor);
        if (!actor.OriginalRegenerationActive)
        {
            return new ArenaOriginalMonsterRegenerationAdvanceV01(false, 0, false);
        }

        var healPulse = false;
        var healthRestored = 0;
        var revivedThisAdvance = false;
        actor.OriginalRegenerationSecondAccumulator += seconds;
        // Fractional time carries over in the accumulator. Starting from 0, an advance of 2.5
        // seconds runs two ticks and leaves 0.5 for the next call.
        while (actor.OriginalRegenerationSecondAccumulator >= 1.0d)
        {
            actor.OriginalRegenerationSecondAccumulator -= 1.0d;
            actor.OriginalRegenerationCountdownSeconds--;
            if (actor.OriginalRegenerationCountdownSeconds > 0)
            {
                continue;
            }

            // Math.Max keeps the restarted countdown at least 1, so the loop cannot pulse on every
            // tick from a zero interval.
            actor.OriginalRegenerationCountdownSeconds = Math.Max(
                1,
                actor.OriginalRegenerationIntervalSeconds);
            healPulse = true;
            var before = actor.Health;
            actor.Health = Math.Min(
                actor.MaximumHealth,
                actor.Health + HealthPerPulse(actor.OriginalDynamicActorType));
            healthRestored += actor.Health - before;
            // A revive starts only when a pulse lifts health from zero or below to positive on a
            // troll or vampire that is still in a dead or corpse state.
            if (before <= 0
                && actor.Health > 0
                && RevivesAfterKnockdown(actor.OriginalDynamicActorType)
                && actor.State is ArenaAiState.Dead or ArenaAiState.CorpseOrRemnant)
            {
                actor.OriginalRegenerationReviveTicksRemaining = ReviveAnimationTicks;
                revivedThisAdvance = true;
            }
        }

        var revived = false;
        // The revive countdown skips the call that started it, then drops by one per later call.
        // With 3 ticks, the third following call restores the actor, provided health is still
        // positive.
        if (!revivedThisAdvance && actor.OriginalRegenerationReviveTicksRemaining > 0)
        {
            actor.OriginalRegenerationReviveTicksRemaining--;
            if (actor.OriginalRegenerationReviveTicksRemaining == 0
                && actor.Health > 0)
            {
                // Clears targeting and attack progress so the revived actor restarts its behavior
                // from idle.
                actor.State = ArenaAiState.DormantOrIdle;
                actor.TargetAcquired = false;
                actor.ImpactCommitted = false;
                actor.AttackFrame = 0;
                actor.StateSeconds = 0;
                revived = true;
            }
        }

        return new ArenaOriginalMonsterRegenerationAdvanceV01(
            healPulse,
            healthRestored,
            revived);
    }
}
