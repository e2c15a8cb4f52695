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

public sealed class ArenaRpgItemStateV01
{
    public int ArmorContribution { get; set; }
    public int ArmorSubtype { get; set; }
    public byte? ArtifactId { get; set; }
    public bool Broken { get; set; }
    public int Charges { get; set; }
    public int CurrentCondition { get; set; }
    public bool Equipped { get; set; }
    public byte? ExplicitMagicEffectId { get; set; }
    public byte? ExplicitQualityId { get; set; }
    public byte Hands { get; set; }
    public bool Identified { get; set; }
    public string ItemId { get; set; } = "";
    public int? MagicEffectRowIndex { get; set; }
    public int MaximumCondition { get; set; }
    public ArenaRpgItemCategoryV01 OriginalCategory { get; set; }
    public byte OriginalTypeId { get; set; }
    public byte? ShieldType { get; set; }
    public string StableInstanceId { get; set; } = "";
}
