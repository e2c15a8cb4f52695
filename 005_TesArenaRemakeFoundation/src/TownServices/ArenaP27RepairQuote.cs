namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// A repair offer: the price per day, how many days the repair takes and the price charged.
/// </summary>
public sealed record ArenaP27RepairQuote(uint DailyPrice, ushort DurationDays, uint ChargedPrice);
