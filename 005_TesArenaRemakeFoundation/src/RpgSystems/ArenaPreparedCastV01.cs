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

// DRAFT ctor: C(bool, ?, int, ?, ?, string)
public sealed class ArenaPreparedCastV01
{
    public int IncomingSpellPointValue { get; set; }
    public bool Prepared { get; set; }
    public object Resolution { get; set; } // ??
    public int MagickaCost { get; set; } // name
    public object Telemetry { get; set; } // ??
}
