using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Every level transition of every map, with how many resolve to a known destination. Record
    /// equality compares the transition list by reference.
    /// </summary>
    public sealed record ArenaCompleteTransitionGraphV01(
        string Schema,
        string Result,
        string CompilerId,
        int MapCount,
        int TransitionCount,
        int ResolvedTransitionCount,
        IReadOnlyList<ArenaWorldGraphTransitionInputV01> Transitions);
}
