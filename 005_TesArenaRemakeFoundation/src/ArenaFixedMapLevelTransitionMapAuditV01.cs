namespace TesArenaRemake.Foundation;

/// <summary>
/// Per-map line of the fixed-map level-transition audit: its level count and how many LevelUp and
/// LevelDown markers its MIF holds.
/// </summary>
public sealed record ArenaFixedMapLevelTransitionMapAuditV01(
    string MapId,
    string LocationId,
    string MifName,
    int LevelCount,
    int MarkerCount,
    int LevelUpMarkerCount,
    int LevelDownMarkerCount,
    string PairingDisposition);
