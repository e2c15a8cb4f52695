/*
 * Names equipment slots and container kinds, and declares the check that decides whether an item
 * definition may go in a slot.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;

/// <summary>
/// Aliases share a slot's value: Weapon, RightHand and PrimaryHand are 1, LeftHand is Shield (2),
/// Chest is Torso (4), Neck is Amulet (16), and Ring is RingLeft (14) only.
/// </summary>
public enum ArenaEquipmentSlotV01
{
    None,
    WeaponHand,
    Shield,
    Head,
    Torso,
    Hands,
    Legs,
    Feet,
    LeftPauldron,
    RightPauldron,
    Cloak,
    Belt,
    BraceletLeft,
    BraceletRight,
    RingLeft,
    RingRight,
    Amulet,
    Torc,
    Weapon = WeaponHand,
    RightHand = WeaponHand,
    PrimaryHand = WeaponHand,
    LeftHand = Shield,
    Chest = Torso,
    Neck = Amulet,
    Ring = RingLeft,
}

public enum ArenaContainerKindV01
{
    Chest,
    Crate,
    FixedContainer,
    Corpse,
    EnemyCorpse,
    Scripted
}

public interface IArenaEquipmentPermissionAuthorityV01
{
    /// <summary>
    /// Implementations must assign rejection on every return path, as C# requires for out
    /// parameters.
    /// </summary>
    bool CanEquip(ArenaItemDefinitionV01 definition, ArenaEquipmentSlotV01 slot, out string rejection);
}
