/*
 * Draws two immediate-mode screens of the game-start shell, the settings screen and the
 * character-creation wizard, and Unity redraws them on every GUI event. Each control reads its
 * current value from `settings`, `draft` or the shell's fields and writes the returned value
 * straight back, so edits take effect as they are made. Settings edits stay in memory until the
 * BACK button validates and persists them; a few mouse and movement options are also saved the
 * moment they change. Character creation moves between steps by assigning `ScreenState`: name,
 * sex, class method, then either the aptitude quiz or direct class selection, then race, portrait,
 * attributes, derived statistics and confirmation. Attribute generation runs once, when leaving
 * the race step, through `PrepareAttributes`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Draws the whole settings screen inside one scroll view. `scroll` holds the scroll
        /// position from one frame to the next.
        /// </summary>
        private void DrawSettings()
        {
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("SETTINGS", titleStyle);
            GUILayout.Label("Control profile", headingStyle);
            // The grid returns the index of the clicked label, and that index is cast to the enum.
            // The enum values must therefore run 0, 1, 2 in the same order as these labels.
            settings.ControlProfile = (ArenaControlProfileV01)GUILayout.SelectionGrid(
                (int)settings.ControlProfile,
                new[] { "MODERN", "CLASSIC", "CONTROLLER" },
                3);
            GUILayout.Label("HUD profile", headingStyle);
            GUI.enabled = settings.ControlProfile != ArenaControlProfileV01.Classic;
            settings.HudProfile = (ArenaHudProfileV01)GUILayout.SelectionGrid(
                (int)settings.HudProfile,
                new[] { "MODERN MINIMAL", "CLASSIC ARENA" },
                2);
            GUI.enabled = true;
            settings.SkipIntro = GUILayout.Toggle(settings.SkipIntro, "Skip intro after first viewing");
            settings.Fullscreen = GUILayout.Toggle(settings.Fullscreen, "Fullscreen");
            GUILayout.Label($"UI scale {settings.UiScale:0.00}");
            settings.UiScale = GUILayout.HorizontalSlider(settings.UiScale, 0.75f, 2.5f);
            GUILayout.Label($"Text box scale {settings.ModernTextScale:0.00}");
            settings.ModernTextScale = GUILayout.HorizontalSlider(settings.ModernTextScale, 0.75f, 2.5f);
            // These values are captured before their controls can change them. The check at the
            // end of the method compares against them and saves at once when one of them has
            // changed.
            var previousMouseSensitivity = settings.MouseSensitivity;
            var previousInvertMouseY = settings.InvertMouseY;
            var previousInvertMovementWheel = settings.InvertMovementSpeedWheel;
            var previousDefaultMovementTier = settings.DefaultMovementSpeedTier;
            GUILayout.Label($"Mouse sensitivity {settings.MouseSensitivity:0.00}");
            settings.MouseSensitivity = GUILayout.HorizontalSlider(settings.MouseSensitivity, 0.1f, 5f);
            settings.InvertMouseY = GUILayout.Toggle(settings.InvertMouseY, "Invert mouse Y");
            settings.InvertMovementSpeedWheel = GUILayout.Toggle(settings.InvertMovementSpeedWheel, "Invert movement-speed wheel direction");
            GUILayout.Label("Default movement speed", headingStyle);
            // Stored tiers run from 1 to 8, but grid indices run from 0 to 7, so the tier is
            // shifted down before drawing and back up after. For example, tier 3 highlights index
            // 2 ("··"), and clicking "MAX" (index 7) stores tier 8.
            settings.DefaultMovementSpeedTier = GUILayout.SelectionGrid(
                settings.DefaultMovementSpeedTier - 1,
                new[] { "MIN", "·", "··", "···", "····", "·····", "······", "MAX" },
                8) + 1;
            // Picking a new default also moves the currently selected tier to it, so the change
            // shows up without a separate selection.
            if (settings.DefaultMovementSpeedTier != previousDefaultMovementTier)
            {
                settings.SelectedMovementSpeedTier = settings.DefaultMovementSpeedTier;
            }
            GUILayout.Label($"Controller sensitivity {settings.ControllerSensitivity:0.00}");
            settings.ControllerSensitivity = GUILayout.HorizontalSlider(settings.ControllerSensitivity, 0.1f, 5f);
            GUILayout.Label($"Master volume {settings.MasterVolume:0.00}");
            settings.MasterVolume = GUILayout.HorizontalSlider(settings.MasterVolume, 0, 1);
            GUILayout.Label($"Music volume {settings.MusicVolume:0.00}");
            settings.MusicVolume = GUILayout.HorizontalSlider(settings.MusicVolume, 0, 1);
            GUILayout.Label($"Effects volume {settings.EffectsVolume:0.00}");
            settings.EffectsVolume = GUILayout.HorizontalSlider(settings.EffectsVolume, 0, 1);
            GUILayout.Label("Bindings", headingStyle);
            // Binding buttons are disabled while a key capture is running and until the frame
            // counter has passed `rebindingUiBlockedUntilFrame`. This stops the input that ends a
            // capture from also clicking a button.
            GUI.enabled = !rebindingIntent.HasValue && Time.frameCount > rebindingUiBlockedUntilFrame;
            // When a new binding collides with an existing one, the conflict is shown above the
            // list. It stays until the player picks SWAP, REPLACE or CANCEL.
            if (pendingConflictIntent.HasValue)
            {
                GUILayout.Label($"{pendingConflictBinding} is already assigned. Choose how to resolve it.", wrapStyle);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("SWAP")) ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.Swap);
                if (GUILayout.Button("REPLACE")) ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.Replace);
                if (GUILayout.Button("CANCEL")) ClearPendingBindingConflict();
                GUILayout.EndHorizontal();
            }
            // Each rebindable action of the current profile gets one row, with one button per
            // binding slot followed by that action's RESET button.
            foreach (var action in RebindableActions(settings.ControlProfile))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(action.ToString(), GUILayout.Width(210f));
                var bindings = settings.Rebindings.BindingsFor(settings.ControlProfile, action);
                foreach (ArenaInputBindingSlotV01 slot in Enum.GetValues(typeof(ArenaInputBindingSlotV01)))
                {
                    // A slot with no stored binding shows "UNBOUND".
                    var value = bindings.GetValueOrDefault(slot, "UNBOUND");
                    // The slot currently being captured shows `RebindingPrompt` in place of its
                    // value.
                    if (GUILayout.Button(rebindingIntent == action && rebindingSlot == slot
                        ? RebindingPrompt
                        : $"{slot}: {value}", GUILayout.Width(170f)))
                    {
                        BeginRebinding(action, slot);
                        // Disables the rest of this frame's controls as soon as a capture starts,
                        // so no second binding button can be pressed in the same pass.
                        GUI.enabled = false;
                    }
                    // Only secondary slots that hold a binding get a clear button, so the primary
                    // slot can never be emptied from here.
                    if (slot != ArenaInputBindingSlotV01.Primary
                        && value != "UNBOUND"
                        && GUILayout.Button("X", GUILayout.Width(26f)))
                    {
                        settings.Rebindings.Clear(settings.ControlProfile, action, slot);
                        SavePersistentControlSettings();
                    }
                }
                if (GUILayout.Button("RESET", GUILayout.Width(64f)))
                {
                    settings.Rebindings.Reset(settings.ControlProfile, action);
                    SavePersistentControlSettings();
                }
                GUILayout.EndHorizontal();
            }
            // Resets the bindings of all three profiles. It also drops any capture in progress and
            // any open conflict, since those may refer to bindings that no longer exist.
            if (GUILayout.Button("RESET ALL CONTROL DEFAULTS"))
            {
                settings.Rebindings.Reset(ArenaControlProfileV01.Modern);
                settings.Rebindings.Reset(ArenaControlProfileV01.Classic);
                settings.Rebindings.Reset(ArenaControlProfileV01.Controller);
                rebindingIntent = null;
                ClearPendingBindingConflict();
                SavePersistentControlSettings();
            }
            GUILayout.Label("Resolution", headingStyle);
            // Turns controls back on, because the bindings section may have left them disabled.
            GUI.enabled = true;
            var resolutions = ArenaLauncherResolutionRegistryV01.Resolutions.ToArray();
            var resolutionIndex = Array.FindIndex(resolutions, value => value.Width == settings.Width && value.Height == settings.Height);
            resolutionIndex = GUILayout.SelectionGrid(Math.Max(0, resolutionIndex), resolutions.Select(value => value.Label + " (" + value.AspectRatio + ")").ToArray(), 3);
            settings.Width = resolutions[resolutionIndex].Width;
            settings.Height = resolutions[resolutionIndex].Height;
            launcherVSync = GUILayout.Toggle(launcherVSync, "Vertical synchronization");
            var frameRateLimits = ArenaLauncherResolutionRegistryV01.FrameRateLimits.ToList();
            var frameRateIndex = frameRateLimits.IndexOf(launcherFrameRateLimit);
            // A negative limit is shown as "UNLIMITED". As with resolution, an unlisted current
            // limit falls back to the first entry.
            frameRateIndex = GUILayout.SelectionGrid(Math.Max(0, frameRateIndex), ArenaLauncherResolutionRegistryV01.FrameRateLimits.Select(value => value < 0 ? "UNLIMITED" : value.ToString()).ToArray(), 4);
            launcherFrameRateLimit = ArenaLauncherResolutionRegistryV01.FrameRateLimits[frameRateIndex];
            // Leaving the screen is the point where settings are validated, saved and applied to
            // the display.
            if (GUILayout.Button("BACK", GUILayout.Height(42)))
            {
                settings.Validate();
                SavePersistentControlSettings();
                // With Fullscreen on, a windowed mode is promoted to windowed-fullscreen and any
                // other fullscreen mode is kept. With Fullscreen off, the mode is always set to
                // Windowed.
                launcherDisplayMode = settings.Fullscreen
                    ? launcherDisplayMode == ArenaLauncherDisplayModeV01.Windowed ? ArenaLauncherDisplayModeV01.WindowedFullscreen : launcherDisplayMode
                    : ArenaLauncherDisplayModeV01.Windowed;
                ApplyLauncherDisplaySettings();
                PersistLauncherSettings();
                // When the screen was opened from gameplay, it returns to the pause panel, keeps
                // the simulation frozen and keeps UI input mode. Otherwise it goes back to the
                // main menu.
                if (settingsReturnToGameplay)
                {
                    ScreenState = ArenaGameStartScreenV01.Pause;
                    activePanel = "PAUSE";
                    PlayableController?.SetSimulationFrozen(true);
                    OperatorController?.SetUiInputMode(true);
                }
                else OpenMainMenu();
            }
            // Only these four options are saved immediately. Mouse sensitivity counts as changed
            // only when it moves by more than 0.0001.
            if (Mathf.Abs(settings.MouseSensitivity - previousMouseSensitivity) > 0.0001f
                || settings.InvertMouseY != previousInvertMouseY
                || settings.InvertMovementSpeedWheel != previousInvertMovementWheel
                || settings.DefaultMovementSpeedTier != previousDefaultMovementTier)
            {
                SavePersistentControlSettings();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws the current wizard step. Each case picks the next or previous step by assigning
        /// `ScreenState` or by calling the navigation helpers.
        /// </summary>
        private void DrawCharacterCreation()
        {
            // Without a draft there is nothing to edit, so the player is sent back to the main
            // menu.
            if (draft == null) { OpenMainMenu(); return; }
            GUILayout.Label("CHARACTER CREATION", titleStyle);
            GUILayout.Label(ScreenState.ToString().ToUpperInvariant(), headingStyle);
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.CharacterName:
                    GUILayout.Label("What is your name?");
                    draft.Choice.Name = GUILayout.TextField(draft.Choice.Name, 24);
                    Nav(ArenaGameStartScreenV01.CharacterSex);
                    break;
                case ArenaGameStartScreenV01.Race:
                    DrawRegistrySelection(
                        "Choose your race",
                        registry.Races.Select(v => v.OriginalName).ToArray(),
                        draft.Choice.RaceId,
                        id => {
                            // Reads the portrait slot before the race changes, so the new race
                            // keeps the same slot number.
                            var oldSlot = ParsePortrait(draft.Choice.PortraitId);
                            draft.Choice.RaceId = id;
                            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(id, draft.Choice.SexVariant, oldSlot);
                        });
                    // CONTINUE from the race step generates the attribute candidate now and then
                    // moves to the portrait step. The portrait and attribute steps that follow
                    // rely on that candidate already existing.
                    GUILayout.BeginHorizontal(); if (GUILayout.Button("BACK", GUILayout.Height(42))) ScreenState = ArenaGameStartScreenV01.CharacterClassMethod; if (GUILayout.Button("CONTINUE", GUILayout.Height(42))) PrepareAttributes(ArenaGameStartScreenV01.CharacterPortrait); GUILayout.EndHorizontal();
                    break;
                case ArenaGameStartScreenV01.CharacterSex:
                    GUILayout.Label("Choose sex");
                    // Male and female map to grid indices 0 and 1, and the result is stored as
                    // `SexVariant` (index 1 becomes true). The portrait ID is rebuilt only when
                    // the value actually changes.
                    var sex = GUILayout.SelectionGrid(draft.Choice.SexVariant ? 1 : 0, new[] { "MALE", "FEMALE" }, 2) == 1;
                    if (sex != draft.Choice.SexVariant) { draft.Choice.SexVariant = sex; draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(draft.Choice.RaceId, sex, ParsePortrait(draft.Choice.PortraitId)); }
                    Nav(ArenaGameStartScreenV01.CharacterClassMethod);
                    break;
                case ArenaGameStartScreenV01.CharacterPortrait:
                    GUILayout.Label("Choose portrait");
                    var slot = ParsePortrait(draft.Choice.PortraitId);
                    // Ten portraits are laid out as two rows of five, with slots 0 to 9 shown as
                    // "PORTRAIT 1" to "PORTRAIT 10".
                    slot = GUILayout.SelectionGrid(slot, Enumerable.Range(0, 10).Select(v => "PORTRAIT " + (v + 1)).ToArray(), 5);
                    draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(draft.Choice.RaceId, draft.Choice.SexVariant, slot);
                    GUILayout.BeginHorizontal(); if (GUILayout.Button("BACK", GUILayout.Height(42))) ScreenState = ArenaGameStartScreenV01.Race; if (GUILayout.Button("CONTINUE", GUILayout.Height(42))) ScreenState = ArenaGameStartScreenV01.CharacterAttributes; GUILayout.EndHorizontal();
                    break;
                case ArenaGameStartScreenV01.CharacterClassMethod:
                    GUILayout.Label("Choose how to determine your class");
                    // Starting the quiz always clears earlier answers and restarts at question 0.
                    if (GUILayout.Button("ANSWER QUESTIONS", GUILayout.Height(52))) { draft.Choice.ClassPath = ArenaCharacterCreationPathV01.Questionnaire; quizAnswers.Clear(); quizIndex = 0; ScreenState = ArenaGameStartScreenV01.AptitudeQuiz; }
                    if (GUILayout.Button("SELECT CLASS", GUILayout.Height(52))) { draft.Choice.ClassPath = ArenaCharacterCreationPathV01.DirectClassSelection; ScreenState = ArenaGameStartScreenV01.ClassSelection; }
                    Back(ArenaGameStartScreenV01.CharacterSex);
                    break;
                case ArenaGameStartScreenV01.AptitudeQuiz: DrawQuestionnaire(); break;
                case ArenaGameStartScreenV01.AptitudeResult:
                    // The class shown here was set by scoring at the end of `DrawQuestionnaire`.
                    GUILayout.Label("Your answers indicate: " + registry.Class(draft.Choice.ClassId).OriginalName, titleStyle);
                    if (GUILayout.Button("ACCEPT CLASS", GUILayout.Height(48))) ScreenState = ArenaGameStartScreenV01.Race;
                    if (GUILayout.Button("ANSWER AGAIN", GUILayout.Height(42))) { quizAnswers.Clear(); quizIndex = 0; ScreenState = ArenaGameStartScreenV01.AptitudeQuiz; }
                    Back(ArenaGameStartScreenV01.CharacterClassMethod);
                    break;
                case ArenaGameStartScreenV01.ClassSelection:
                    DrawRegistrySelection(
                        "Choose your class",
                        registry.Classes.Select(v => v.OriginalName).ToArray(),
                        draft.Choice.ClassId,
                        id => { draft.Choice.ClassId = id; });
                    if (GUILayout.Button("CONTINUE", GUILayout.Height(44))) ScreenState = ArenaGameStartScreenV01.Race;
                    Back(ArenaGameStartScreenV01.CharacterClassMethod);
                    break;
                case ArenaGameStartScreenV01.CharacterAttributes: DrawAttributes(); break;
                case ArenaGameStartScreenV01.CharacterDerived: DrawDerived(); break;
                case ArenaGameStartScreenV01.CharacterConfirmation: DrawConfirmation(); break;
            }
            // Validation messages from the draft are listed under every step.
            foreach (var message in draft.ValidationMessages) GUILayout.Label(message, wrapStyle);
        }

        /// <summary>
        /// Shows one of ten questions at a time. `quizAnswers` always holds one label per answered
        /// question, so its count equals `quizIndex`; `questions` must have at least ten entries.
        /// </summary>
        private void DrawQuestionnaire()
        {
            var q = questions[quizIndex];
            GUILayout.Label($"Question {quizIndex + 1} of 10", headingStyle);
            GUILayout.Label(q.Prompt, wrapStyle);
            foreach (var answer in q.Answers)
            {
                if (GUILayout.Button(answer.Text, GUILayout.MinHeight(54f)))
                {
                    quizAnswers.Add(answer.Label);
                    quizIndex++;
                    // After the tenth answer, the first ten questions and their answer labels are
                    // scored against `classVectors`, and the winning class ID goes into the draft.
                    if (quizIndex == 10)
                    {
                        var score = ArenaQuestionnaireRuntimeV01.Score(questions.Take(10).ToArray(), quizAnswers, classVectors);
                        draft.Choice.ClassId = score.ClassId;
                        ScreenState = ArenaGameStartScreenV01.AptitudeResult;
                    }
                }
            }
            if (GUILayout.Button("BACK"))
            {
                // BACK drops the most recent answer so the list stays in step with the index. On
                // the first question it leaves the quiz instead.
                if (quizIndex > 0) { quizIndex--; quizAnswers.RemoveAt(quizAnswers.Count - 1); }
                else ScreenState = ArenaGameStartScreenV01.CharacterClassMethod;
            }
        }

        /// <summary>
        /// A negative `ClassId` means no class has been chosen, so generation is refused and a
        /// status message is shown. The state label is "ATTRIBUTE GENERATION" for the default
        /// target; otherwise it is the enum name, for example "CharacterPortrait" when called from
        /// the race step.
        /// </summary>
        private void PrepareAttributes(ArenaGameStartScreenV01 next = ArenaGameStartScreenV01.CharacterAttributes)
        {
            if (draft == null || draft.Choice.ClassId < 0) { Status = "SELECT A CLASS"; return; }
            GenerateCharacterCreationCandidate(false, nameof(PrepareAttributes));
            SetClassicState(next, next == ArenaGameStartScreenV01.CharacterAttributes ? "ATTRIBUTE GENERATION" : next.ToString());
        }

        private void DrawAttributes()
        {
            // Nothing is drawn until a candidate has been generated.
            if (draft?.CandidateRpgState == null) return;
            GUILayout.Label("Distribute all bonus points", wrapStyle);
            GUILayout.Label("Points remaining: " + draft.AttributePool, titleStyle);
            // The native attribute rows are checked against the registry's attributes on every
            // draw, before the rows are listed.
            ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            foreach (var row in ArenaAttributeNativeRowRegistryV03.Rows)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(row.StableId, GUILayout.Width(180f));
                // Converts each stored attribute value to an unsigned percentage for display.
                GUILayout.Label(ArenaGlobalRpgMathV01.EncodedToPercentUnsigned((int)draft.CandidateRpgState.AttributesEncoded[row.StableId]).ToString(), GUILayout.Width(60f));
                // The minus button is always enabled. The plus button is disabled once the bonus
                // pool is empty.
                if (GUILayout.Button("-", GUILayout.Width(54f))) ApplyCharacterCreationAttribute(row.AttributeId, -1);
                GUI.enabled = draft.AttributePool > 0;
                if (GUILayout.Button("+", GUILayout.Width(54f))) ApplyCharacterCreationAttribute(row.AttributeId, 1);
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            // Derived statistics can be reviewed only after every bonus point has been spent,
            // meaning the pool is exactly 0.
            GUI.enabled = draft.AttributePool == 0;
            if (GUILayout.Button("REVIEW DERIVED STATISTICS", GUILayout.Height(48))) ScreenState = ArenaGameStartScreenV01.CharacterDerived;
            GUI.enabled = true;
            // Rerolling generates a new candidate with its first argument set to true, unlike the
            // first generation in `PrepareAttributes`.
            if (GUILayout.Button("REROLL ATTRIBUTES", GUILayout.Height(40))) GenerateCharacterCreationCandidate(true);
            Back(ArenaGameStartScreenV01.ClassSelection);
        }

        private void DrawDerived()
        {
            if (draft?.CandidateRpgState == null) return;
            var derived = draft.CandidateRpgState.Derived;
            // Shows the candidate's derived maximums, encumbrance and strength damage addend, one
            // per line, before confirmation.
            GUILayout.Label($"Health {derived.MaximumHealth}\nMagicka {derived.MaximumMagicka}\nFatigue {derived.MaximumFatigueDisplay}\nEncumbrance {derived.Encumbrance}\nDamage modifier {derived.StrengthDamageAddend}", headingStyle);
            if (GUILayout.Button("CONTINUE", GUILayout.Height(48))) ScreenState = ArenaGameStartScreenV01.CharacterConfirmation;
            Back(ArenaGameStartScreenV01.CharacterAttributes);
        }
    }
}
