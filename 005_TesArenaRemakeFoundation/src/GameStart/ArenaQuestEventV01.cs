namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One event handed to the quest runtime: its kind, identity and world time, where it happened,
/// the quest, stage, role, actor and item it concerns, the dialogue choice and context, and the
/// generation requests and dungeon context of the events that start quests, and the
/// generated-stock refresh request.
/// </summary>
public sealed class ArenaQuestEventV01
{
    public ArenaQuestEventKindV01 Kind { get; set; }
    public string EventId { get; set; } = "";
    public string TransactionId { get; set; } = "";
    public long WorldMinutes { get; set; }
    public int DisplayLevel { get; set; }
    public string LocationId { get; set; } = "";
    public string MapId { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string BuildingInstanceId { get; set; } = "";
    public string QuestId { get; set; } = "";
    public string StageId { get; set; } = "";
    public string RoleId { get; set; } = "";
    public string ActorId { get; set; } = "";
    public int? ActorOriginalClassId { get; set; }
    public int ActorHealth { get; set; }
    public int ActorMaximumHealth { get; set; }
    public string ItemId { get; set; } = "";
    public int IntegerValue { get; set; }
    public ArenaQuestDialogueChoiceV01 DialogueChoice { get; set; }
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; }
    public ArenaGeneratedQuestGenerationRequestV01 GeneratedQuestRequest { get; set; }
    public ArenaArtifactQuestGenerationRequestV01 ArtifactQuestRequest { get; set; }
    public ArenaArtifactDungeonContextV01 ArtifactDungeonContext { get; set; }
    public ArenaGeneratedQuestStockRefreshRequestV01 GeneratedStockRequest { get; set; }
}
