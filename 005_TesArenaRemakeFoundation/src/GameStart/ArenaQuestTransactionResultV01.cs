using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The outcome of one quest event: whether it committed and the code that says what happened,
/// the gold, experience and artifacts the product must apply for it, the quest items and actors
/// to place in the loaded map, the dialogues to open, and the generated-stock source the runtime
/// still needs before it can refresh the stock.
/// </summary>
public sealed class ArenaQuestTransactionResultV01
{
    public bool Committed { get; set; }
    public string Code { get; set; } = "";
    public string TransactionId { get; set; } = "";
    public long GoldDelta { get; set; }
    public int ExperienceDelta { get; set; }
    public IReadOnlyList<string> GrantedArtifactIds { get; set; } = Array.Empty<string>();
    public IReadOnlyList<ArenaQuestItemSpawnRequestV01> QuestItemSpawnRequests { get; set; } = Array.Empty<ArenaQuestItemSpawnRequestV01>();
    public IReadOnlyList<ArenaQuestActorSpawnRequestV01> QuestActorSpawnRequests { get; set; } = Array.Empty<ArenaQuestActorSpawnRequestV01>();
    public IReadOnlyList<ArenaQuestDialogueRequestV01> DialogueRequests { get; set; } = Array.Empty<ArenaQuestDialogueRequestV01>();
    public ArenaGeneratedQuestStockSourceRequestV01 RequiredGeneratedStockSource { get; set; }
}
