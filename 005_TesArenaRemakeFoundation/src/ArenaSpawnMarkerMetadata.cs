/*
 * Immutable record holding one level start point's raw and Unity coordinates plus status flags,
 * compared by value.
 */
namespace TesArenaRemake.Foundation;

public sealed record ArenaSpawnMarkerMetadata(
    int LevelIndex,
    int StartPointIndex,
    int RawX,
    int RawY,
    double UnityX,
    double UnityZ,
    bool IsSet,
    bool InBounds,
    bool IsPrimary);
