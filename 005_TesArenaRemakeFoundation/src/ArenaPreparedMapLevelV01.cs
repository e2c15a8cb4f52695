using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One level of a prepared map import: its index, the INF file that names its textures and flats,
/// its size and the FLOR, MAP1 and MAP2 words row by row (an empty MAP2 means no upper walls).
/// </summary>
public sealed record ArenaPreparedMapLevelV01(
    int LevelIndex,
    string InfName,
    int Width,
    int Height,
    IReadOnlyList<int> Flor,
    IReadOnlyList<int> Map1,
    IReadOnlyList<int> Map2);
