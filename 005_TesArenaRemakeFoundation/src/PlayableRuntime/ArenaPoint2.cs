namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// A point on a map in arena units (X east, Y south).
/// </summary>
public record struct ArenaPoint2(int X, int Y);
