using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One decoded plane of a wilderness RMD template: index 0 is FLOR, 1 is MAP1 and 2 is MAP2, each
/// 64x64 words row by row.
/// </summary>
public sealed record ArenaWildernessRmdPlaneV01(
    int PlaneIndex,
    string Sha256,
    IReadOnlyList<int> Words);
