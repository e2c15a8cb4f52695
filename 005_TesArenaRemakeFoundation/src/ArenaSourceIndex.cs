using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// The original files a source session found under its root, as relative paths (loose files
    /// and GLOBAL.BSA entries alike).
    /// </summary>
    public sealed record ArenaSourceIndex(IReadOnlyList<string> RelativePaths);
}
