/*
 * Names item families and loot authority states; Weapon and Accepted are the zero defaults.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// MagicalItem (11) and MagicItem (14) are separate families.
/// </summary>
public enum ArenaItemFamilyV01
{
    Weapon,
    Ammunition,
    Armor,
    Shield,
    Clothing,
    Potion,
    Key,
    QuestItem,
    Gold,
    Miscellaneous,
    Artifact,
    MagicalItem,
    ChargedItem,
    Material,
    MagicItem,
    OghmaInfinium,
    Scroll,
    SoulTrap,
    SpecialWeaponPlaceholder,
    LockpickOrTool,
}

public enum ArenaLootAuthorityStatusV01
{
    Accepted,
    FixedOnly,
    UnresolvedFailClosed
}
