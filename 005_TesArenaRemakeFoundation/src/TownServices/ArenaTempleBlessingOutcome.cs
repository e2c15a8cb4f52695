namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// Result of a temple donation: whether the blessing applies, the donation timestamp to store,
/// the donation and the blessing increment it gives.
/// </summary>
public sealed record ArenaTempleBlessingOutcome(bool BlessingApplied, uint StoredDonationTimestamp, ushort Donation, ushort BlessingIncrement);
