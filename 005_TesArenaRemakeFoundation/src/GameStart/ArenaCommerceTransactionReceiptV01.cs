namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The outcome of committing a commerce request: whether it committed, its result code, the
/// price paid (or received) and the player's gold afterwards.
/// </summary>
public sealed class ArenaCommerceTransactionReceiptV01
{
    public string TransactionId { get; set; } = "";
    public bool Committed { get; set; }
    public string ResultCode { get; set; } = "";
    public uint Price { get; set; }
    public uint GoldAfter { get; set; }
}
