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
}
