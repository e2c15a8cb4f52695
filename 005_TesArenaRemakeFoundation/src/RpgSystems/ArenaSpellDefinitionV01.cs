using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.RpgSystems;

public sealed class ArenaSpellDefinitionV01
{
    public int BehaviorFlagsHigh { get; set; }
    public int BehaviorFlagsLow { get; set; }
    public List<ArenaSpellEffectSlotV01> Effects { get; set; } = new();
    public ArenaSpellElementV01 Element { get; set; }
    public byte OriginalId { get; set; }
    public string OriginalName { get; set; } = "";
    public int StoredPointCost { get; set; }
    public ArenaSpellTargetV01 Target { get; set; }
}
