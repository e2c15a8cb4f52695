/*
 * Runs a rest or wait request as a series of one-hour steps over shared RPG state and dungeon
 * state. The outcome is written both into the dungeon's rest-camp state and into an immutable
 * result record. The constructor settles cancellation, death, denial and bad durations before any
 * hour passes. Each AdvanceHour call applies recovery and magic effects, moves world time forward
 * 60 minutes, copies vitals onto the dungeon player, and then checks for death, interruption and
 * the target. Execute runs the same sequence through Begin to the end, so the stepped and
 * immediate paths share every rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;
namespace TesArenaRemake.Foundation.PlayableRuntime
{
    /// <summary>Immutable terminal result of an explicit rest-and-wait request.</summary>
    public sealed record ArenaRestCampResultV02(
        ArenaRestOutcomeV02 Outcome,
        bool Executed,
        int RequestedHours,
        int CompletedHours,
        long StartingWorldMinutes,
        long EndingWorldMinutes,
        int StartingHealth,
        int EndingHealth,
        int StartingMagicka,
        int EndingMagicka,
        int StartingFatigue,
        int EndingFatigue,
        IReadOnlyList<string> RemovedCorpseActorIds,
        string Message);

    /// <summary>
    /// Returned by each AdvanceHour call. AdvancedHour is false when the step ended before any time
    /// passed, either because death was found first or because of an authority interruption.
    /// </summary>
    public sealed record ArenaRestCampStepV01(
        bool AdvancedHour,
        int CompletedHours,
        bool SequenceComplete,
        ArenaRestCampResultV02 Result);

    /// <summary>Hour-by-hour twin of the immediate rest request. Each completed hour reuses the same runtime recovery, status, and interruption rules as the compressed command.</summary>
    public sealed class ArenaRestCampSequenceV01
    {
        private readonly ArenaGlobalRpgRegistryV01 registry;
        private readonly ArenaGlobalRpgStateV01 rpg;
        private readonly ArenaStartingDungeonStateV01 dungeon;
        private readonly ArenaRestCampRequestV02 request;
        /// <summary>
        /// The dungeon's rest-camp state, changed in place: world minutes, the removed-corpse list,
        /// the rest count and the Last* fields.
        /// </summary>
        private readonly ArenaRestCampStateV02 state;
        /// <summary>
        /// Snapshots taken once at construction and reported as the Starting* values of the result,
        /// including for denied or cancelled requests.
        /// </summary>
        private readonly long startingWorldMinutes;
        private readonly int startingHealth;
        private readonly int startingMagicka;
        private readonly int startingFatigue;
        /// <summary>
        /// This is 240 for UntilFullyHealed, otherwise the request's hours; AdvanceHour stops once
        /// CompletedHours reaches it.
        /// </summary>
        private readonly int requestedRecoveryHours;
        public bool IsComplete { get; private set; }
        public int CompletedHours { get; private set; }
        public int RequestedRecoveryHours => requestedRecoveryHours;
        public ArenaRestCampResultV02 Result { get; private set; }
        internal ArenaRestCampSequenceV01(
            ArenaGlobalRpgRegistryV01 registry,
            ArenaGlobalRpgStateV01 rpg,
            ArenaStartingDungeonStateV01 dungeon,
            ArenaRestCampRequestV02 request)
        {
            this.registry = registry;
            this.rpg = rpg;
            this.dungeon = dungeon;
            this.request = request;
            state = dungeon.RestCamp;
            startingWorldMinutes = state.WorldMinutes;
            startingHealth = rpg.Health;
            startingMagicka = rpg.Magicka;
            startingFatigue = rpg.FatigueStored;
            requestedRecoveryHours = request.Mode == ArenaRestModeV02.UntilFullyHealed
                ? ArenaRestCampRuntimeV02.MaximumFullRecoveryHours
                : request.RequestedHours;

            // Check order matters: Cancel wins even for a dead player, and death wins over the
            // city and hostile denials.
            if (request.Mode == ArenaRestModeV02.Cancel)
            {
                Complete(ArenaRestOutcomeV02.Cancelled, false, "Rest cancelled.");
                return;
            }
            if (CompleteIfDead())
                return;
            if (request.InCityWithoutRoom)
            {
                Complete(ArenaRestOutcomeV02.RestDeniedCityNoRoom, false,
                    "You must secure a room before resting here.");
                return;
            }
            if (request.HostileNearby)
            {
                Complete(ArenaRestOutcomeV02.RestDeniedHostileNearby, false,
                    "You cannot rest while enemies are nearby.");
                return;
            }
            // Only ExactHours is range-checked: 0 or 25 is refused, 1 to 24 leaves the sequence
            // open for stepping.
            if (request.Mode == ArenaRestModeV02.ExactHours &&
                (request.RequestedHours < 1 || request.RequestedHours > 24))
                Complete(ArenaRestOutcomeV02.InvalidDuration, false, "Choose a rest duration.");
        }

        /// <summary>Advances exactly one simulated hour, or records the first terminal value reached inside that hour.</summary>
        public ArenaRestCampStepV01 AdvanceHour()
        {
            if (IsComplete) throw new InvalidOperationException("REST_SEQUENCE_ALREADY_COMPLETE");
            // A death caused outside the sequence between steps ends it here with AdvancedHour
            // false.
            if (CompleteIfDead()) return new ArenaRestCampStepV01(false, CompletedHours, true, Result);

            long hourStart = state.WorldMinutes;
            // The authority hour is 1-based: a value of 3 stops before the third hour's recovery,
            // after two completed hours. Executed is true only if some hour already finished.
            if (request.AuthorityInterruptionHour == CompletedHours + 1)
            {
                ProjectVitals();
                Complete(ArenaRestOutcomeV02.RestInterruptedByRandomEncounter, CompletedHours > 0,
                    "Your rest has been interrupted.");
                return new ArenaRestCampStepV01(false, CompletedHours, true, Result);
            }
            // Recovery and effect timers run before the clock moves, so the hour's gains and any
            // effect damage land inside this step.
            ArenaRecoveryRuntimeV01.Advance(
                registry,
                rpg,
                ArenaRestCampRuntimeV02.RecoveryTicksPerHour);
            ArenaMagicRuntimeV01.AdvanceEffects(rpg, ArenaRestCampRuntimeV02.MinutesPerHour);
            CompletedHours++;
            state.WorldMinutes += ArenaRestCampRuntimeV02.MinutesPerHour;
            ProjectVitals();
            // Death from this hour's effects still counts the hour, so AdvancedHour is true.
            if (CompleteIfDead()) return new ArenaRestCampStepV01(true, CompletedHours, true, Result);

            // The callback receives the hour's window, for example 600 to 660. A null callback
            // means no interruption. Unlike the authority case, this hour's recovery is kept.
            bool sourceInterrupted = request.SourceEncounterInterruption?.Invoke(
                hourStart,
                state.WorldMinutes) ?? false;
            if (sourceInterrupted)
            {
                Complete(ArenaRestOutcomeV02.RestInterruptedByRandomEncounter, true,
                    "Your rest has been interrupted.", interruptionHour: CompletedHours);
                return new ArenaRestCampStepV01(true, CompletedHours, true, Result);
            }

            // UntilFullyHealed ends at whichever comes first, full recovery or the 240-hour cap.
            // ExactHours ends only at its count.
            bool reachedInitializedTarget = CompletedHours >= requestedRecoveryHours;
            bool reachedBoundedFullRecovery = request.Mode == ArenaRestModeV02.UntilFullyHealed
                && ArenaRecoveryRuntimeV01.IsRestComplete(registry, rpg);
            if (reachedInitializedTarget || reachedBoundedFullRecovery)
                CompleteSuccessfulRest();
            return new ArenaRestCampStepV01(true, CompletedHours, IsComplete, Result);
        }

        /// <summary>
        /// If the constructor already completed, the loop never runs. Otherwise each step either
        /// completes the sequence or adds an hour, so it ends by hour 24 for ExactHours and by hour
        /// 240 for UntilFullyHealed.
        /// </summary>
        internal ArenaRestCampResultV02 RunToCompletion()
        {
            while (!IsComplete) AdvanceHour();
            return Result ?? throw new InvalidOperationException("REST_SEQUENCE_RESULT_MISSING");
        }

        private bool CompleteIfDead()
        {
            // Either RPG health at zero or below or a cleared Alive flag counts as dead. The flag
            // is then set false so both agree.
            if (rpg.Health > 0 && dungeon.Player.Alive) return false;
            ProjectVitals();
            dungeon.Player.Alive = false;
            Complete(ArenaRestOutcomeV02.RestInterruptedByDeath, CompletedHours > 0,
                "Your rest has been interrupted.");
            return true;
        }

        /// <summary>
        /// Only a successful rest clears corpses; denials and interruptions remove none.
        /// </summary>
        private void CompleteSuccessfulRest()
        {
            var removedIds = new List<string>();
            // Each CorpseOrRemnant actor becomes Removed with its targeting flags reset. Its id
            // goes into the persistent state list and into this result's list.
            foreach (ArenaActorRuntimeStateV01 actor in dungeon.Actors
                         .Where(actor => actor.State == ArenaAiState.CorpseOrRemnant))
            {
                actor.State = ArenaAiState.Removed;
                actor.TargetAcquired = false;
                actor.ImpactCommitted = false;
                state.RemovedCorpseActorIds.Add(actor.StableInstanceId);
                removedIds.Add(actor.StableInstanceId);
            }
            // Counts successful rests only.
            state.CompletedRestCount++;
            ArenaRestOutcomeV02 outcome = request.Mode == ArenaRestModeV02.UntilFullyHealed
                ? ArenaRestOutcomeV02.RestCompleteFullyHealed
                : ArenaRestOutcomeV02.RestComplete;
            // ExactHours messages pluralise: 1 gives "1 hour", 8 gives "8 hours".
            Complete(outcome, true,
                request.Mode == ArenaRestModeV02.UntilFullyHealed
                    ? "You have rested until fully healed."
                    : $"You have rested for {CompletedHours} hour{(CompletedHours == 1 ? "" : "s")}.",
                removedIds);
        }

        /// <summary>
        /// Copies current and maximum vitals from the RPG state onto the dungeon player, so the
        /// dungeon view matches after each hour or on termination.
        /// </summary>
        private void ProjectVitals()
        {
            dungeon.Player.Health = rpg.Health;
            dungeon.Player.Magicka = rpg.Magicka;
            dungeon.Player.Fatigue = rpg.FatigueStored;
            dungeon.Player.MaximumHealth = rpg.Derived.MaximumHealth;
            dungeon.Player.MaximumMagicka = rpg.Derived.MaximumMagicka;
            dungeon.Player.MaximumFatigue = rpg.Derived.MaximumFatigueStored;
        }

        /// <summary>
        /// The single terminal point. It records the Last* fields, builds Result and sets
        /// IsComplete, after which AdvanceHour throws.
        /// </summary>
        private void Complete(
            ArenaRestOutcomeV02 outcome,
            bool executed,
            string message,
            IReadOnlyList<string>? removedIds = null,
            int? interruptionHour = null)
        {
            state.LastOutcome = outcome;
            // LastRequestedHours stores 0 in full-heal mode, while the result record still carries
            // request.RequestedHours unchanged.
            state.LastRequestedHours = request.Mode == ArenaRestModeV02.UntilFullyHealed
                ? 0
                : request.RequestedHours;
            state.LastCompletedHours = CompletedHours;
            // An authority interruption records the unfinished hour (CompletedHours + 1). A source
            // interruption passes the finished hour. Any other outcome stores -1.
            state.LastInterruptionHour = outcome == ArenaRestOutcomeV02.RestInterruptedByRandomEncounter
                ? interruptionHour ?? CompletedHours + 1
                : -1;
            state.LastMessage = message;
            Result = new ArenaRestCampResultV02(
                outcome,
                executed,
                request.RequestedHours,
                CompletedHours,
                startingWorldMinutes,
                state.WorldMinutes,
                startingHealth,
                rpg.Health,
                startingMagicka,
                rpg.Magicka,
                startingFatigue,
                rpg.FatigueStored,
                removedIds ?? Array.Empty<string>(),
                message);
            IsComplete = true;
        }
    }

    public static class ArenaRestCampRuntimeV02
    {
        /// <summary>
        /// One recovery tick per simulated hour. The full-recovery cap of 240 hours is ten days.
        /// </summary>
        public const ushort RecoveryTicksPerHour = 1;
        public const int MinutesPerHour = 60;
        public const int MaximumFullRecoveryHours = 240;

        /// <summary>Creates a resumable one-hour-per-step rest and wait sequence. Immediate Execute uses this same sequence to completion.</summary>
        public static ArenaRestCampSequenceV01 Begin(
            ArenaGlobalRpgRegistryV01 registry,
            ArenaGlobalRpgStateV01 rpg,
            ArenaStartingDungeonStateV01 dungeon,
            ArenaRestCampRequestV02 request)
        {
            // The internal constructor does no null checks of its own, so these guards protect
            // both entry points.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (rpg == null) throw new ArgumentNullException(nameof(rpg));
            if (dungeon == null) throw new ArgumentNullException(nameof(dungeon));
            if (request == null) throw new ArgumentNullException(nameof(request));
            return new ArenaRestCampSequenceV01(registry, rpg, dungeon, request);
        }

        /// <summary>Applies a completion, denial, cancellation, invalid request, or interruption immediately.</summary>
        public static ArenaRestCampResultV02 Execute(
            ArenaGlobalRpgRegistryV01 registry,
            ArenaGlobalRpgStateV01 rpg,
            ArenaStartingDungeonStateV01 dungeon,
            ArenaRestCampRequestV02 request)
        {
            // Only the final result is returned; the per-hour step records are discarded.
            return Begin(registry, rpg, dungeon, request).RunToCompletion();
        }
    }
}
