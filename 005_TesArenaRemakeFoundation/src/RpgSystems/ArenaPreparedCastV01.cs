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
/// A spell cast that passed its preflight: whether it is prepared, the resolution so far, the
/// magicka debited for it, the spell and its target kind, and a telemetry code.
/// IncomingSpellPointValue is the spell point value the cast carries to its recipients (by default
/// its casting cost).
/// </summary>
public sealed class ArenaPreparedCastV01
{
    public ArenaPreparedCastV01()
    {
    }

    public ArenaPreparedCastV01(
        bool prepared,
        ArenaEffectResolutionV01 resolution,
        int magickaCost,
        byte spellId,
        ArenaSpellTargetV01 target,
        string telemetry)
    {
        Prepared = prepared;
        Resolution = resolution;
        MagickaCost = magickaCost;
        SpellId = spellId;
        Target = target;
        Telemetry = telemetry ?? "";
    }

    public int IncomingSpellPointValue { get; set; }
    public int MagickaCost { get; set; }
    public bool Prepared { get; set; }
    public ArenaEffectResolutionV01 Resolution { get; set; }
    public byte SpellId { get; set; }
    public ArenaSpellTargetV01 Target { get; set; }
    public string Telemetry { get; set; } = "";
}
