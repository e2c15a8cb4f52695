/*
 * Exercises CombatScenarioState on the V01 combat fixture. Each test builds a fresh state from the
 * fixture definition, some after moving the enemy, turning the player or setting the monk flag. A
 * separate RNG seeded like the fixture predicts the rolls: the hit roll is the first draw and the
 * damage roll the second, and rejected attacks draw nothing. Reset returns the enemy, RNG and tick
 * to the fixture values, so the same fight replays with the same number of attacks.
 */
using TesArenaRemake.Foundation.CombatSimulation;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// The COMBAT-SCENARIO-V01 simulation: hit chance, RNG consumption, eligibility, death and reset.
/// </summary>
public sealed class CombatSimulationTests
{
    /// <summary>
    /// The command names the fixture's own player, enemy and weapon, so it passes eligibility
    /// unless the test has altered the definition.
    /// </summary>
    static CombatAttackCommand FixtureAttack(CombatScenarioState state)
        => new(state.Player.ActorId, state.Enemy.ActorId, state.Weapon.FixtureId);

    [Fact]
    public void RunToDeath_KillsAndRemovesTheFixtureEnemy()
    {
        var state = new CombatScenarioState(CombatScenarioV01Fixture.Create());

        int attacks = state.RunToDeath();

        // 12 health and at most 8 damage a hit need at least two hits.
        Assert.InRange(attacks, 2, 256);
        Assert.True(state.Enemy.IsDead);
        Assert.True(state.Enemy.IsRemoved);
        Assert.Equal(0, state.Enemy.Health);
    }

    [Fact]
    public void OriginalRng_IsTheMultiplicativeHigh16Generator()
    {
        var rng = new ArenaOriginalCombatRngV01(1);

        // The returned value is the top 16 bits of the new state: 7143469 >> 16 = 109, since 109 *
        // 65536 = 7143424.
        Assert.Equal(109, rng.NextUInt16());
        Assert.Equal(7143469u, rng.State);
        Assert.Equal(1UL, rng.ConsumptionCount);
    }

    [Fact]
    public void SubmitAttack_HitAndDamageFollowTheSeededRolls()
    {
        var state = new CombatScenarioState(CombatScenarioV01Fixture.Create());
        var twin = new ArenaOriginalCombatRngV01(CombatScenarioV01Fixture.Seed);
        // The twin takes the same first draw the state will use as its hit roll.
        ushort hitRoll = twin.NextUInt16();

        var result = state.SubmitAttack(FixtureAttack(state));

        // Equal levels, no bonuses, effective AC 15: chance one 128 - 15, chance two 256/100 + 51.
        Assert.Equal((113, 53, 113), (result.Hit.ChanceOne, result.Hit.ChanceTwo, result.Hit.EffectiveThreshold));
        // The hit is decided by the roll's low byte against the threshold. A roll whose value mod
        // 256 is 112 hits, and 113 misses.
        bool hit = hitRoll % 256 < 113;
        Assert.Equal(hit, result.Hit.Hit);
        if (hit)
        {
            // The second draw gives damage from 1 to 8, taken off the enemy's 12 health.
            int damage = 1 + twin.NextUInt16() % 8;
            Assert.Equal(damage, result.Damage.Damage);
            Assert.Equal(12 - damage, state.Enemy.Health);
            Assert.Equal(2UL, state.Rng.ConsumptionCount);
        }
        else
        {
            Assert.False(result.Damage.Occurred);
            Assert.Equal(12, state.Enemy.Health);
            Assert.Equal(1UL, state.Rng.ConsumptionCount);
        }
        // Whichever branch ran, both generators have advanced through the same draws.
        Assert.Equal(twin.State, state.Rng.State);
    }

    [Fact]
    public void SubmitAttack_MonkOrAcrobatTargetFallsBackToTheLevelFloor()
    {
        var definition = CombatScenarioV01Fixture.Create();
        definition.Enemy.UsesMonkOrAcrobatHitAdjustment = true;
        var state = new CombatScenarioState(definition);

        var result = state.SubmitAttack(FixtureAttack(state));

        // 113 * 8 / 256 = 3 (integer), times level + 1 = 6; the floor 53 wins.
        Assert.Equal((6, 53), (result.Hit.ChanceOne, result.Hit.EffectiveThreshold));
    }

