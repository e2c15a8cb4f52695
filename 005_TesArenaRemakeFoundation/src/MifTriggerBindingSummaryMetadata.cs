namespace TesArenaRemake.Foundation;

/// <summary>
/// Per MIF level: how many triggers it has, how many carry a text index and which INF text table
/// (key, riddle, lore) resolves it, and how many carry a sound index and whether INF names it.
/// </summary>
public sealed record MifTriggerBindingSummaryMetadata(
    int LevelIndex,
    int TriggerCount,
    int TextTriggerCount,
    int KeyTextMatchCount,
    int RiddleTextMatchCount,
    int LoreTextMatchCount,
    int UnresolvedTextCount,
    int SoundTriggerCount,
    int SoundMatchCount,
    int UnresolvedSoundCount);
