using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Transitions whose destination names no map, location or anchor of the graph. Record
    /// equality compares the id list by reference.
    /// </summary>
    public sealed record ArenaOrphanTransitionReportV01(
        string Schema,
        string Result,
        string CompilerId,
        int TransitionCount,
        int OrphanTransitionCount,
        IReadOnlyList<string> OrphanTransitionIds);
}
