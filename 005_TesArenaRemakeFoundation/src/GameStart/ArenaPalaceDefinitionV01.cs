using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

// DRAFT ctor: C(?, ?, ?, ?, ?, ?, ?, ?, int, ?, ?, string, string, ?, string, string, string, ?, uint, bool, int, string, string, int, int, string, string, string)
public sealed class ArenaPalaceDefinitionV01
{
    public string LocationId { get; set; } = "";
    public string PalaceMapId { get; set; } = "";
    public string RulerRoleId { get; set; } = "";
    public object PackedLocationSelector { get; set; } // ??
    public int PalaceVariant { get; set; }
    public string SourceMifName { get; set; } = "";
    public string PalaceFamily { get; set; } = ""; // name
    public string ExteriorProfile { get; set; } = "";
    public string ProvinceId { get; set; } = "";
    public string GateProfile { get; set; } = "";
    public string AccessPolicyId { get; set; } = "";
    public int OpeningMinuteOfDay { get; set; }
    public int ClosingMinuteOfDay { get; set; }
    public string LocationName { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string SourceSlot { get; set; } = ""; // str
    public string MainQuestRoleId { get; set; } = "";
    public bool RulerIsMale { get; set; }
    public uint RulerSeed { get; set; }
    public int RulerTitleIndex { get; set; }
    public string RulerTitle { get; set; } = "";
    public string PalaceLocationId { get; set; } = "";
    public char SettlementClass { get; set; }
    public string InteriorProfile { get; set; } = "";
}
