namespace TesArenaRemake.Foundation;

/// <summary>
/// Two-byte TARG record: cell X and cell Y.
/// </summary>
public sealed record MifTargetRecordMetadata(int X, int Y);
