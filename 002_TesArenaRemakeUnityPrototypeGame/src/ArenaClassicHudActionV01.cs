/*
 * Enumerates the classic HUD actions, from character and inventory to rest and message scrolling,
 * plus None.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

public enum ArenaClassicHudActionV01
{
    None,
    Character,
    ReadySheath,
    Automap,
    Steal,
    Status,
    Spellbook,
    Journal,
    Inventory,
    Rest,
    MessageScrollUp,
    MessageScrollDown
}
