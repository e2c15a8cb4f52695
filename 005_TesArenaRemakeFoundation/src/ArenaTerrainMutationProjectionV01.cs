namespace TesArenaRemake.Foundation;

/// <summary>
/// V.1 terrain mutation projection: optional wall and floor presence for one cell of a level.
/// </summary>
public sealed record ArenaTerrainMutationProjectionV01(
    string LevelId,
    int X,
    int Y,
    bool? WallPresent,
    bool? FloorPresent);
