using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// One effect slot of a spell: its slot number in the spell, the effect and subtype ids, the
/// auxiliary subject selector and the six formula parameters P0 to P5. Slots are values, so the
/// spellmaker edits them with `with`. A spell record holds three slots; unused ones are inactive.
/// </summary>
public sealed record ArenaSpellEffectSlotV01(
    int Slot,
    byte EffectId,
    byte Subtype,
    int AuxiliarySelector,
    ushort P0,
    ushort P1,
    ushort P2,
    ushort P3,
    ushort P4,
    ushort P5)
{
    // Plain choice: a slot that is written out is an effect, so slots are active unless marked otherwise.
    public bool Active { get; init; } = true;
}