    [Fact]
    public void SubmitAttack_OutOfRangeIsRejectedWithoutConsumingRng()
    {
        var definition = CombatScenarioV01Fixture.Create();
        // Moving the enemy five units along z puts it out of attack range.
        definition.Enemy.Position = new CombatVector3(0, 0, 5);
        var state = new CombatScenarioState(definition);

        var result = state.SubmitAttack(FixtureAttack(state));

        Assert.False(result.Eligibility.Eligible);
        Assert.Equal("OUT_OF_RANGE", result.Eligibility.Reason);
        Assert.Null(result.Hit);
        Assert.Equal(0UL, state.Rng.ConsumptionCount);
        // A rejected attack still advances the simulation tick by one.
        Assert.Equal(1, state.SimulationTick);
        // Initialization, request and eligibility are traced; the reset is the fourth event.
        Assert.Equal(4, state.Reset(new CombatResetCommand()).EventSequence);
    }

    [Fact]
    public void SubmitAttack_TargetBehindTheActorFailsTheFacingCheck()
    {
        var definition = CombatScenarioV01Fixture.Create();
        // Turning the player to face negative z leaves the fixture enemy behind them.
        definition.Player.Forward = new CombatVector3(0, 0, -1);
        var state = new CombatScenarioState(definition);

        Assert.Equal("FACING_REQUIREMENT_FAILED", state.SubmitAttack(FixtureAttack(state)).Eligibility.Reason);
    }

    [Fact]
    public void SubmitAttack_ChecksIdsAndWeaponBeforeGeometry()
    {
        var state = new CombatScenarioState(CombatScenarioV01Fixture.Create());

        Assert.Equal("TARGET_NOT_FOUND", state.SubmitAttack(new CombatAttackCommand(state.Player.ActorId, "nobody", state.Weapon.FixtureId)).Eligibility.Reason);
        Assert.Equal("ACTOR_NOT_FOUND", state.SubmitAttack(new CombatAttackCommand("nobody", state.Enemy.ActorId, state.Weapon.FixtureId)).Eligibility.Reason);
        Assert.Equal("WEAPON_FIXTURE_MISMATCH", state.SubmitAttack(new CombatAttackCommand(state.Player.ActorId, state.Enemy.ActorId, "weapon_99")).Eligibility.Reason);
        // None of these rejections drew from the RNG.
        Assert.Equal(0UL, state.Rng.ConsumptionCount);
    }

    [Fact]
    public void SubmitAttack_OnADeadTargetIsRejectedAndFlagsNothingAgain()
    {
        var state = new CombatScenarioState(CombatScenarioV01Fixture.Create());
        state.RunToDeath();
        // This snapshot lets the test show the rejected attack draws nothing more.
        ulong rolls = state.Rng.ConsumptionCount;

        var result = state.SubmitAttack(FixtureAttack(state));

        Assert.Equal("TARGET_DEAD", result.Eligibility.Reason);
        // A rejected attack on a dead target carries no death result, so death is reported only
        // once.
        Assert.Null(result.Death);
        Assert.Equal(rolls, state.Rng.ConsumptionCount);
    }

    [Fact]
    public void Reset_RestoresTheFixtureAndReplaysTheSameFight()
    {
        var definition = CombatScenarioV01Fixture.Create();
        var state = new CombatScenarioState(definition);
        int firstRun = state.RunToDeath();

        var reset = state.Reset(new CombatResetCommand());

        Assert.Equal(CombatEventTypes.ScenarioReset, reset.EventType);
        Assert.Same(reset, state.LastResetEvent);
        Assert.False(reset.DeathState);
        Assert.Equal((12, false, false), (state.Enemy.Health, state.Enemy.IsDead, state.Enemy.IsRemoved));
        // The RNG returns to the fixture seed, its draw count to 0 and the tick to 0, which is
        // what lets the second run replay the first.
        Assert.Equal((CombatScenarioV01Fixture.Seed, 0UL, 0), (state.Rng.State, state.Rng.ConsumptionCount, state.SimulationTick));
        // The run worked on copies: the definition still holds the frozen values.
        Assert.Equal(12, definition.Enemy.Health);
        // The same seed and the same fixture give the same number of attacks to kill.
        Assert.Equal(firstRun, state.RunToDeath());
    }

    [Fact]
    public void RunToDeath_ThrowsWhenTheCapIsReachedFirst()
    {
        var state = new CombatScenarioState(CombatScenarioV01Fixture.Create());

        // A cap of one attack cannot remove 12 health when a hit does at most 8, so the cap is
        // reached first.
        Assert.Throws<InvalidOperationException>(() => state.RunToDeath(1));
    }
}
