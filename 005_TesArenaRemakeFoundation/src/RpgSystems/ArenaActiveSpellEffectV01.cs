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

public sealed class ArenaActiveSpellEffectV01
{
    public int[] ConditionPeriodicModifiers { get; set; }
    public int ConditionRoundsRemaining { get; set; }
    public byte EffectId { get; set; }
    public int ElementId { get; set; }
    public int Magnitude { get; set; }
    public int MinutesUntilNextPulse { get; set; }
    public byte? OriginalConditionId { get; set; }
    public int PeriodicIntervalMinutes { get; set; }
    public int RemainingTicks { get; set; }
    public byte ResourceSubtype { get; set; }
    public string SourceKind { get; set; } = "";
}
