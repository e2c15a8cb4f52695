/*
 * Exercises the pure citizen and guard rules with no scene: a blocked citizen turning in place,
 * idling beside a calm player but not an armed one, the guard queue's single callback, and
 * ring-ordered guard placement.
 */
using TesArenaRemake.Foundation.Population;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

public sealed class StreetAuthorityTests
{
    [Fact]
    public void ABlockedCitizenTurnsInPlaceByTheObstacleDraw()
    {
        var citizen = new ArenaCitizenStateV01 { X = 320, Y = 320, Angle = 128 };
        var control = new ArenaCitizenControlV01(true, 0, false, false, false);

        // The player stands far off at (5000, 5000), so only the blocked flag and the draw of 4
        // decide the turn traced below.
        var turned = ArenaCitizenAuthorityV01.Move(citizen, 5000, 5000, control, true, 4);

        // 4 % 3 = 1, so two quarter turns: 128 + 256 = 384.
        Assert.True(turned.TurnedForObstacle);
        Assert.Equal((320, 320, 384), (turned.X, turned.Y, turned.Angle));
    }

    [Fact]
    public void ACitizenIdlesBesideACalmPlayerButWalksPastAnArmedOne()
    {
        var citizen = new ArenaCitizenStateV01 { X = 320, Y = 320, Angle = 0 };

        var calm = ArenaCitizenAuthorityV01.Move(citizen, 400, 320, new ArenaCitizenControlV01(true, 0, false, false, false), false, 0);
        // The two controls differ only in their fourth argument, the one the test treats as the
        // player being armed.
        var armed = ArenaCitizenAuthorityV01.Move(citizen, 400, 320, new ArenaCitizenControlV01(true, 0, false, true, false), false, 0);

        Assert.True(calm.IsIdling);
        Assert.False(armed.IsIdling);
        // Facing angle 0, the armed case moves one StepUnits along +Y and leaves X unchanged.
        Assert.Equal((320, 320 + ArenaCitizenAuthorityV01.StepUnits), (armed.X, armed.Y));
    }

    [Fact]
    public void TheGuardQueueCallsBackOnTheUpdateThatReachesZero()
    {
        var queue = ArenaGuardResponseAuthorityV01.ArmQueue();
        int callbacks = 0, updates = 0;
        // Advances until the counter reaches zero, counting both the updates and the callbacks
        // raised along the way.
        while (queue.UpdatesRemaining != 0)
        {
            var tick = ArenaGuardResponseAuthorityV01.AdvanceQueue(queue);
            queue = tick.State;
            updates++;
            if (tick.InvokeCallback) callbacks++;
        }

        Assert.Equal(ArenaGuardResponseAuthorityV01.QueueUpdates, updates);
        Assert.Equal(1, callbacks);
        // One more advance after zero raises no callback, so the callback fires only on the update
        // that reaches zero.
        Assert.False(ArenaGuardResponseAuthorityV01.AdvanceQueue(queue).InvokeCallback);
    }

    [Fact]
    public void AGuardTakesTheFirstAcceptedCellOfTheNearestRing()
    {
        // Around (5, 5), cell (6, 6) sits in the first ring and (4, 3) two rows away, so the
        // nearer accepted cell wins even though both pass the predicate.
        var placement = ArenaGuardResponseAuthorityV01.SelectPlacement(5, 5, (x, y) => (x, y) == (6, 6) || (x, y) == (4, 3));

        Assert.True(placement.Placed);
        Assert.Equal((6, 6), (placement.CellX, placement.CellY));
        Assert.False(ArenaGuardResponseAuthorityV01.SelectPlacement(5, 5, (_, _) => false).Placed);
    }
}
