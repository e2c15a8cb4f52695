/*
 * Maps gameplay input states to fixed policies that set cursor visibility and capture, mouse mode,
 * and which input categories are accepted, including the HudInput flag the classic HUD check
 * requires.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaGameplayInputStateV03
{
    GameplayLookCaptured = 1,
    GameplayCursorZones = 2,
    UiPointerReleased = 3,
    Paused = 4,
    Dead = 5,
    CinematicInput = 6,
    /// <summary>
    /// Members from here on are implicitly numbered 7 through 16.
    /// </summary>
    BoundaryBlocked,
    ForegroundWorldClosed,
    Gameplay,
    MapTransitionBlocked,
    Menu,
    MouseMovementMode,
    SimulationPause,
    Transition,
    TransitionBoundary,
    WorldMovement,
}

public sealed record ArenaGameplayInputPolicyV03(
    bool CursorVisible,
    bool CursorCaptured,
    bool RelativeMouse,
    bool CameraInput,
    bool WorldInteraction,
    bool AttackInput,
    bool HudInput,
    bool MenuInput);

public static class ArenaGameplayInputStateMachineV03
{
    /// <summary>
    /// Only the first four states have their own policies. Look-captured hides and captures the
    /// cursor and uses relative mouse for camera, world and attack input. Cursor-zones shows the
    /// cursor and adds HUD input. UI-pointer allows only HUD and menu input, and paused allows only
    /// menu input. Every other value, including Dead, CinematicInput and 0, gets the all-false
    /// policy.
    /// </summary>
    public static ArenaGameplayInputPolicyV03 Policy(ArenaGameplayInputStateV03 state) =>
        state switch
        {
            ArenaGameplayInputStateV03.GameplayLookCaptured =>
                new(false, true, true, true, true, true, false, false),
            ArenaGameplayInputStateV03.GameplayCursorZones =>
                new(true, false, false, true, true, true, true, false),
            ArenaGameplayInputStateV03.UiPointerReleased =>
                new(true, false, false, false, false, false, true, true),
            ArenaGameplayInputStateV03.Paused =>
                new(true, false, false, false, false, false, false, true),
            _ => new(false, false, false, false, false, false, false, false)
        };
}
