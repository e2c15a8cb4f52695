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

// DRAFT ctor: C(bool, ?, int, ?, ?, string); C(bool, ?, int, byte, ArenaSpellTargetV01, string)
public sealed class ArenaPreparedCastV01
{
    public int IncomingSpellPointValue { get; set; }
    public int MagickaCost { get; set; }
    public bool Prepared { get; set; }
    public ArenaEffectResolutionV01 Resolution { get; set; }
    public string Telemetry { get; set; } = "";
}
