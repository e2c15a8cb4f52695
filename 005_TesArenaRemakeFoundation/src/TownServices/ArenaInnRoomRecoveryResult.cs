namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Whether a paid inn room still gives rest, and for how many whole hours.
/// </summary>
public sealed record ArenaInnRoomRecoveryResult(bool Recovered, byte RecoveredHours);
