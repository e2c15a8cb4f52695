/*
 * Names item categories as bytes; Armor (4) and ArmorShield (0) differ.
 */
namespace TesArenaRemake.Foundation.RpgSystems;

public enum ArenaRpgItemCategoryV01 : byte
{
    ArmorShield,
    Weapon,
    ConstructedMagicItem,
    PotionOrMiscellaneous,
    Armor,
    Potion,
}
