/*
 * Enumerates kinds of population interaction. Item, Person, Quest, QuestEvent and Service take the
 * implicit values 6 to 10.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public enum ArenaPopulationInteractionKind
    {
        Container = 0,
        FixedItem = 1,
        ServiceNpc = 2,
        TriggerHook = 3,
        CitizenNpc = 4,
        QuestItemAnchor = 5,
        Item,
        Person,
        Quest,
        QuestEvent,
        Service,
    }
}
