namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One quest item the quest engine tracks: its quest, stage and whether the player holds it.
/// </summary>
public sealed class ArenaQuestItemRuntimeStateV01
{
    public string ItemId { get; set; } = "";
    public bool OwnedByPlayer { get; set; }
    public string QuestId { get; set; } = "";
    public string StageId { get; set; } = "";
}
