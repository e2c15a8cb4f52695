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
    public string ParentMapId { get; set; } = "";
    public string InteriorMapId { get; set; } = ""; // name
    public string SourceRecordId { get; set; } = ""; // name
    public string SourceMifName { get; set; } = "";
    public string SourceMifSha256 { get; set; } = ""; // name
    public string InteriorLocationId { get; set; } = ""; // name
    public string ParentLocationId { get; set; } = ""; // name
    public int StartingLevelIndex { get; set; } // name
    public string EntryArrivalAnchorId { get; set; } = ""; // name
    public object ReturnBinding { get; set; } // ??
}
