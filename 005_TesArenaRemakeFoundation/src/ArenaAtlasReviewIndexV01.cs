/*
 * Carries an atlas review index as one value: schema, result and compiler strings, three entry
 * counts, and the list of review entries.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaAtlasReviewIndexV01(
        string Schema,
        string Result,
        string CompilerId,
        int EntryCount,
        int MaterializedEntryCount,
        int PhysicalEntryCount,
        IReadOnlyList<ArenaAtlasReviewEntryV01> Entries);
}
