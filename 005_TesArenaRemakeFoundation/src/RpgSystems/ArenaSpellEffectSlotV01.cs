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

// DRAFT ctor: C(int, int, int, int, int, int, int, int, int, int)
public sealed class ArenaSpellEffectSlotV01
{
    public bool Active { get; set; }
    public int AuxiliarySelector { get; set; }
    public int EffectId { get; set; }
    public ushort P0 { get; set; }
    public ushort P1 { get; set; }
    public ushort P2 { get; set; }
    public ushort P3 { get; set; }
    public ushort P4 { get; set; }
    public ushort P5 { get; set; }
    public byte Subtype { get; set; }
}
