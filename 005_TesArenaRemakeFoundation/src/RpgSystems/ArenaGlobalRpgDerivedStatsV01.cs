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

public sealed class ArenaGlobalRpgDerivedStatsV01
{
    public byte Encumbrance { get; set; }
    public int MaximumFatigueStored { get; set; }
    public int MaximumHealth { get; set; }
    public int MaximumMagicka { get; set; }
    public int StrengthDamageAddend { get; set; }
}
