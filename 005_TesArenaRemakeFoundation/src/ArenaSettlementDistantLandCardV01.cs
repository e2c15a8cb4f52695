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

public sealed class ArenaSettlementDistantLandCardV01
{
    public int Angle512 { get; set; }
    public int CardIndex { get; set; }
    public int RadiusArenaUnits { get; set; }
    public string TextureIdentity { get; set; } = "";
    public string TransparencyMode { get; set; } = "";
}
