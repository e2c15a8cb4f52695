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
    public string ArrivalAnchorId { get; set; } = "";
    public int AuthoredFlags { get; set; }
    public string BaseSourceRecordId { get; set; } = "";
    public string BindingId { get; set; } = "";
    public string DestinationMapId { get; set; } = "";
    public string DirectFootprintAuthority { get; set; } = "";
    public string FourLevelOverrideAuthority { get; set; } = "";
    public bool HasSecondBlockRow { get; set; }
    public uint InitialRngState { get; set; }
    public string LocationId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string SeedAuthority { get; set; } = "";
    public string SourceName { get; set; } = "";
    public int SourceSlot { get; set; }
    public string TemplateSourceRecordId { get; set; } = "";
    public int WorldX { get; set; }
    public int WorldY { get; set; }
}
