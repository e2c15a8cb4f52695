namespace TesArenaRemake.Foundation;

/// <summary>
/// One transition of a map's package as the world graph loader reads it.
/// </summary>
public sealed record ArenaWorldGraphTransitionInputV01(
    string TransitionId,
    string MapId,
    string LevelId,
    int X,
    int Y,
    string Kind,
    string DestinationId,
    string SourceAssetId,
    string ActivationPolicy,
    string ReciprocityPolicy,
    string Authority);
