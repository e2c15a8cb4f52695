/*
 * Exercises the rest-and-camp runtime on a wounded character and a dungeon whose clock starts at
 * 600 minutes. Execute checks the denials, then advances whole hours, adding a tenth of each
 * maximum per hour and 60 minutes to the clock, until the requested hours or full vitals are
 * reached or an interruption stops it. Begin exposes the same loop one AdvanceHour at a time. A
 * completed rest also marks corpse actors as removed and clears their target.
 */
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Rest and camp: denials and their order, hour-by-hour recovery and time, interruptions, death,
/// and the corpses a completed rest clears.
/// </summary>
public sealed class RestCampTests
{
    /// <summary>
    /// Maximums of 50, 20 and 100 give per-hour gains of 5 health, 2 magicka and 10 fatigue.
    /// </summary>
    static ArenaGlobalRpgStateV01 Wounded() => new()
    {
        Health = 5,
        Magicka = 0,
        FatigueStored = 10,
        Derived = new ArenaGlobalRpgDerivedStatsV01 { MaximumHealth = 50, MaximumMagicka = 20, MaximumFatigueStored = 100 },
    };

    static ArenaStartingDungeonStateV01 Dungeon(long worldMinutes = 600)
    {
        var dungeon = new ArenaStartingDungeonStateV01();
        dungeon.RestCamp.WorldMinutes = worldMinutes;
        return dungeon;
    }

    /// <summary>
    /// A fresh registry on each call; the rpg and dungeon states are mutated in place, so tests
    /// that reuse them see earlier changes.
    /// </summary>
    static ArenaRestCampResultV02 Rest(ArenaGlobalRpgStateV01 rpg, ArenaStartingDungeonStateV01 dungeon, ArenaRestCampRequestV02 request)
        => ArenaRestCampRuntimeV02.Execute(new ArenaGlobalRpgRegistryV01(), rpg, dungeon, request);

    [Fact]
    public void ExactHours_RecoverEachHourAndAdvanceTheClock()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();

