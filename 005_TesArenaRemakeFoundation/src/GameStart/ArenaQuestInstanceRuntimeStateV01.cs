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
    public int ArtifactDungeonAllocationVersion { get; set; }
    public bool ArtifactMapAcquired { get; set; }
    public string ArtifactMapItemId { get; set; } = "";
    public string DefinitionId { get; set; } = "";
    public string DestinationLocationId { get; set; } = "";
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; } = new();
    public ArenaQuestFamilyV01 Family { get; set; }
    public string GiverRoleId { get; set; } = "";
    public ArenaQuestLifecycleV01 Lifecycle { get; set; }
    public string OriginLocationId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public string OriginalDosRecordSha256 { get; set; } = "";
    public uint? OriginalGiverBuildingIdentity { get; set; }
    public string QuestInstanceId { get; set; } = "";
    public uint QuestRngState { get; set; }
    public string SecondaryDestinationLocationId { get; set; } = "";
    public string SecondaryTargetMapId { get; set; } = "";
    public int SourceCandidatePoolIndex { get; set; }
    public int SourceDestinationSlot { get; set; }
    public int SourceProvinceIndex { get; set; }
    public int SourceTargetRowIndex { get; set; }
    public int SourceTargetTypeId { get; set; }
    public string SpeakerName { get; set; } = "";
    public string TargetBuildingInstanceId { get; set; } = ""; // name
    public string TargetItemId { get; set; } = "";
    public string TargetMapId { get; set; } = ""; // name
    public string UniqueRewardId { get; set; } = "";
}
