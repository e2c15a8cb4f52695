using TesArenaRemake.Foundation.TownServices;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One open haggle at a service: its id, the service and transaction kind it belongs to, the
/// stock entry it is about (blank for none) and the negotiation state the offers move.
/// </summary>
public sealed class ArenaCommerceNegotiationSessionV01
{
    public string NegotiationId { get; set; } = "";
    public string ServiceStableId { get; set; } = "";
    public ArenaCommerceTransactionKindV01 Kind { get; set; }
    public string StockEntryId { get; set; } = "";
    public uint WorldTime { get; set; }
    public ArenaNegotiationState State { get; set; }
}
