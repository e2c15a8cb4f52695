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

// DRAFT ctor: C(?, ?, ?, ?, string, string, string, string, bool, string)
public sealed record ArenaNormalizedAnchor
{
    public string AnchorId { get; set; } = "";
    public string Authority { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int OriginalEntityIndex { get; set; } // name
    public double SubcellX { get; set; }
    public double SubcellY { get; set; }
    public string SourceRecordId { get; set; } = "";
    public string Role { get; set; } = "";
    public object SourceLightIntensity { get; set; } // ??
    public string Family { get; set; } = ""; // name
    public object FixtureEligible { get; set; } // ??
    public int? SourceFlatProperties { get; set; }
    public int SourceYOffsetArenaUnits { get; set; }
    public object SourceTriggerCallbackBSelector { get; set; } // ??
}
