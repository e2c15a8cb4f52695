/*
 * Runs the RPG creation and level-up runtimes against a one-race, one-class registry. The first
 * test rolls candidates from two drafts with the same seed to show the roll is deterministic and
 * within range. It then rerolls, spends the attribute pool through the allocation transaction, and
 * commits the draft into a new game. The second test adds experience up to the class threshold,
 * begins a level-up, spends every point on Strength, and commits, checking the result code of each
 * step along the way.
 */
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.GameStart;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Character creation's roll (ArenaCharacterCreationRuntimeV01.GenerateCandidate) as the creation
/// flow takes it, and a level-up from begin to commit (ArenaCharacterRuntimeV01).
/// </summary>
public sealed class CharacterCreationTests
{
    /// <summary>
    /// The enum names serve as both the registry's attribute list and the dictionary keys, so
    /// "Strength" and "Luck" below must match enum members.
    /// </summary>
    static readonly string[] AttributeNames = Enum.GetNames(typeof(ArenaAttributeIdV01));

    /// <summary>Race 2 with a male set of 30 percent (77 encoded) and a female set of 40 percent (102); class 3 casts spells.</summary>
    static ArenaGlobalRpgRegistryV01 Registry()
    {
        IReadOnlyDictionary<string, byte> Set(byte value) => AttributeNames.ToDictionary(name => name, _ => value);
        return new ArenaGlobalRpgRegistryV01
        {
            Attributes = AttributeNames.ToList(),
            Races = new() { new ArenaRaceDefinitionV01("RACE_2", 2, "TEST NORD", new[] { Set(77), Set(102) }) },
            Classes = new() { new ArenaClassDefinitionV01("CLASS_3", 3, "TEST SORCERER", 3, true) { ExperienceThresholdSeed = 900 } },
        };
    }

    static ArenaCharacterCreationDraftV01 Draft(ArenaGlobalRpgRegistryV01 registry)
    {
        // Both drafts use the same seed, so a draft and its twin produce identical rolls for as
        // long as they are rolled in step.
        var draft = ArenaCharacterCreationRuntimeV01.New(new ArenaRpgRngV01(0x2468ACE1));
        draft.Choice.Name = "Test Hero";
        draft.Choice.RaceId = 2;
        draft.Choice.ClassId = 3;
        // A SexVariant of true selects the second attribute set (102 encoded), which is why the
        // rolls land between 40 and 60 percent.
        draft.Choice.SexVariant = true;
        return draft;
    }

    static int Percent(ArenaGlobalRpgStateV01 state, string attribute) => ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(state.AttributesEncoded[attribute]);

