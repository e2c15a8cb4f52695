namespace TesArenaRemake.Foundation;

/// <summary>
/// A canonical map cell, as ArenaCoordinateBridgeV01 finds it for a point in Arena units.
/// </summary>
public readonly record struct ArenaCoordinateBridgeCellV01(int X, int Y);
