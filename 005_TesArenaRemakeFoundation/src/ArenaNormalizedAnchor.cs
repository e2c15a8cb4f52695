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

public sealed record ArenaNormalizedAnchor
{
    public string AnchorId { get; set; } = "";
    public string Authority { get; set; } = "";
    public string EntityTemplateId { get; set; } = "";
    public string Family { get; set; } = "";
    public bool FixtureEligible { get; set; }
    public string FixtureFamilyId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string LineId { get; set; } = "";
    public int? OriginalEntityIndex { get; set; }
    public string RegionId { get; set; } = "";
    public string Role { get; set; } = "";
    public int? SourceFlatProperties { get; set; }
    public int? SourceLightIntensity { get; set; }
    public string SourceRecordId { get; set; } = "";
    public int? SourceTriggerCallbackBSelector { get; set; }
    public int SourceYOffsetArenaUnits { get; set; }
    public double SubcellX { get; set; }
    public double SubcellY { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public string ImportDisposition { get; set; } = "";
    public string AttachmentMode { get; set; } = "";
    public string BillboardMode { get; set; } = "";
    public string CollisionMode { get; set; } = "";
}
