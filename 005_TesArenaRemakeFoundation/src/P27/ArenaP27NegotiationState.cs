using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.P27;

public sealed class ArenaP27NegotiationState
{
    public ushort AcceptableBoundary { get; set; }
    public short CounterofferSlope { get; set; }
    public ushort CurrentOffer { get; set; }
    public bool LargePriceScaled { get; set; }
    public ArenaP27ServiceMode Mode { get; set; }
    public uint OriginalBasePrice { get; set; }
    public ArenaP27NegotiationProfile Profile { get; set; }
    public int RemainingAttempts { get; set; }
    public bool Terminal { get; set; }
}
