using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

public sealed record ArenaNormalizedLevel
{
    public int Height { get; set; }
    public bool IsStartingLevel { get; set; }
    public string LevelId { get; set; } = "";
    public int LevelIndex { get; set; }
    public string MapId { get; set; } = "";
    public string SourceInfoName { get; set; } = "";
    public int Width { get; set; }
}
