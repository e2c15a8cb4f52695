using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Map layers made ready for the V02 importer without reading a MIF file: the source MIF they
/// stand for, its start points and starting level, the FLOR/MAP1/MAP2 words of each level and the
/// transitions already bound to cells (for example a settlement's building entrances).
/// </summary>
public sealed class ArenaPreparedMapImportV01
{
    public string MifName { get; init; } = "";
    public string MifSha256 { get; init; } = "";
    public int StartingLevelIndex { get; init; }
    public IReadOnlyList<MifStartPointMetadata> StartPoints { get; init; } = Array.Empty<MifStartPointMetadata>();
    public IReadOnlyList<ArenaPreparedMapLevelV01> Levels { get; init; } = Array.Empty<ArenaPreparedMapLevelV01>();
    public IReadOnlyList<ArenaNormalizedTransition> BoundTransitions { get; init; } = Array.Empty<ArenaNormalizedTransition>();
    /// <summary>The distant land of a settlement exterior, set when its transitions are bound; null elsewhere.</summary>
    public ArenaSettlementDistantLandProfileV01 DistantLandProfile { get; init; }
}
