namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// A repair offer: the price per day, how many days the repair takes and the price charged.
/// </summary>
public sealed record ArenaRepairQuote(uint DailyPrice, ushort DurationDays, uint ChargedPrice);
