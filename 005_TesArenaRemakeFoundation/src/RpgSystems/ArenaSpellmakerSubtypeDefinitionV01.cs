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

public sealed class ArenaSpellmakerSubtypeDefinitionV01
{
    public int DescriptionTemplateId { get; set; }
    public string FormulaId { get; set; } = "";
    public ushort MinimumTarget { get; set; }
    public byte OriginalId { get; set; }
    public string OriginalName { get; set; } = "";
}
