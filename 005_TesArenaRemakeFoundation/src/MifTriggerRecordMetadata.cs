namespace TesArenaRemake.Foundation;

/// <summary>
/// Four-byte TRIG record: cell X, cell Y, then signed text and sound indices; a negative index
/// means the trigger has no text or no sound.
/// </summary>
public sealed record MifTriggerRecordMetadata(int X, int Y, int TextIndex, int SoundIndex);
