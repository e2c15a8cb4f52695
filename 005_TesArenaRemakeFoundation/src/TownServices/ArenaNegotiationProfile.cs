namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Merchant and player values one haggle starts from: the venue value, the two merchant
/// attributes derived from it (A sets the acceptable boundary and attempt budget, B the
/// counteroffer slope) and the player's personality percent.
/// </summary>
public sealed record ArenaNegotiationProfile(
    byte VenueValue,
    byte MerchantAttributeA,
    byte MerchantAttributeB,
    byte PlayerPersonalityPercent);
