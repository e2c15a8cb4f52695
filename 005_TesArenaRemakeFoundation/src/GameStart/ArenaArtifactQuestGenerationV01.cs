namespace TesArenaRemake.Foundation.GameStart;


/// <summary>Cookable Arena artifact-quest selection/RNG evidence.</summary>
public sealed record ArenaArtifactQuestSelectionV01(int? TextOrderIndex, ushort HistoryMask, int HistoryResets);
/// <summary>Generated artifact-quest offer plus RNG/history evidence.</summary>
public sealed record ArenaArtifactQuestGenerationOutcomeV01(ArenaGeneratedQuestOfferV01 Offer, uint QuestRngState,
    ulong QuestRngConsumptionCount, ushort HistoryMask, string Code);
