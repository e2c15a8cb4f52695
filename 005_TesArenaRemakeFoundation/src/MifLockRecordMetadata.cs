namespace TesArenaRemake.Foundation;

/// <summary>
/// Three-byte LOCK record: cell X, cell Y and lock level.
/// </summary>
public sealed record MifLockRecordMetadata(int X, int Y, int LockLevel);
