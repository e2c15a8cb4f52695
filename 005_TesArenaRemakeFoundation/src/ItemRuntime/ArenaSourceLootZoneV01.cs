using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.ItemRuntime;

public sealed class ArenaSourceLootZoneV01
{
    public string LootTableId { get; set; } = "";
    public int GoldChancePercent { get; set; }
    public int MagicItemChancePercent { get; set; }
    public int MundaneEquipmentChancePercent { get; set; }
    public int MagicEquipmentChancePercent { get; set; }
    public ArenaSourceLootZoneKindV01 ZoneKind { get; set; }
    public bool UsesFavorableConditionPercentages { get; set; }
}
