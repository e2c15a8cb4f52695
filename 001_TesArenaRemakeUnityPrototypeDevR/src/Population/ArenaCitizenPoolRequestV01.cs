using System;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The sampling context of one citizen pool: the map and level, the generation mode, the player
/// position in Arena units, the level size in cells, the climate and weather of the presentation,
/// and the callbacks that accept a cell for an actor and give a cell's surface elevation.
/// </summary>
public sealed record ArenaCitizenPoolRequestV01(
    string MapId,
    int LevelIndex,
    ArenaCitizenGenerationModeV01 GenerationMode,
    int PlayerX,
    int PlayerY,
    int Width,
    int Height,
    string ClimateFamily,
    int WeatherDisplayCode,
    Func<int, int, bool> CellAcceptsActor,
    Func<int, int, float> CellElevation);
