/*
 * Checks two town rules: a paid inn room counts only for the map whose service key holds it, and
 * the where-is direction reads negative Y as north.
 */
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.Population;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

public sealed class InnRestAndWhereIsTests
{
    [Fact]
    public void ARoomPaidAtThisMapsInnLetsThePlayerRestThereOnly()
    {
        // The controller's OpenService keys a service "SERVICE:map:level:instance".
        var commerce = new ArenaCommerceStateV01();
        commerce.Services["SERVICE:CITY_A:L0:INNKEEPER"] = new ArenaServiceInstanceStateV01
        {
            ServiceStableId = "SERVICE:CITY_A:L0:INNKEEPER",
            Family = ArenaServiceFamilyV01.Inn,
            RoomPaidUntil = ArenaTownServiceAuthorityV01.ComputeInnRoomExpiry(600, 1)
        };

        // CITY_A holds the room paid at minute 600, so it is not "without an active room"; CITY_B
        // has no service entry, so the same commerce state reports it as roomless.
        Assert.False(ArenaInnRestAuthorityV01.InCityWithoutActiveRoom(commerce, "CITY_A", "SETTLEMENT_CITY", 600));
        Assert.True(ArenaInnRestAuthorityV01.InCityWithoutActiveRoom(commerce, "CITY_B", "SETTLEMENT_CITY", 600));
    }

    [Fact]
    public void WhereIsPointsNorthAlongNegativeY()
    {
        // From (640, 640) to (640, 256) only Y falls, by 384, which is north; the next target adds
        // 384 to both X and Y, giving south-east.
        Assert.Equal("north", ArenaCitizenConversationAuthorityV01.WhereIsDirection(640, 640, 640, 256));
        Assert.Equal("south-east", ArenaCitizenConversationAuthorityV01.WhereIsDirection(640, 640, 1024, 1024));
    }
}
