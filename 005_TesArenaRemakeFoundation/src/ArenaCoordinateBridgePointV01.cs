namespace TesArenaRemake.Foundation;

/// <summary>
/// A point in arena units (128 per map cell): X east, Y south.
/// </summary>
public sealed record ArenaCoordinateBridgePointV01(int X, int Y);
