/*
 * Names how each starting dungeon object can be used; enemy corpses split by whether they carry
 * inventory.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public enum ArenaStartingDungeonInteractableDispositionV02
{
    DecorativeFixtureNoninteractive,
    FixedWorldItem,
    FixedTreasureNode,
    RandomTreasureNode,
    Container,
    CorpseEntity,
    EnemyCorpseWithInventory,
    EnemyCorpseEmpty,
    ScriptedProgressionItem,
    UnresolvedSourceRecord
}
