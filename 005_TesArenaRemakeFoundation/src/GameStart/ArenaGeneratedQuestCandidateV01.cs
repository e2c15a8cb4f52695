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

public sealed class ArenaGeneratedQuestCandidateV01
{
    public void Validate() { throw new NotImplementedException(); } // TODO {}
    public string TargetSpeakerName { get; set; } = "";
    public string DestinationLocationId { get; set; } = "";
    public string DestinationMapId { get; set; } = ""; // name
    public string TargetMapId { get; set; } = "";
    public string TargetBuildingInstanceId { get; set; } = "";
    public string TargetActorId { get; set; } = "";
    public string TargetItemId { get; set; } = "";
    public int SourcePoolIndex { get; set; }
    public int SourceProvinceIndex { get; set; } // name
    public int SourceTargetTypeId { get; set; }
    public int SourceDestinationSlot { get; set; } // name
    public int SourceTargetRowIndex { get; set; }
    public string SourceBuildingRecordIdentity { get; set; } = ""; // name
    public int RouteDays { get; set; }
    public int RewardBandIndex { get; set; }
    public Dictionary<string, string> DialogueValues { get; set; } = new();
    public Dictionary<string, ArenaCitizenDialogueGenderV01> DialogueGenders { get; set; } = new();
    public int LocalDungeonVariant { get; set; }
    public string AssignedLocalDungeonName { get; set; } = ""; // name
}
