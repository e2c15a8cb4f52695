using TesArenaRemake.Foundation.TownServices;
using Xunit;

namespace ArenaRebuilt.Tests.Foundation;

/// <summary>
/// Town service rules: a sale ask just above the merchant's offer, and a donation after the
/// blessing period has run out.
/// </summary>
public sealed class TownServiceAuthorityTests
{
    [Fact]
    public void SaleScore_AnAskJustAboveTheOfferScoresNearASureAccept()
    {
        Assert.Equal(253, ArenaTownServiceAuthorityV01.ComputeSaleAcceptanceScore(100, 200, 101, 128, 128));
    }

    [Fact]
    public void TempleBlessing_AfterExpiryStoresTheDonationTime()
    {
        var outcome = ArenaTownServiceAuthorityV01.EvaluateTempleBlessing(5000, 1000, 100, 100);
        Assert.True(outcome.BlessingApplied);
        Assert.Equal(5000u, outcome.StoredDonationTimestamp);
    }
}
