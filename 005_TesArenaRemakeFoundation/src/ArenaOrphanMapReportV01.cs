/*
 * Holds one immutable report: schema, result, compiler id, map counts, orphan map ids, and active
 * system record ids with their disposition.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Record equality compares the two list properties with their default Equals, which for
    /// standard lists means by reference, not by contents.
    /// </summary>
    public sealed record ArenaOrphanMapReportV01(
        string Schema,
        string Result,
        string CompilerId,
        int MapCount,
        int ReachableMapCount,
        int OrphanActiveMapCount,
        IReadOnlyList<string> OrphanMapIds,
        int ActiveSystemRecordCount,
        IReadOnlyList<string> ActiveSystemRecordIds,
        string ActiveSystemRecordDisposition);
}
