using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The interaction records of one MIF level: its locks, its triggers (text and sound indices) and
/// the targets listed beside them.
/// </summary>
public sealed record MifInteractionMetadata(
    int LevelIndex,
    IReadOnlyList<MifLockRecordMetadata> Locks,
    IReadOnlyList<MifTriggerRecordMetadata> Triggers)
{
    public IReadOnlyList<MifTargetRecordMetadata> Targets { get; init; } = Array.Empty<MifTargetRecordMetadata>();
}
