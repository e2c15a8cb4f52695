namespace TesArenaRemake.Foundation
{
    /// <summary>Deterministic cache counters. Byte counts are estimated decoded retention.</summary>
    public sealed record ArenaCacheSnapshot(long BudgetBytes, long CurrentBytes, int EntryCount);
}
