namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Whether a paid inn room still gives rest, and for how many whole hours.
/// </summary>
public sealed record ArenaP27RoomRecoveryResult(bool Recovered, byte RecoveredHours);
