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

// DRAFT ctor: C(string, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, string, ?, ?, ?, ?)
public sealed class ArenaSettlementInteriorPackageMaterializationDescriptorV01
{
    public string TemplateMapId { get; set; } = "";
    public string TemplateLocationId { get; set; } = "";
    public string SourceMifName { get; set; } = "";
    public string TargetMapId { get; set; } = "";
    public string TargetLocationId { get; set; } = "";
    public string TemplateParentMapId { get; set; } = "";
    public string TargetParentMapId { get; set; } = "";
    public string TemplateParentLocationId { get; set; } = "";
    public string TargetParentLocationId { get; set; } = "";
    public int StartingLevelIndex { get; set; }
    public string TargetEntryArrivalAnchorId { get; set; } = "";
    public string TargetReturnTransitionId { get; set; } = ""; // str
    public string TargetReturnDestinationId { get; set; } = "";
    public string Schema { get; set; } = "";
    public string SourcePrimaryRecordId { get; set; } = "";
    public string SourceMifSha256 { get; set; } = "";
}
