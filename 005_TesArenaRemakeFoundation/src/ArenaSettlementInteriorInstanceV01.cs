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

public sealed class ArenaSettlementInteriorInstanceV01
{
    public List<string> EntranceTransitionIds { get; set; } = new();
    public string EntryArrivalAnchorId { get; set; } = "";
    public int EntryRawX { get; set; }
    public int EntryRawY { get; set; }
    public string InteriorFamily { get; set; } = "";
    public string InteriorLocationId { get; set; } = "";
    public string InteriorMapId { get; set; } = "";
    public int InteriorVariant { get; set; }
    public string ParentLocationId { get; set; } = "";
    public string ParentMapId { get; set; } = "";
    public ArenaSettlementInteriorReturnBindingV01 ReturnBinding { get; set; } = new();
    public string SourceMifName { get; set; } = "";
    public string SourceMifSha256 { get; set; } = "";
    public string SourceRecordId { get; set; } = "";
    public int StartingLevelIndex { get; set; }
}
