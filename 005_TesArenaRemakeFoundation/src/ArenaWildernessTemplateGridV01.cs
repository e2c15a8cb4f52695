/*
 * Carries a generated wilderness template grid with its RNG states, draw count, wall-mask data,
 * template ids and their hash, and selection tallies.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Record equality compares the list members by reference, so separately built grids with equal
    /// contents are unequal.
    /// </summary>
    public sealed record ArenaWildernessTemplateGridV01(
        string Schema,
        string Result,
        string GeneratorId,
        int Width,
        int Height,
        uint InitialRngState,
        uint PostRngState,
        int RngDrawCount,
        string SettlementBaseMifContext,
        int WallMask,
        int WallMaskedCellCount,
        int WallFillTemplateId,
        string TemplateIdsSha256,
        IReadOnlyList<int> TemplateIds,
        IReadOnlyList<ArenaWildernessBucketSelectionCountV01> BucketSelectionCounts,
        IReadOnlyList<ArenaWildernessTemplateSelectionCountV01> FinalTemplateCounts,
        IReadOnlyList<ArenaWildernessForcedTemplateV01> ForcedTemplates,
        string SourceAuthority);
}
