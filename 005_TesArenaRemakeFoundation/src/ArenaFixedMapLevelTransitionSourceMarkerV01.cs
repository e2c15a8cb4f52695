namespace TesArenaRemake.Foundation;

/// <summary>
/// One *LEVELUP or *LEVELDOWN wall found in a fixed map, with the source files it was read from.
/// Authority stays blank until the destination pairing is known.
/// </summary>
public sealed record ArenaFixedMapLevelTransitionSourceMarkerV01(
    string MarkerId,
    string MapId,
    string Kind,
    string Directive,
    string NumericMifSha256,
    string InfSha256,
    int LevelIndex,
    int X,
    int Y,
    string SourceLayer,
    string SourceKind,
    string SourceAssetId,
    string Authority);
