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

public sealed record ArenaNormalizedDoor
{
    public string DoorId { get; set; } = "";
    public int DoorType { get; set; }
    public string EndpointA { get; set; } = "";
    public string EndpointB { get; set; } = "";
    public int InitialState { get; set; }
    public string LevelId { get; set; } = "";
    public string Orientation { get; set; } = "";
    public int OriginalSourceWord { get; set; }
    public string PaletteId { get; set; } = "";
    public string RegionA { get; set; } = "";
    public string RegionB { get; set; } = "";
    public string TransparencyMode { get; set; } = "";
    public string VisualFamilyId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
