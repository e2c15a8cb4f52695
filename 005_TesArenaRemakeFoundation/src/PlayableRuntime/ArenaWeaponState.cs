namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Sheathed is zero, so a default weapon state is sheathed.
/// </summary>
public enum ArenaWeaponState
{
    Sheathed,
    Readying,
    ReadyIdle,
    Attacking,
    Recovery,
    Sheathing,
    Ready,
    Recoiling,
    Striking,
    Swinging,
    Spellcasting,
    Idle,
    // The weapon put away and the weapon raised go by these names in the dungeon controller and
    // the viewmodel too; they are the same states.
    Holstered = Sheathed,
    Lowered = Sheathed,
    Hidden = Sheathed,
    Drawn = Ready,
}
