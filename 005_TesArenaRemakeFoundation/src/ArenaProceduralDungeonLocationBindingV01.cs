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

public sealed class ArenaProceduralDungeonLocationBindingV01
{
    public string BindingId { get; set; } = ""; // name
    public string LocationId { get; set; } = "";
    public string DestinationMapId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string SourceSlot { get; set; } = ""; // str
    public string SourceName { get; set; } = ""; // str
    public int AuthoredFlags { get; set; }
    public bool HasSecondBlockRow { get; set; }
    public int InitialRngState { get; set; } // name
    public int WorldX { get; set; } // name
    public int WorldY { get; set; } // name
    public string ArrivalAnchorId { get; set; } = "";
    public string SeedAuthority { get; set; } = "";
    public string DirectFootprintAuthority { get; set; } = "";
    public string FourLevelOverrideAuthority { get; set; } = "";
    public string BaseSourceRecordId { get; set; } = "";
    public string TemplateSourceRecordId { get; set; } = "";
}
