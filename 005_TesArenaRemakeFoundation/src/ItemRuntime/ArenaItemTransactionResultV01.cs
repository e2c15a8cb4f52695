namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// Result of one inventory transaction: its id, whether it was committed, the result code and the
/// instance id of the item it produced or touched ("" when none).
/// </summary>
public sealed record ArenaItemTransactionResultV01(string TransactionId, bool Committed, string Code, string ItemInstanceId);
