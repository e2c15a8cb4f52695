/*
 * Names actor simulation states and the humanoid body, sex, action and weapon overlay families.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Frozen is zero, so an unset actor state reads as Frozen.
/// </summary>
public enum ArenaActorSimulationState
{
    Frozen,
    Idle,
    Pursuit,
    Attack,
    Pain,
    Death,
    Corpse
}

public enum ArenaHumanoidBodyFamilyV01
{
    Plate,
    Chain,
    Leather,
    Unarmored,
    Mage,
    Monk,
    Barbarian
}

public enum ArenaHumanoidSexV01
{
    Male,
    Female
}

public enum ArenaHumanoidActionFamilyV01
{
    Walk,
    Attack,
    Bow,
    MageSword,
    MageStaff,
    MageSpell,
    MonkKick
}

public enum ArenaHumanoidWeaponOverlayV01
{
    None,
    Sword,
    Axe,
    Mace
}
