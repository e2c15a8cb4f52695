using System.Collections.Generic;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The automap as the player left it: the map and level shown, the view's pan and zoom, the
/// player's marker, the revealed cells and the levels visited recently.
/// </summary>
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
