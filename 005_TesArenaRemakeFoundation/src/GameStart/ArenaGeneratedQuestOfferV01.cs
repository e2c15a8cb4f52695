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

public sealed class ArenaGeneratedQuestOfferV01
{
    public string QuestInstanceId { get; set; } = "";
    public string DefinitionId { get; set; } = ""; // name
    public ArenaQuestFamilyV01 Family { get; set; }
    public int ArtifactDungeonAllocationVersion { get; set; }
    public int SourceProvinceIndex { get; set; }
    public byte ArtifactSecondProvinceIndex { get; set; }
    public uint OriginalGeneratedIdentityCode { get; set; }
    public string OriginLocationId { get; set; } = ""; // name
    public string OriginMapId { get; set; } = "";
    public string GiverRoleId { get; set; } = "";
    public string SpeakerName { get; set; } = "";
    public string RumorSpeakerName { get; set; } = "";
    public string TargetItemId { get; set; } = "";
    public string ArtifactMapItemId { get; set; } = ""; // name
    public string UniqueRewardId { get; set; } = ""; // name
    public int OfferPriceGold { get; set; }
    public uint DeadlineWorldMinutes { get; set; }
    public uint QuestRngState { get; set; }
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; }
    public void Validate(ArenaQuestRegistryV01 arg0, long arg1) { throw new NotImplementedException(); } // TODO {'void': 3}
    public uint OriginalGiverBuildingIdentity { get; set; }
    public string DestinationLocationId { get; set; } = "";
    public string TargetMapId { get; set; } = "";
    public string TargetBuildingInstanceId { get; set; } = "";
    public string TargetActorId { get; set; } = "";
    public string TargetSpeakerName { get; set; } = "";
    public int SourceTypeIndex { get; set; }
    public int SourceCandidatePoolIndex { get; set; }
    public int SourceDestinationSlot { get; set; }
    public int SourceTargetRowIndex { get; set; }
    public byte SourceTargetTypeId { get; set; }
    public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind { get; set; }
    public int RewardGold { get; set; }
    public byte OriginalGenderFlag { get; set; }
    public int OriginalRelationCode { get; set; }
    public bool OriginalStockManaged { get; set; }
}
