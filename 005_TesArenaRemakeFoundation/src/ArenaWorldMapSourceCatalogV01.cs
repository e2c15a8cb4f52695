/*
 * Groups world map source records under one catalog-wide hash string; it only holds data, and both
 * properties start empty, never null.
 */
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

public sealed class ArenaWorldMapSourceCatalogV01
{
    public List<ArenaWorldMapSourceRecordV01> Records { get; set; } = new();
    public string GlobalBsaSha256 { get; set; } = "";
}
