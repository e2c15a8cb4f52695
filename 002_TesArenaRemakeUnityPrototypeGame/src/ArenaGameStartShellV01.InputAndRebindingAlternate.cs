/*
 * Runs the playable shell's spell casting and readying, the character-creation Back/Continue
 * buttons, live capture of new input bindings with conflict handling, intent lookup through the
 * rebinding map, and a controller-driven virtual pointer over a 320×200 space. Spell methods
 * change both `game.Universal.FirstPerson` and `PlayableController`, and `ReadySelectedSpell` is
 * called before each cast. Rebinding works through shared fields: `BeginRebinding` arms them,
 * `CaptureRebindingInput` fills them on a later frame, and `ApplyPendingBindingConflict` settles a
 * rejected duplicate. Each intent query resolves the profile's binding-to-intent map and keeps
 * only bindings whose `.Gameplay`/`.Menu` suffix matches the current context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.Foundation.FlatsBackground;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Wilderness;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Game Start launcher, character creation and playable shell.
    /// </summary>
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Picks the saved spell if it is still known, otherwise the first known spell. It marks
        /// the action as SpellCast before asking the controller to cast, reverts to SpellReady when
        /// the outcome is not accepted, and then copies health and magicka from `game.Rpg` onto the
        /// dungeon player.
        /// </summary>
        private void CastSelectedSpell()
        {
        if (game == null) { AddMessage("You know no spells."); return; }
        IReadOnlyList<ArenaSpellDefinitionV01> known = ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg);
        if (known.Count == 0) { AddMessage("You know no spells."); return; }
        // Example: a saved id of 7 with known ids [3, 5] falls back to 3. With no saved id, 3 is
        // also chosen.
        byte selected = game.SelectedSpellId is { } saved && known.Any(spell => spell.OriginalId == saved) ? saved : known[0].OriginalId;
        var spellIdentity = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, game.Rpg, selected);
        // An offensive spell is refused with no message while the player's wet state does not
        // allow offense.
        if (ArenaWaterPlayerAuthorityV01.IsOffensiveSpellTarget(spellIdentity.Target) &&
            !ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(game.Dungeon.Player.Wet))
            return;
        // The ready presentation is skipped because the action is overwritten to SpellCast on the
        // next line.
        ReadySelectedSpell(selected, playReadyFrame: false);
        game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.SpellCast;
        ArenaProductSpellCastOutcomeV02 outcome = PlayableController == null
            ? new ArenaProductSpellCastOutcomeV02(ArenaEffectResolutionV01.Missed, 0, 0, 0, "PLAYABLE_CONTROLLER_MISSING")
            : PlayableController.CastProductSpell(selected);
        if (!outcome.Accepted) game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.SpellReady;
        // The cast works against `game.Rpg`, so the dungeon player's copies of health and magicka
        // are refreshed from it afterwards.
        game.Dungeon.Player.Health = game.Rpg.Health;
        game.Dungeon.Player.Magicka = game.Rpg.Magicka;
        AddMessage($"{spellIdentity.OriginalName}: {outcome.Resolution}.");
        Status = $"SPELL {spellIdentity.OriginalName.ToUpperInvariant()} — {outcome.Resolution}";
    }

    /// <summary>
    /// Stores the spell id in both the game and first-person state, then switches the first-person
    /// view to the Magic family in SpellReady.
    /// </summary>
    private void ReadySelectedSpell(byte spellId, bool playReadyFrame = true)
    {
        if (game == null) return;
        game.SelectedSpellId = spellId;
        game.Universal.FirstPerson.SelectedSpellId = spellId;
        game.Universal.FirstPerson.Family = ArenaFirstPersonFamilyV01.Magic;
        game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.SpellReady;
        // Re-baselines the attack input edge with whatever is held at the moment of the mode
        // switch.
        attackInputEdge.EnterBoundary(AttackInputHeld());
        if (playReadyFrame) PlayableController?.EnterSpellReadyPresentation();
    }

    /// <summary>
    /// Dismisses magic when a spell presentation is showing or the action is SpellReady or
    /// SpellCast. Otherwise it only toggles weapon ready.
    /// </summary>
    private void ToggleReadyOrDismissSpell()
    {
        if (PlayableController == null || game == null) return;
        bool dismiss = PlayableController.SpellPresentationActive ||
            game.Universal.FirstPerson.Action == ArenaFirstPersonActionV01.SpellReady ||
            game.Universal.FirstPerson.Action == ArenaFirstPersonActionV01.SpellCast;
        if (dismiss)
        {
            PlayableController.CancelPendingDoorSpell();
            PlayableController.ExitSpellPresentationAndReadyWeapon();
            // On dismissal the first-person family is recomputed from the equipped weapon, so the
            // view goes back to the right weapon family.
            game.Universal.FirstPerson.Family = ArenaFirstPersonEquipmentResolverV01.Resolve(PlayableController.State.Player.EquippedWeaponId);
            game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.Ready;
            attackInputEdge.EnterBoundary(AttackInputHeld());
        }
        else
        {
            PlayableController.ToggleReady();
        }
    }

        /// <summary>
        /// Draws a three-column grid. A negative selection is shown as index 0. `assign` runs on
        /// every draw with the grid's value, even when the value has not changed.
        /// </summary>
        private void DrawRegistrySelection(string label, string[] names, int selected, Action<int> assign)
        {
        GUILayout.Label(label, headingStyle);
        int value = GUILayout.SelectionGrid(Math.Max(0, selected), names, 3);
        assign(value);
    }

    /// <summary>
    /// Back on the CharacterName screen leaves to the main menu; on other screens it follows
    /// `Previous`. Continue is blocked only by an invalid name on CharacterName, and the validation
    /// error then goes into Status.
    /// </summary>
    private void Nav(ArenaGameStartScreenV01 next)
        {
        GUILayout.Space(16f);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("BACK", GUILayout.Height(42f))) {
            if (ScreenState == ArenaGameStartScreenV01.CharacterName) OpenMainMenu();
            else ScreenState = Previous(ScreenState);
        }
        if (GUILayout.Button("CONTINUE", GUILayout.Height(42f)))
        {
            if (ScreenState == ArenaGameStartScreenV01.CharacterName &&
                !ArenaCharacterCreationRuntimeV01.ValidateName(draft.Choice.Name, out string error))
                Status = error;
            else ScreenState = next;
        }
        GUILayout.EndHorizontal();
    }

        private void Back(ArenaGameStartScreenV01 previous)
        {
        if (GUILayout.Button("BACK", GUILayout.Height(40f))) ScreenState = previous;
    }

    /// <summary>
    /// Any screen not listed falls back to ClassGeneration. For example, RacePreview goes back to
    /// ClassGeneration.
    /// </summary>
    private static ArenaGameStartScreenV01 Previous(ArenaGameStartScreenV01 value) => value switch {
        ArenaGameStartScreenV01.Bonuses => ArenaGameStartScreenV01.RacePreview,
        ArenaGameStartScreenV01.CharacterSheet => ArenaGameStartScreenV01.CharacterName,
        ArenaGameStartScreenV01.Classes => ArenaGameStartScreenV01.Bonuses,
        _ => ArenaGameStartScreenV01.ClassGeneration };

        /// <summary>
        /// Records the target intent, slot and start frame, and requires every key to be released
        /// before capture. It also drops any pending conflict.
        /// </summary>
        private void BeginRebinding(ArenaInputIntentV01 intent, ArenaInputBindingSlotV01 slot) {rebindingIntent = intent; rebindingSlot = slot; rebindingStartedFrame = Time.frameCount; rebindingWaitForRelease = true; ClearPendingBindingConflict();}
        /// <summary>
        /// Priority order is mouse wheel, then keys in `RebindingKeys` order, then controller
        /// buttons; it returns null when nothing was pressed. Escape is skipped because the caller
        /// treats it as cancel.
        /// </summary>
        private static string SelectRebindingInput(Func<KeyCode, bool> keyDown, float scrollDelta, Func<string, bool> controllerDown)
        {
            if (scrollDelta > 0f) return "MouseWheelUp";
            if (scrollDelta < 0f) return "MouseWheelDown";
            foreach (KeyCode key in RebindingKeys)
            {
                if (key == KeyCode.None || key == KeyCode.Escape) continue;
                if (keyDown(key)) return key.ToString();
            }
            foreach (string button in AnalogControllerBindings)
                if (controllerDown(button)) return button;
            return null;
        }
        /// <summary>
        /// Runs each frame while a capture is armed. It ignores the start frame, then waits until
        /// no key is held, so the press that started the capture is not bound. The capture is
        /// disarmed before rebinding, and a rejected duplicate is kept as the pending conflict.
        /// </summary>
        private void CaptureRebindingInput()
        {
            if (rebindingIntent == null) return;
            // Refreshed every frame during capture, which keeps the UI blocked through the
            // following frame.
            rebindingUiBlockedUntilFrame = Time.frameCount + 1;
            if (Time.frameCount <= rebindingStartedFrame) return;
            if (rebindingWaitForRelease)
            {
                if (!Input.anyKey) rebindingWaitForRelease = false;
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                rebindingIntent = null; rebindingFinishWaitForRelease = true; Status = "BINDING CAPTURE CANCELLED"; return;
            }
            string input = SelectRebindingInput(Input.GetKeyDown, Input.mouseScrollDelta.y, BindingDown);
            if (input == null) return;
            var intent = rebindingIntent.Value;
            var slot = rebindingSlot;
            rebindingIntent = null;
            rebindingFinishWaitForRelease = true;
            // With RejectDuplicate, a false result is treated as a conflict. The binding is held
            // for the user's choice of disposition and nothing is saved.
            if (!settings.Rebindings.Rebind(settings.ControlProfile, intent, slot, input, ArenaBindingConflictDispositionV01.RejectDuplicate, out string reason))
            {
                pendingConflictIntent = intent; pendingConflictSlot = slot; pendingConflictBinding = input;
                Status = $"BINDING CONFLICT — {input}";
                return;
            }
            SavePersistentControlSettings();
            Status = $"BOUND {intent} {slot} TO {input} — {reason}";
        }
        /// <summary>
        /// Applies the held binding again with the chosen disposition. The result of `Rebind` is
        /// not checked, and settings are saved either way.
        /// </summary>
        private void ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01 disposition)
        {
            if (pendingConflictIntent == null || pendingConflictBinding.Length == 0) return;
            settings.Rebindings.Rebind(settings.ControlProfile, pendingConflictIntent.Value, pendingConflictSlot, pendingConflictBinding, disposition, out string reason);
            Status = $"BOUND {pendingConflictIntent.Value} {pendingConflictSlot} TO {pendingConflictBinding} — {reason}";
            ClearPendingBindingConflict();
            SavePersistentControlSettings();
        }
        private void ClearPendingBindingConflict() { pendingConflictIntent = null; pendingConflictBinding = ""; pendingConflictSlot = default; }
        /// <summary>
        /// Uses fixed labels for some intents. Other names are spaced at each lower-to-upper
        /// boundary and uppercased, for example QuickSave → "QUICK SAVE" and DebugOverlay → "DEBUG
        /// OVERLAY".
        /// </summary>
        public static string LauncherActionDisplayName(ArenaInputIntentV01 intent)
        {
            string raw = intent switch {
                ArenaInputIntentV01.Attack => "ATTACK / THRUST",
                ArenaInputIntentV01.SlashLeftRight => "ATTACK LEFT-RIGHT",
                ArenaInputIntentV01.SlashRightLeft => "ATTACK RIGHT-LEFT",
                ArenaInputIntentV01.SlashHighLow => "ATTACK HIGH-LOW",
                ArenaInputIntentV01.SlashLowHigh => "ATTACK LOW-HIGH",
                ArenaInputIntentV01.SimulationMaximum => "MAXIMUM SPEED",
                ArenaInputIntentV01.IncreaseVisibleFps => "SPEED UP",
                ArenaInputIntentV01.DecreaseVisibleFps => "SPEED DOWN",
                ArenaInputIntentV01.StealthToggle => "STEAL MODE",
                ArenaInputIntentV01.CharacterScreen => "CHARACTER SHEET",
                ArenaInputIntentV01.ReadySheathe => "READY / SHEATH",
                _ => intent.ToString() };
            // The fixed labels are already uppercase with no lowercase letters, so the loop leaves
            // them unchanged.
            var builder = new System.Text.StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (i > 0 && char.IsUpper(c) && char.IsLower(raw[i - 1])) builder.Append(' ');
                builder.Append(char.ToUpperInvariant(c));
            }
            return builder.ToString();
        }
        /// <summary>
        /// Every profile except Controller gets the full keyboard list. The controller list adds
        /// Interact but leaves out turning, looking, Status, Logbook, Rest, quick save and load,
        /// speed controls and PauseMenu.
        /// </summary>
        private static ArenaInputIntentV01[] RebindableActions(ArenaControlProfileV01 profile) => profile != ArenaControlProfileV01.Controller
            ? new[] { ArenaInputIntentV01.MoveForward, ArenaInputIntentV01.MoveBackward, ArenaInputIntentV01.StrafeLeft, ArenaInputIntentV01.StrafeRight, ArenaInputIntentV01.TurnLeft, ArenaInputIntentV01.TurnRight, ArenaInputIntentV01.LookUp, ArenaInputIntentV01.LookDown, ArenaInputIntentV01.CenterView, ArenaInputIntentV01.RunToggle, ArenaInputIntentV01.JumpCartwheel, ArenaInputIntentV01.Attack, ArenaInputIntentV01.SlashLeftRight, ArenaInputIntentV01.SlashRightLeft, ArenaInputIntentV01.SlashHighLow, ArenaInputIntentV01.SlashLowHigh, ArenaInputIntentV01.ReadySheathe, ArenaInputIntentV01.ActivateCloseFocus, ArenaInputIntentV01.CastSpell, ArenaInputIntentV01.CharacterScreen, ArenaInputIntentV01.TransitionMapGate, ArenaInputIntentV01.Status, ArenaInputIntentV01.UseDungeonStairsDescend, ArenaInputIntentV01.UseDungeonStairsAscend, ArenaInputIntentV01.Automap, ArenaInputIntentV01.Logbook, ArenaInputIntentV01.Rest, ArenaInputIntentV01.QuickSave, ArenaInputIntentV01.QuickLoad, ArenaInputIntentV01.StealthToggle, ArenaInputIntentV01.IncreaseVisibleFps, ArenaInputIntentV01.DecreaseVisibleFps, ArenaInputIntentV01.SimulationMaximum, ArenaInputIntentV01.PauseMenu, ArenaInputIntentV01.MenuSelect, ArenaInputIntentV01.MenuBack, ArenaInputIntentV01.DebugOverlay }
            : new[] { ArenaInputIntentV01.MoveForward, ArenaInputIntentV01.MoveBackward, ArenaInputIntentV01.StrafeLeft, ArenaInputIntentV01.StrafeRight, ArenaInputIntentV01.Interact, ArenaInputIntentV01.CenterView, ArenaInputIntentV01.RunToggle, ArenaInputIntentV01.JumpCartwheel, ArenaInputIntentV01.Attack, ArenaInputIntentV01.SlashLeftRight, ArenaInputIntentV01.SlashRightLeft, ArenaInputIntentV01.SlashHighLow, ArenaInputIntentV01.SlashLowHigh, ArenaInputIntentV01.ReadySheathe, ArenaInputIntentV01.ActivateCloseFocus, ArenaInputIntentV01.CastSpell, ArenaInputIntentV01.CharacterScreen, ArenaInputIntentV01.TransitionMapGate, ArenaInputIntentV01.UseDungeonStairsDescend, ArenaInputIntentV01.UseDungeonStairsAscend, ArenaInputIntentV01.Automap, ArenaInputIntentV01.StealthToggle, ArenaInputIntentV01.MenuSelect, ArenaInputIntentV01.MenuBack, ArenaInputIntentV01.DebugOverlay };

        /// <summary>
        /// MenuSelect reads as not pressed while the virtual pointer is active, because the
        /// South.Menu press is turned into a virtual click in `UpdateControllerVirtualPointer`
        /// instead.
        /// </summary>
        private bool IntentDown(ArenaInputIntentV01 intent) => !ControllerVirtualPointerOwnsMenuConfirm(vanilla?.VirtualPointerActive == true, intent) &&
            settings.Rebindings.Resolve(settings.ControlProfile).Where(v => v.Value == intent && BindingAppliesToCurrentContext(v.Key)).Any(v => BindingDown(v.Key));
        public static bool ControllerVirtualPointerOwnsMenuConfirm(
            bool virtualPointerActive,
            ArenaInputIntentV01 intent) =>
            virtualPointerActive && intent == ArenaInputIntentV01.MenuSelect;
        private bool IntentHeld(ArenaInputIntentV01 intent) => settings.Rebindings.Resolve(settings.ControlProfile).Where(v => v.Value == intent && BindingAppliesToCurrentContext(v.Key)).Any(v => BindingHeld(v.Key));
        /// <summary>
        /// Adds up the values of all matching bindings without clamping. For example, two bindings
        /// at 0.6 give 1.2.
        /// </summary>
        private float IntentAxis(ArenaInputIntentV01 intent) => settings.Rebindings.Resolve(settings.ControlProfile).Where(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key)).Sum(value => BindingAxis(value.Key));
        private bool IntentHasBinding(ArenaInputIntentV01 intent, string binding) => settings.Rebindings.Resolve(settings.ControlProfile).Any(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key) && value.Key.Equals(binding, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Takes the strongest matching binding. `DefaultIfEmpty` makes the result 0 when no
        /// binding matches.
        /// </summary>
        private float IntentStrength(ArenaInputIntentV01 intent) => settings.Rebindings.Resolve(settings.ControlProfile).Where(value => value.Value == intent && BindingAppliesToCurrentContext(value.Key)).Select(value => BindingStrength(value.Key)).DefaultIfEmpty().Max();
        /// <summary>
        /// The menu context holds when the launcher is visible, the screen is not Playable, or a
        /// panel is open. A `.Gameplay` binding counts only outside menus, a `.Menu` binding only
        /// inside them, and a binding with neither suffix always counts.
        /// </summary>
        private bool BindingAppliesToCurrentContext(string binding)
        {
            bool menu = LauncherVisible || ScreenState != ArenaGameStartScreenV01.Playable || activePanel.Length > 0;
            if (binding.EndsWith(".Gameplay", StringComparison.OrdinalIgnoreCase)) return !menu;
            if (binding.EndsWith(".Menu", StringComparison.OrdinalIgnoreCase)) return menu;
            return true;
        }

        private void UpdateControllerVirtualPointer()
        {
            if (vanilla == null) return;
            // When disabled, the last position is pushed as inactive and all initialization flags
            // are cleared. On the next enable the pointer therefore recentres and mouse tracking
            // starts again.
            if (!ShouldEnableControllerVirtualPointer(settings.ControlProfile, LauncherVisible, ScreenState, activePanel))
            {
                vanilla.SetVirtualPointer(new Vector2Int(
                    Mathf.RoundToInt(controllerVirtualPointer.x), Mathf.RoundToInt(controllerVirtualPointer.y)), false);
                controllerVirtualPointerInitialized = false;
                controllerVirtualPointerActive = false;
                controllerPhysicalPointerInitialized = false;
                return;
            }
            Vector3 physicalPosition = Input.mousePosition;
            // Mouse movement counts only from the second enabled frame, once a previous position
            // exists. A move of more than 0.1 pixel (squared distance 0.01), a left or right
            // click, or a wheel scroll counts as physical use.
            bool physicalPointerUsed = controllerPhysicalPointerInitialized &&
                (physicalPosition - controllerPhysicalPointerLastPosition).sqrMagnitude > 0.01f;
            physicalPointerUsed |= Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) ||
                Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f;
            controllerPhysicalPointerLastPosition = physicalPosition;
            controllerPhysicalPointerInitialized = true;
            if (!controllerVirtualPointerInitialized)
            {
                // Starts at the centre of the 320×200 pointer space.
                controllerVirtualPointer = new Vector2(160f, 100f);
                controllerVirtualPointerInitialized = true;
            }
            Vector2 look = new Vector2(Input.GetAxisRaw(ControllerLookHorizontalAxis), -Input.GetAxisRaw(ControllerLookVerticalAxis));
            // Dead zone of 0.2 stick magnitude (0.04 squared). Movement uses unscaled time at 135
            // units per second times sensitivity, so at sensitivity 1 a full right stick held for
            // 0.5 s moves the pointer 67.5 units.
            if (look.sqrMagnitude >= 0.04f)
            {
                controllerVirtualPointer += look * 135f * settings.ControllerSensitivity * Time.unscaledDeltaTime;
                // Clamped to 0–319 and 0–199 so the rounded position stays inside the pointer
                // space.
                controllerVirtualPointer.x = Mathf.Clamp(controllerVirtualPointer.x, 0f, 319f);
                controllerVirtualPointer.y = Mathf.Clamp(controllerVirtualPointer.y, 0f, 199f);
                controllerVirtualPointerActive = true;
            }
            // South.Menu does not activate the pointer while a binding capture is armed.
            bool activatePressed = rebindingIntent == null && BindingDown("South.Menu");
            // Physical mouse use in the same frame overrides stick movement and hands control back
            // to the mouse.
            if (physicalPointerUsed) controllerVirtualPointerActive = false;
            vanilla.SetVirtualPointer(new Vector2Int(
                Mathf.RoundToInt(controllerVirtualPointer.x), Mathf.RoundToInt(controllerVirtualPointer.y)),
                controllerVirtualPointerActive);
            // A virtual primary press is queued only while the virtual pointer is active.
            if (activatePressed && controllerVirtualPointerActive) vanilla.QueueVirtualPrimaryPress();
        }
    }
}
