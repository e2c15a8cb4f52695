/*
 * Stores dialogue variables in the engines' route state store under a "DIALOGUE:"-prefixed key and
 * writes each transaction id at most once.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Dialogue variables set by product routes; a transaction applies once.</summary>
    public static class ArenaDialogueStateRuntimeV01
    {
        public static ArenaDialogueTransitionV01 Set(
            TesArenaRemake.Foundation.GameStart.ArenaUniversalEngineStateV01 engines,
            string transactionId,
            string variableId,
            string value)
        {
            var states = ArenaProductRouteStateStoreV01.Require(engines);
            string key = "DIALOGUE:" + variableId;
            // When Claim refuses the transaction id, nothing is written, and the result reports
            // the stored value, or an empty string if none exists; a null value is stored as
            // empty.
            if (!ArenaProductRouteStateStoreV01.Claim(engines, transactionId))
                return new ArenaDialogueTransitionV01(false, states.TryGetValue(key, out var current) ? current : "");
            states[key] = value ?? "";
            return new ArenaDialogueTransitionV01(true, value ?? "");
        }
    }
}
