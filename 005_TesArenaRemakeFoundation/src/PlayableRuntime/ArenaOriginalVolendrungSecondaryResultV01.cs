/*
 * Immutable result of a secondary proc roll, including its threshold and suppression end minute.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public sealed record ArenaOriginalVolendrungSecondaryResultV01(
    bool ProcSucceeded,
    bool StatusApplied,
    int Threshold,
    int PercentRoll,
    long SuppressedUntilWorldMinute);
