/*
 * Purchase and Credit work out the player's gold after a service transaction, write a service
 * entry into the route store, and return the outcome as a transaction record. Both check gold
 * bounds before claiming the transaction id, so a refused price leaves the id unclaimed, and a
 * repeated id is refused without changing gold. Neither method writes gold itself: the caller
 * applies GoldAfter.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The gold side of a service route: a purchase debits the price, a pawn credits it. Each
    /// transaction id applies once; the record carries the player's gold after it.
    /// </summary>
    public static class ArenaUniversalServiceRuntimeV01
    {
        public static ArenaUniversalServiceTransactionV01 Purchase(
            ArenaUniversalEngineStateV01 engines,
            string transactionId,
            string serviceStableId,
            ArenaUniversalServiceKindV01 serviceKind,
            uint price,
            uint goldBefore,
            long gameSessionGenerationId)
        {
            // A refusal returns goldBefore unchanged; price 50 with 30 gold is refused, while
            // price equal to gold succeeds and leaves 0.
            if (goldBefore < price) return new ArenaUniversalServiceTransactionV01(false, "NOT ENOUGH GOLD", goldBefore);
            if (!ArenaProductRouteStateStoreV01.Claim(engines, transactionId))
                return new ArenaUniversalServiceTransactionV01(false, "SERVICE TRANSACTION ALREADY APPLIED", goldBefore);
            ArenaProductRouteStateStoreV01.Require(engines)["SERVICE:" + gameSessionGenerationId + ":" + serviceStableId] = serviceKind.ToString();
            return new ArenaUniversalServiceTransactionV01(true, "SERVICE PURCHASED", goldBefore - price);
        }

        public static ArenaUniversalServiceTransactionV01 Credit(
            ArenaUniversalEngineStateV01 engines,
            string transactionId,
            string serviceStableId,
            uint price,
            uint goldBefore,
            long gameSessionGenerationId)
        {
            // The check is a subtraction so that it cannot overflow uint itself; with goldBefore
            // at uint.MaxValue - 10, a price of 11 is refused.
            if (uint.MaxValue - goldBefore < price) return new ArenaUniversalServiceTransactionV01(false, "GOLD LIMIT REACHED", goldBefore);
            if (!ArenaProductRouteStateStoreV01.Claim(engines, transactionId))
                return new ArenaUniversalServiceTransactionV01(false, "SERVICE TRANSACTION ALREADY APPLIED", goldBefore);
            ArenaProductRouteStateStoreV01.Require(engines)["SERVICE:" + gameSessionGenerationId + ":" + serviceStableId] = "PAWN";
            return new ArenaUniversalServiceTransactionV01(true, "SERVICE CREDITED", goldBefore + price);
        }
    }
}