    [Fact]
    public void Roll_IsDeterministicForASeed_StaysInTheRaceRange_AndIsAcceptedByTheCreationFlow()
    {
        var registry = Registry();
        var draft = Draft(registry);
        var twin = Draft(registry);

        var candidate = ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry, draft);
        var twinCandidate = ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry, twin);

        // GenerateCandidate stores the candidate it returns on the draft, and Commit later takes
        // that stored object.
        Assert.Same(candidate, draft.CandidateRpgState);
        Assert.Equal(candidate.AttributesEncoded, twinCandidate.AttributesEncoded);
        Assert.Equal(draft.AttributePool, twin.AttributePool);
        // The female set (40 percent) plus 0 to 20; the pool is 10 to 20 points.
        Assert.All(AttributeNames, name => Assert.InRange(Percent(candidate, name), 40, 60));
        Assert.InRange(draft.AttributePool, 10, 20);
        // A fresh candidate starts at full health.
        Assert.True(candidate.Health > 0 && candidate.Health == candidate.Derived.MaximumHealth);

        // A reroll continues the stream: a new candidate, the same again for the same seed.
        var reroll = ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry, draft);
        Assert.NotSame(candidate, reroll);
        Assert.Equal(reroll.AttributesEncoded, ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry, twin).AttributesEncoded);

        // The flow's own steps: the pool is spent point by point, then the confirmed draft commits.
        int pool = draft.AttributePool;
        int strength = Percent(reroll, "Strength");
        draft.Confirmed = true;
        // A confirmed draft still cannot commit while pool points are unspent.
        Assert.Throws<InvalidOperationException>(() => ArenaNewGameLoadoutResolverV01.Commit(draft, registry, new ArenaStartingLoadoutRegistryV01(), new ArenaGameSettingsV01()));
        for (int point = 0; point < pool; point++)
            Assert.True(ArenaAttributeAllocationTransactionV02.Apply(registry, draft, (ArenaAttributeIdV01)(point % 8), 1));
        // Once the pool is empty, further allocations are refused.
        Assert.False(ArenaAttributeAllocationTransactionV02.Apply(registry, draft, ArenaAttributeIdV01.Luck, 1));

        var game = ArenaNewGameLoadoutResolverV01.Commit(draft, registry, new ArenaStartingLoadoutRegistryV01(), new ArenaGameSettingsV01());

        Assert.Same(reroll, game.Rpg);
        Assert.Equal(strength + (pool + 7) / 8, Percent(game.Rpg, "Strength"));
        // The new game stores level 0 and displays level 1.
        Assert.Equal((0, 1, 2, 3), (game.Rpg.StoredLevel, game.Rpg.DisplayLevel, game.Rpg.RaceId, game.Rpg.ClassId));
    }

    [Fact]
    public void LevelUp_BeginAdjustCommit_RaisesTheLevelAndWritesTheBonusPoints()
    {
        var registry = Registry();
        var arenaClass = registry.Class(3);
        // The RNG state seeds the bonus-point roll made when the level-up begins.
        var player = new ArenaGlobalRpgStateV01 { ClassId = 3, DisplayLevel = 1, RngState = 0x13579BDF };
        // Every attribute and its recovery ceiling start at 128 encoded, which reads as 50
        // percent, as the Luck assertion below confirms.
        foreach (string name in AttributeNames) player.AttributesEncoded[name] = player.AttributeRecoveryCeilingsEncoded[name] = 128;
        ArenaCharacterRuntimeV01.AddExperience(player, 899);
        Assert.Equal("LEVEL_UP_NOT_DUE", ArenaCharacterRuntimeV01.TryBeginLevelUp(player, arenaClass).Code);
        ArenaCharacterRuntimeV01.AddExperience(player, 1);

        var begin = ArenaCharacterRuntimeV01.TryBeginLevelUp(player, arenaClass);

        Assert.True(begin.Advanced);
        Assert.Equal((1, 2), ((int)player.StoredLevel, player.DisplayLevel));
        var pending = player.PendingLevelUp;
        // The transaction id holds the new display level 2 and 900, which is both the current
        // experience and the class threshold here.
        Assert.Equal("LEVELUP:2:900", pending.TransactionId);
        Assert.InRange(pending.RemainingPoints, 10, 20);
        Assert.Equal("LEVEL_UP_ALREADY_PENDING", ArenaCharacterRuntimeV01.TryBeginLevelUp(player, arenaClass).Code);

        int points = pending.RemainingPoints;
        // Points cannot take Strength below the value it had when the level-up began.
        Assert.Equal("ATTRIBUTE_LEVEL_UP_BASELINE", ArenaCharacterRuntimeV01.AdjustPendingLevelUp(player, arenaClass, ArenaAttributeIdV01.Strength, -1).Code);
        // The loop starts at 1 and so leaves exactly one point unspent, which lets the test show
        // that commit is refused while points remain.
        for (int point = 1; point < points; point++)
            Assert.Equal("LEVEL_UP_POINT_ALLOCATED", ArenaCharacterRuntimeV01.AdjustPendingLevelUp(player, arenaClass, ArenaAttributeIdV01.Strength, 1).Code);
        Assert.Equal("LEVEL_UP_POINTS_REMAINING", ArenaCharacterRuntimeV01.CommitPendingLevelUp(player).Code);
        // Spending the last point both applies it and marks the allocation complete.
        var last = ArenaCharacterRuntimeV01.AdjustPendingLevelUp(player, arenaClass, ArenaAttributeIdV01.Strength, 1);
        Assert.True(last.Applied && last.Completed);

        var commit = ArenaCharacterRuntimeV01.CommitPendingLevelUp(player);

        Assert.True(commit.Committed);
        Assert.Null(player.PendingLevelUp);
        // Each point added one percent, so Strength ends at 50 + points.
        Assert.Equal(50 + points, Percent(player, "Strength"));
        // Committing raises the recovery ceiling along with the attribute.
        Assert.Equal(player.AttributesEncoded["Strength"], player.AttributeRecoveryCeilingsEncoded["Strength"]);
        Assert.Equal(50, Percent(player, "Luck"));
        // Experience is unchanged after the commit, so another level-up is not due.
        Assert.Equal("LEVEL_UP_NOT_DUE", ArenaCharacterRuntimeV01.TryBeginLevelUp(player, arenaClass).Code);
    }
}
