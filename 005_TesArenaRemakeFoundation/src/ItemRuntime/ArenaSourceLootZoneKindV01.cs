/*
 * Names loot zone kinds; Generic is zero, the value an unset field holds.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;

public enum ArenaSourceLootZoneKindV01
{
    Generic,
    Palace,
    Noble,
    Dungeon,
    CryptTower
}
