using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.PlayableRuntime;

public sealed class ArenaInventoryStackV01
{
    public int? Condition { get; set; }
    public int? CurrentCharges { get; set; }
    public string ItemId { get; set; } = "";
    public string MagicEffectId { get; set; } = "";
    public int? MaximumCharges { get; set; }
    public string QualityId { get; set; } = "";
    public int Quantity { get; set; }
    public bool ReviewOnly { get; set; }
}
