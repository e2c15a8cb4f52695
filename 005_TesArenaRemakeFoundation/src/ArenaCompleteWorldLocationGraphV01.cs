using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Locations of the world joined by their edges. Record equality compares the edge list by
    /// reference.
    /// </summary>
    public sealed record ArenaCompleteWorldLocationGraphV01(
        string Schema,
        string Result,
        string CompilerId,
        int LocationCount,
        int EdgeCount,
        IReadOnlyList<ArenaWorldLocationGraphEdgeV01> Edges);
}
