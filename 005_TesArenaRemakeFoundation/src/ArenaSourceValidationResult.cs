using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Outcome of checking a source session against the pinned original files: IsValid only when
    /// every required file is present and matches; Issues names what did not.
    /// </summary>
    public sealed record ArenaSourceValidationResult(bool IsValid, IReadOnlyList<string> Issues);
}
