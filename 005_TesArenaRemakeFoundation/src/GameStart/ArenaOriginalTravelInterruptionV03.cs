/*
 * Immutable record of a transaction's advanced minutes and its projected clock, RNG and weather
 * state.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Generated record equality compares ProjectedWeatherByBand by list reference, not by its bytes.
/// </summary>
public sealed record ArenaOriginalTravelInterruptionV03(
    string TransactionId,
    int MinutesAdvanced,
    long ProjectedWorldMinutes,
    long ProjectedClockMinuteSequence,
    uint ProjectedRngState,
    ulong ProjectedRngConsumptionCount,
    long ProjectedWeatherGenerationSequence,
    long ProjectedWeatherGenerationDay,
    IReadOnlyList<byte> ProjectedWeatherByBand);
