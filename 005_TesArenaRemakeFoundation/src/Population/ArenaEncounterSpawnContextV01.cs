/*
 * Bundles one encounter spawn's map, event, population arrays, elevations and RNG prestate into a
 * positional record.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Generated record equality compares the three arrays by reference, not by their contents.
/// </summary>
public sealed record ArenaEncounterSpawnContextV01(
    string MapId,
    int MapLevelIndex,
    string SpawnEventId,
    ArenaPopulationCell[] Cells,
    ArenaPopulationSubcell[] SubcellPositions,
    float[] Elevations,
    uint SourceRngPrestate,
    string RngAuthorityStatus);
