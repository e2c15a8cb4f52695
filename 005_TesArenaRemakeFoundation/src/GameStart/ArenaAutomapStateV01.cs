using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaAutomapStateV01
{
    public int Level { get; set; }
    public string LevelId { get; set; } = "";
    public string MapId { get; set; } = "";
    public float PanX { get; set; }
    public float PanY { get; set; }
    public int PlayerFacing { get; set; }
    public ArenaPoint2 PlayerLocation { get; set; }
    public List<ArenaAutomapVisitedLevelV02> RecentVisitedLevels { get; set; } = new();
    public HashSet<string> RevealedCellIds { get; set; } = new();
    public int VisitSequence { get; set; }
    public float Zoom { get; set; }
}
