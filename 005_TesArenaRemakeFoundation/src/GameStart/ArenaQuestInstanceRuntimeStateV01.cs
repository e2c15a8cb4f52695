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

public sealed class ArenaQuestInstanceRuntimeStateV01
{
    public string QuestInstanceId { get; set; } = "";
    public uint OriginalGiverBuildingIdentity { get; set; }
    public object DialogueContext { get; set; } // ??
    public ArenaQuestFamilyV01 Family { get; set; }
    public string OriginalDosRecordSha256 { get; set; } = "";
    public string GiverRoleId { get; set; } = "";
    public string SpeakerName { get; set; } = "";
}
