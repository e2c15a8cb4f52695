/*
 * Moves a campaign state from an expected value to a destination through the engine's product
 * route store, under a key prefixed with CAMPAIGN:.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Campaign states moved by product routes, kept in the engine's route table.</summary>
    public static class ArenaCampaignStateRuntimeV02
    {
        public static ArenaCampaignTransitionResultV02 Transition(
            TesArenaRemake.Foundation.GameStart.ArenaUniversalEngineStateV01 engines,
            string campaignStateId,
            string expectedState,
            string destinationState)
        {
            // A blank id is refused before the store is touched, so no key made of the bare
            // CAMPAIGN: prefix is ever looked up.
            if (string.IsNullOrWhiteSpace(campaignStateId)) return new ArenaCampaignTransitionResultV02(false, "CAMPAIGN AUTHORITY REQUIRED");
            return ArenaProductRouteStateStoreV01.Transition(engines, "CAMPAIGN:" + campaignStateId, expectedState, destinationState)
                ? new ArenaCampaignTransitionResultV02(true, destinationState)
                : new ArenaCampaignTransitionResultV02(false, "CAMPAIGN STATE UNCHANGED");
        }
    }
}
