namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Outcome of a paid service: the disposition, the gold before and after, and whether the
/// transaction was committed.
/// </summary>
public sealed record ArenaServiceTransactionResult(ArenaServiceTransactionDisposition Disposition, uint GoldBefore, uint GoldAfter, bool Committed);
