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

public sealed class ArenaWorldLocationDefinitionV02
{
    public bool Active { get; set; }
    public string ArrivalAnchorId { get; set; } = "";
    public int AuthoredFlags { get; set; }
    public string DestinationMapId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool HiddenCoordinateCandidate { get; set; }
    public bool IsBootstrapLocation { get; set; }
    public bool IsTravelDestination { get; set; }
    public ArenaWorldLocationClassV02 LocationClass { get; set; }
    public string LocationId { get; set; } = "";
    public string ProvinceId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string QuestDisplayName { get; set; } = "";
    public string SourceName { get; set; } = "";
    public uint SourceSeed { get; set; }
    public int SourceSlot { get; set; }
    public int WorldX { get; set; }
    public int WorldY { get; set; }
}
