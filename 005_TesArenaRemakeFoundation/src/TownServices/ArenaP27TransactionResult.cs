namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Outcome of a paid service: the disposition, the gold before and after, and whether the
/// transaction was committed.
/// </summary>
public sealed record ArenaP27TransactionResult(ArenaP27TransactionDisposition Disposition, uint GoldBefore, uint GoldAfter, bool Committed);
