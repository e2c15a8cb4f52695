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

public sealed class ArenaWorldProvinceDefinitionV02
{
    public int ContinentalHeight { get; set; }
    public int ContinentalWidth { get; set; }
    public int ContinentalX { get; set; }
    public int ContinentalY { get; set; }
    public string ProvinceId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string SourceName { get; set; } = "";
}
