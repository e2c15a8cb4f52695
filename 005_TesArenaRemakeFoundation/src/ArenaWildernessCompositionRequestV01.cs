/*
 * Plain immutable records carry a wilderness composition request and its results: selector buckets
 * with their template pools, selection counts per bucket and per template, and templates forced at
 * block coordinates.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaWildernessCompositionRequestV01(
        string Schema,
        string MapId,
        string LocationId,
        string BaseMifName,
        string BaseMifSha256,
        uint GeneratorSeed,
        string SettlementBaseMifContext,
        int WindowBlockX,
        int WindowBlockY);

    /// <summary>
    /// Record equality compares TemplateIds by list reference, not by contents, so two buckets
    /// holding equal ids in separate lists are unequal.
    /// </summary>
    public sealed record ArenaWildernessSelectorBucketV01(
        int BucketIndex,
        int UnsignedThreshold,
        int SourceTableOffset,
        int PoolCount,
        IReadOnlyList<int> TemplateIds);

    public sealed record ArenaWildernessBucketSelectionCountV01(
        int BucketIndex,
        int SelectionCount);

    public sealed record ArenaWildernessTemplateSelectionCountV01(
        int TemplateId,
        int SelectionCount);

    /// <summary>
    /// Ties one template id to one block position, with its source address kept as text.
    /// </summary>
    public sealed record ArenaWildernessForcedTemplateV01(
        int BlockX,
        int BlockY,
        int TemplateId,
        string SourceAddress);
}
