using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Everything the world graph compiler reads: locations of the world registry, the maps in
/// catalog order with the bootstrap map last, their transitions, and the hashes of the three
/// inputs they came from.
/// </summary>
public sealed record ArenaCompleteWorldGraphInputV01(
    IReadOnlyList<ArenaWorldGraphLocationInputV01> Locations,
    IReadOnlyList<ArenaWorldGraphMapInputV01> Maps,
    IReadOnlyList<ArenaWorldGraphTransitionInputV01> Transitions,
    string CatalogSha256,
    string WorldRegistrySha256,
    string BootstrapPackageSha256);
