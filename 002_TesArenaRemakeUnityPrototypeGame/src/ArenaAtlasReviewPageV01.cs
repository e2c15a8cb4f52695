using System.Collections.Generic;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One page of matching atlas entries. PageIndex is the page actually returned (a requested
/// index out of range is clamped); TotalPages is at least 1, even with no match.
/// </summary>
public sealed record ArenaAtlasReviewPageV01(
    IReadOnlyList<ArenaAtlasReviewEntryV01> Entries,
    int PageIndex,
    int TotalEntries,
    int TotalPages);
