using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaQuestInstanceRuntimeStateV01
{
    public int ArtifactDungeonAllocationVersion { get; set; }
    public bool ArtifactMapAcquired { get; set; }
    public string ArtifactMapItemId { get; set; } = "";
    /// <summary>World minute by which the quest (or, for an artifact quest, its informant offer) must be taken up; null when none.</summary>
    public long? DeadlineWorldMinutes { get; set; }
    public string DefinitionId { get; set; } = "";
    public string DestinationLocationId { get; set; } = "";
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; } = new();
    public ArenaQuestFamilyV01 Family { get; set; }
    public string GiverRoleId { get; set; } = "";
    public ArenaQuestLifecycleV01 Lifecycle { get; set; }
    /// <summary>Whether the quest's objective is done and only the turn-in remains.</summary>
    public bool ObjectiveCompleted { get; set; }
    public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind { get; set; }
    public int OfferPriceGold { get; set; }
    public string OriginLocationId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public string OriginalDosRecordSha256 { get; set; } = "";
    public uint? OriginalGiverBuildingIdentity { get; set; }
    public string QuestInstanceId { get; set; } = "";
    public uint QuestRngState { get; set; }
    /// <summary>World minute after which a quest that failed in the original may be offered again; null when none.</summary>
    public long? RetryWorldMinutes { get; set; }
    public int RewardGold { get; set; }
    public string SecondaryDestinationLocationId { get; set; } = "";
    public string SecondaryTargetMapId { get; set; } = "";
    public int SourceCandidatePoolIndex { get; set; }
    public int SourceDestinationSlot { get; set; }
    public int SourceProvinceIndex { get; set; }
    public int SourceTargetRowIndex { get; set; }
    public int SourceTargetTypeId { get; set; }
    public int SourceTypeIndex { get; set; }
    public string SpeakerName { get; set; } = "";
    /// <summary>World minute at which the quest was taken up.</summary>
    public long StartedWorldMinutes { get; set; }
    public string TargetActorId { get; set; } = "";
    public string TargetBuildingInstanceId { get; set; } = "";
    public string TargetItemId { get; set; } = "";
    public string TargetMapId { get; set; } = "";
    public string UniqueRewardId { get; set; } = "";
}
