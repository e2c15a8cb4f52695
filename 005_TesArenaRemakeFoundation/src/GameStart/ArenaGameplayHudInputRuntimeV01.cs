/*
 * Decides whether the classic HUD can take input, given the HUD and control profiles and the
 * current input state.
 */
namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaGameplayHudInputRuntimeV01
{
    /// <summary>
    /// The Classic Arena HUD needs classic controls, or modern or controller controls with an
    /// interaction cursor. Classic Enhanced accepts any controls except a controller without a
    /// cursor. Any other HUD profile returns false. An open panel, an active rest, or a policy
    /// without HudInput also blocks the HUD.
    /// </summary>
    public static bool CanUseClassicHud(
        ArenaHudProfileV01 hudProfile,
        ArenaControlProfileV01 controlProfile,
        bool panelOpen,
        bool restSequenceActive,
        ArenaGameplayInputPolicyV03 inputPolicy,
        bool interactionCursorActive = false) =>
        ((hudProfile == ArenaHudProfileV01.ClassicArena &&
          (controlProfile == ArenaControlProfileV01.ClassicArena ||
           (interactionCursorActive &&
            controlProfile is ArenaControlProfileV01.ModernMorrowindStyle
                or ArenaControlProfileV01.Controller))) ||
         (hudProfile == ArenaHudProfileV01.ClassicEnhanced &&
          (controlProfile != ArenaControlProfileV01.Controller || interactionCursorActive))) &&
        !panelOpen &&
        !restSequenceActive &&
        inputPolicy.HudInput;
}
