using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Transitions whose destination leads back to their source, and those that do not. Record
    /// equality compares the id list by reference.
    /// </summary>
    public sealed record ArenaTransitionReciprocityReportV01(
        string Schema,
        string Result,
        string CompilerId,
        int TransitionCount,
        int ReciprocalTransitionCount,
        int NonReciprocalTransitionCount,
        IReadOnlyList<string> NonReciprocalTransitionIds);
}
