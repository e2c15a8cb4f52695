using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The engine's product-route state table (ProductRouteStates), shared by the interaction,
    /// dialogue, quest-route and campaign runtimes. Keys are "KIND:id"; a key that is absent is in
    /// its initial state, which any expected state accepts. Transaction ids already applied are
    /// kept under "TRANSACTION:id" so a replayed transaction does not apply twice.
    /// </summary>
    internal static class ArenaProductRouteStateStoreV01
    {
        public static Dictionary<string, string> Require(ArenaUniversalEngineStateV01 engines)
        {
            if (engines == null) throw new ArgumentNullException(nameof(engines));
            return engines.ProductRouteStates ??= new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>Moves the entry from the expected state to the destination; false when it stands elsewhere.</summary>
        public static bool Transition(ArenaUniversalEngineStateV01 engines, string key, string expectedState, string destinationState)
        {
            if (string.IsNullOrWhiteSpace(destinationState)) return false;
            var states = Require(engines);
            if (states.TryGetValue(key, out var current) && !string.Equals(current, expectedState ?? "", StringComparison.Ordinal))
                return false;
            states[key] = destinationState;
            return true;
        }

        /// <summary>Records the transaction; false when it was already applied.</summary>
        public static bool Claim(ArenaUniversalEngineStateV01 engines, string transactionId)
        {
            if (string.IsNullOrWhiteSpace(transactionId)) throw new ArgumentException("Transaction id is required.", nameof(transactionId));
            return Require(engines).TryAdd("TRANSACTION:" + transactionId, "COMMITTED");
        }
    }
}
