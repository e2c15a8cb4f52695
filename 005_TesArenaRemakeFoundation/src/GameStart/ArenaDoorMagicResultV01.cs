namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Result of a prepared door spell meeting a door: whether the spell's open effect was consumed
/// (Handled), whether the door changed, whether it is open now, and the reason code.
/// </summary>
public sealed record ArenaDoorMagicResultV01(bool Handled, bool Changed, bool Opened, string Code);
