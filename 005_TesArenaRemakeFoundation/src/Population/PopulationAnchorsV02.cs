/*
 * Names what a population anchor places, and holds the action id for quest item anchors.
 */
namespace TesArenaRemake.Foundation.Population;

public enum ArenaPopulationAnchorKindV02
{
    Monster,
    SpecialBoss,
    HumanoidActor,
    CitizenNpc,
    ServiceNpc,
    GuardNpc,
    Corpse,
    Container,
    FixedItem,
    ScriptOrAmbient,
    DecorativeFixture,
    UnresolvedBlocking
}

public static class ArenaQuestPopulationBridgeV01
{
    /// <summary>
    /// Public const, so its value is fixed into callers when they are built.
    /// </summary>
    public const string QuestItemAnchorRuntimeAction = "QUEST_ITEM_ANCHOR_INTERACTION_V01";
}
