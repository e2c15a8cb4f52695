namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// What a commerce request would do, worked out without changing any state: whether it would
/// commit, its result code, the price and the gold before and after.
/// </summary>
public sealed class ArenaCommerceTransactionPreviewV01
{
    public bool WouldCommit { get; set; }
    public string ResultCode { get; set; } = "";
    public uint Price { get; set; }
    public uint GoldBefore { get; set; }
    public uint GoldAfter { get; set; }
}
