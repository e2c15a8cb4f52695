namespace TesArenaRemake.Foundation;

/// <summary>
/// The *CEILING directive of an INF file: height (default 100), optional box scale, the outdoor
/// dungeon flag and the texture line that followed it (null when none did).
/// </summary>
public sealed record InfCeilingMetadata(
    int Height,
    int? BoxScale,
    bool OutdoorDungeon,
    string TextureFilename);
