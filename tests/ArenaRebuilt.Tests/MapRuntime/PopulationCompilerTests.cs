/*
 * Compiles the test package's level and expects exactly one actor, the creature from its single
 * spawn anchor, with the anchor's id, cell (0, 1) and level 0.
 */
using TesArenaRemake.Foundation.Population;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

public sealed class PopulationCompilerTests
{
    [Fact]
    public void TheCompilerPlacesTheSpawnAnchorsCreatureInItsCell()
    {
        var plan = ArenaPopulationCompilerV02.Compile(TestMapPackage.Create(), TestMapPackage.LevelId);

        var actor = Assert.Single(plan.Actors);
        Assert.Equal(TestMapPackage.MapId + ":MONSTER:0:1", actor.StableInstanceId);
        Assert.Equal("CREATURE", actor.ActorKind);
        Assert.Equal((0, 1), (actor.Cell.X, actor.Cell.Y));
        Assert.Equal(0, actor.Level);
    }
}
