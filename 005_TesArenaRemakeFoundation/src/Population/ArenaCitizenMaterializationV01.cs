using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Deterministic outcome for materializing retained citizen animation state.
/// The same-seed prestate/poststate pair proves identical RNG consumption.
/// </summary>
public sealed record ArenaCitizenMaterializationV01(
    IReadOnlyList<ArenaCitizenStateV01> Citizens,
    IReadOnlyList<float> Elevations,
    uint RngPrestate,
    uint RngPoststate,
    ulong RngConsumptionCount,
    int RejectedPlacementCandidates);

/// <summary>
/// Same-seed retained-population replacements for citizens dropped by streaming
/// or saved-world boundaries; the caller supplies the unchanged sampling context.
/// </summary>
public sealed record ArenaCitizenRematerializationV01(
    IReadOnlyList<ArenaCitizenStateV01> Replacements,
    IReadOnlyList<float> Elevations,
    uint RngPrestate,
    uint RngPoststate,
    ulong RngConsumptionCount,
    int RejectedPlacementCandidates);

/// <summary>
/// Projection of world time onto citizen generation: day position, time band, generation mode and
/// active count. As a readonly record struct it compares by value, so two projections are equal
/// only when all five fields match.
/// </summary>
public readonly record struct ArenaCitizenTimeProjectionV01(
    long WorldMinutes,
    int MinuteOfDay,
    ArenaCitizenTimeBandV01 TimeBand,
    ArenaCitizenGenerationModeV01 GenerationMode,
    int ActiveCitizenCount);
