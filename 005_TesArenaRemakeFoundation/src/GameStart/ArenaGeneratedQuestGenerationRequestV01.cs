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

public sealed class ArenaGeneratedQuestGenerationRequestV01
{
    public string QuestInstanceId { get; set; } = "";
    public ArenaQuestFamilyV01 Family { get; set; }
    public int WorldMinutes { get; set; } // name
    public int DisplayLevel { get; set; } // name
    public string OriginLocationId { get; set; } = ""; // name
    public string OriginMapId { get; set; } = "";
    public int OriginProvinceIndex { get; set; } // name
    public int OriginSourceSlot { get; set; } // name
    public string GiverRoleId { get; set; } = "";
    public string SpeakerName { get; set; } = "";
    public int PlayerClassCode { get; set; }
    public int RewardContextIndex { get; set; }
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; }
    public List<ArenaGeneratedQuestCandidateV01> EligibleCandidates { get; set; } = new();
    public int LocalRescueInitialRouteDays { get; set; }
    public int OriginalOriginNameSeed { get; set; } // name
    public List<List<string>> OriginalNameChunks { get; set; } = new();
    public string OriginalCreatureSpeciesName { get; set; } = ""; // name
    public bool UsePreparedOriginalStock { get; set; }
    public bool QuestAvailable { get; set; }
    public ArenaGeneratedQuestAdmissionV01 Admission { get; set; }
    public object ReservedLocalDungeonIndices { get; set; } // ??
}