        var result = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 3, false, false));

        // Each hour restores a tenth of each maximum: health 5 -> 20, magicka 0 -> 6, fatigue 10 -> 40.
        Assert.True(result.Executed);
        Assert.Equal(ArenaRestOutcomeV02.RestComplete, result.Outcome);
        Assert.Equal(3, result.CompletedHours);
        // 600 + 3 hours x 60 = 780.
        Assert.Equal(780, dungeon.RestCamp.WorldMinutes);
        Assert.Equal((20, 6, 40), (rpg.Health, rpg.Magicka, rpg.FatigueStored));
        // The dungeon's player health mirrors the rpg state after the rest.
        Assert.Equal(20, dungeon.Player.Health);
        Assert.Equal(1, dungeon.RestCamp.CompletedRestCount);
    }

    [Fact]
    public void UntilFullyHealed_StopsOnceEveryVitalIsFull()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();

        var result = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.UntilFullyHealed, 0, false, false));

        // Ten hours fill every maximum from any starting value.
        Assert.Equal(ArenaRestOutcomeV02.RestCompleteFullyHealed, result.Outcome);
        // Fatigue is the slowest to fill, from 10 by 10 per hour, and every vital is capped at its
        // maximum.
        Assert.Equal(10, result.CompletedHours);
        Assert.Equal((50, 20, 100), (rpg.Health, rpg.Magicka, rpg.FatigueStored));
        // In this mode the requested hour count of 0 is stored as given.
        Assert.Equal(0, dungeon.RestCamp.LastRequestedHours);
    }

    [Fact]
    public void Denials_FollowTheirPrecedenceAndChangeNothing()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();

        // A missing room is reported before nearby enemies.
        var both = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 2, true, true));
        // The third argument is the no-room flag and the fourth the hostile flag. With only
        // hostiles set, that denial surfaces.
        var hostile = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 2, false, true));
        // 25 hours is out of range, so the duration is refused before any hour runs.
        var tooLong = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 25, false, false));
        // Cancel wins even with both denial flags set, so it is checked first.
        var cancelled = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.Cancel, 2, true, true));

        Assert.Equal(ArenaRestOutcomeV02.RestDeniedCityNoRoom, both.Outcome);
        Assert.Equal(ArenaRestOutcomeV02.RestDeniedHostileNearby, hostile.Outcome);
        Assert.Equal(ArenaRestOutcomeV02.InvalidDuration, tooLong.Outcome);
        Assert.Equal(ArenaRestOutcomeV02.Cancelled, cancelled.Outcome);
        Assert.All(new[] { both, hostile, tooLong, cancelled }, value => Assert.False(value.Executed));
        // All four calls ran on the same state, and none of them moved the clock, healed or
        // counted a rest.
        Assert.Equal(600, dungeon.RestCamp.WorldMinutes);
        Assert.Equal(5, rpg.Health);
        Assert.Equal(0, dungeon.RestCamp.CompletedRestCount);
    }

    [Fact]
    public void ScheduledInterruption_GrantsNothingForTheInterruptedHour()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();

        // The encounter is scheduled for hour 3, so hours 1 and 2 complete (5 + 5 + 5 = 15 health,
        // 600 + 120 = 720 minutes) and hour 3 grants nothing.
        var result = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 5, false, false, AuthorityInterruptionHour: 3));

        Assert.Equal(ArenaRestOutcomeV02.RestInterruptedByRandomEncounter, result.Outcome);
        Assert.True(result.Executed);
        Assert.Equal(2, result.CompletedHours);
        Assert.Equal(720, dungeon.RestCamp.WorldMinutes);
        Assert.Equal(15, rpg.Health);
        Assert.Equal(3, dungeon.RestCamp.LastInterruptionHour);
    }

    [Fact]
    public void SourceEncounter_InterruptsAfterTheHourItFallsIn()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();
        var seen = new List<(long, long)>();

        // The callback is asked once per hour with that hour's start and end minutes. Returning
        // true at end 720 lets the second hour finish before the rest stops.
        var result = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 4, false, false,
            SourceEncounterInterruption: (start, end) => { seen.Add((start, end)); return end == 720; }));

        Assert.Equal(new[] { (600L, 660L), (660L, 720L) }, seen);
        Assert.Equal(ArenaRestOutcomeV02.RestInterruptedByRandomEncounter, result.Outcome);
        Assert.Equal(2, result.CompletedHours);
        // Unlike the scheduled case, the encounter hour itself counts as completed, so the
        // recorded interruption hour is 2, not 3.
        Assert.Equal(2, dungeon.RestCamp.LastInterruptionHour);
    }

    [Fact]
    public void DeadPlayer_CannotRest()
    {
        var rpg = Wounded();
        // Health 0 is treated as dead before any hour runs.
        rpg.Health = 0;
        var dungeon = Dungeon();

        var result = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 2, false, false));

        Assert.Equal(ArenaRestOutcomeV02.RestInterruptedByDeath, result.Outcome);
        Assert.False(result.Executed);
        Assert.False(dungeon.Player.Alive);
        Assert.Equal(600, dungeon.RestCamp.WorldMinutes);
    }

    [Fact]
    public void CompletedRest_RemovesCorpses()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();
        // Only the corpse is removed, and its TargetAcquired flag is cleared. The pursuing actor
        // keeps its state.
        dungeon.Actors.Add(new ArenaActorRuntimeStateV01 { StableInstanceId = "rat-1", State = ArenaAiState.CorpseOrRemnant, TargetAcquired = true });
        dungeon.Actors.Add(new ArenaActorRuntimeStateV01 { StableInstanceId = "rat-2", State = ArenaAiState.Pursue });

        var result = Rest(rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 1, false, false));

        Assert.Equal(new[] { "rat-1" }, result.RemovedCorpseActorIds);
        Assert.Equal(ArenaAiState.Removed, dungeon.Actors[0].State);
        Assert.False(dungeon.Actors[0].TargetAcquired);
        Assert.Equal(ArenaAiState.Pursue, dungeon.Actors[1].State);
    }

    [Fact]
    public void Sequence_AdvancesOneHourPerStepAndRefusesToRunPastTheEnd()
    {
        var rpg = Wounded();
        var dungeon = Dungeon();
        // Begin sets up a two-hour sequence without advancing. Each AdvanceHour moves the clock by
        // 60 minutes.
        var sequence = ArenaRestCampRuntimeV02.Begin(new ArenaGlobalRpgRegistryV01(), rpg, dungeon, new ArenaRestCampRequestV02(ArenaRestModeV02.ExactHours, 2, false, false));

        var first = sequence.AdvanceHour();
        Assert.True(first.AdvancedHour);
        Assert.False(first.SequenceComplete);
        Assert.Equal(660, dungeon.RestCamp.WorldMinutes);
        var second = sequence.AdvanceHour();
        Assert.True(second.SequenceComplete);
        // Once the requested hours are done, a further step throws instead of resting past the
        // end.
        Assert.Throws<InvalidOperationException>(() => sequence.AdvanceHour());
    }
}
