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

public sealed class ArenaGeneratedLootItemProvenanceV02
{
    public int? CurrentCharges { get; set; }
    public int? CurrentCondition { get; set; }
    public int GeneratedOrdinal { get; set; }
    public string ItemDefinitionId { get; set; } = "";
    public string ItemInstanceId { get; set; } = "";
    public string MagicEffectId { get; set; } = "";
    public string MaterialOrQualityId { get; set; } = "";
    public int? MaximumCharges { get; set; }
    public int? MaximumCondition { get; set; }
    public int Quantity { get; set; }
}
