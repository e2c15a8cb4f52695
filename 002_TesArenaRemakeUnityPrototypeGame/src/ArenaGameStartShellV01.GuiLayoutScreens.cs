using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using RuntimeCameraPresetV01 = TesArenaRemake.UnityPrototype.DevRoom.MapImport.ArenaGameplayCameraPresetV01;
#endif

namespace TesArenaRemake.UnityPrototype.GameStart
{
public sealed partial class ArenaGameStartShellV01
{
        private void DrawMainMenu()
        {
            GUILayout.Label("THE ELDER SCROLLS: ARENA", titleStyle);
            GUILayout.Space(24f);
            if (mainMenuLoadVisible)
            {
                foreach (string line in ClassicLoadSlotLabels()) GUILayout.Label(line);
                if (GUILayout.Button("BACK", GUILayout.Height(42f))) mainMenuLoadVisible = false;
                // While the slot list is shown, the normal menu buttons are skipped for this pass.
                return;
            }
            if (GUILayout.Button("NEW GAME", GUILayout.Height(48f))) BeginNewGame();
            int latest = LatestCompatibleSlot();
            // CONTINUE is greyed out when LatestCompatibleSlot reports no usable slot (a negative
            // index). Clicking it copies that index into selectedSaveSlot before the load request,
            // so the load uses the newest compatible slot rather than whatever slot was selected
            // before.
            GUI.enabled = latest >= 0;
            if (GUILayout.Button("CONTINUE", GUILayout.Height(48f)))
            {
                selectedSaveSlot = latest;
                RequestLoadGame();
            }

            // GUI.enabled is shared IMGUI state. Without this reset, LOAD GAME, SETTINGS and QUIT
            // would also be greyed out whenever no compatible save exists.
            GUI.enabled = true;
            if (GUILayout.Button("LOAD GAME", GUILayout.Height(48f))) mainMenuLoadVisible = true;
            if (GUILayout.Button("SETTINGS", GUILayout.Height(48f)))
            {
                // Coming from the main menu, BACK in settings returns to the main menu, not to the
                // pause screen.
                settingsReturnToGameplay = false;
                ScreenState = ArenaGameStartScreenV01.ClassicSettingsLauncher;
            }
            if (GUILayout.Button("QUIT", GUILayout.Height(48f))) Application.Quit();
            // The status line appears only when there is a blocker message.
            if (loadoutBlocker.Length > 0) GUILayout.Label("Authority status: " + loadoutBlocker, wrapStyle);
        }
        private void DrawSettings()
        {
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label("SETTINGS", titleStyle);
            GUILayout.Label("Control profile", headingStyle);
            // The label order is used as the enum's numeric order, so the labels must follow the
            // enum values.
            settings.ControlProfile = (ArenaControlProfileV01)GUILayout.SelectionGrid((int)settings.ControlProfile,
                new[] { "MODERN MOUSE", "CLASSIC MOUSE", "CONTROLLER" }, 3);
            GUILayout.Label("HUD profile", headingStyle);
            settings.HudProfile = (ArenaHudProfileV01)GUILayout.SelectionGrid((int)settings.HudProfile,
                new[] { "MODERN MINIMAL", "CLASSIC ARENA", "CLASSIC ENHANCED" }, 3);
            GUI.enabled = true;
            settings.SkipIntro = GUILayout.Toggle(settings.SkipIntro, "Skip intro after first viewing");
            settings.Fullscreen = GUILayout.Toggle(settings.Fullscreen, "Fullscreen");
            GUILayout.Label("Original options", headingStyle);
            settings.ShowFrameRate = GUILayout.Toggle(settings.ShowFrameRate, "N: Frame counter");
            settings.ShowCurrentPosition = GUILayout.Toggle(settings.ShowCurrentPosition, "Persistent X/Y position (F2 reports once)");
            GUILayout.Label("F3: Damage notification");
            settings.DamageNotificationMode = (ArenaDamageNotificationModeV01)GUILayout.SelectionGrid((int)settings.DamageNotificationMode,
                new[] { "NORMAL ROLL", "SEVERE ROLL", "CROSS HATCH" }, 3);
            settings.PixelationEnabled = GUILayout.Toggle(settings.PixelationEnabled, "F4: Text-box pixelation");
            settings.CompassVisible = GUILayout.Toggle(settings.CompassVisible, "F8: Compass");
            GUILayout.Label(string.Format("UI scale {0:0.00}", settings.UiScale)); settings.UiScale = GUILayout.HorizontalSlider(settings.UiScale, .75f, 2.5f);
            GUILayout.Label(string.Format("Text box scale {0:0.00}", settings.ModernTextScale));
            settings.ModernTextScale = GUILayout.HorizontalSlider(settings.ModernTextScale, .75f, 2.5f);
            // These values are snapshotted before the widgets run so the check at the end can save
            // control settings only in a frame where one of them actually changed.
            float previousMouse = settings.MouseSensitivity; bool previousInvert = settings.InvertMouseY;
            bool previousWheelInvert = settings.InvertMovementSpeedWheel; int previousDefaultSpeed = settings.DefaultMovementSpeedTier;
            GUILayout.Label(string.Format("Mouse sensitivity {0:0.00}", settings.MouseSensitivity));
            settings.MouseSensitivity = GUILayout.HorizontalSlider(settings.MouseSensitivity, .1f, 5f);
            settings.InvertMouseY = GUILayout.Toggle(settings.InvertMouseY, "Invert mouse Y");
            settings.InvertMovementSpeedWheel = GUILayout.Toggle(settings.InvertMovementSpeedWheel, "Invert movement-speed wheel direction");
            GUILayout.Label("Default movement speed", headingStyle);
            // Speed tiers run from 1 to 8, but SelectionGrid indices start at 0. So MIN is tier 1
            // at index 0, and MAX is tier 8 at index 7.
            settings.DefaultMovementSpeedTier = GUILayout.SelectionGrid(settings.DefaultMovementSpeedTier - 1,
                new[] { "MIN", "·", "··", "···", "····", "·····", "······", "MAX" }, 8) + 1;
            // Changing the default tier also resets the tier currently in use to the new default.
            if (settings.DefaultMovementSpeedTier != previousDefaultSpeed)
                settings.SelectedMovementSpeedTier = settings.DefaultMovementSpeedTier;
            GUILayout.Label(string.Format("Controller sensitivity {0:0.00}", settings.ControllerSensitivity));
            settings.ControllerSensitivity = GUILayout.HorizontalSlider(settings.ControllerSensitivity, .1f, 5f);
            GUILayout.Label(string.Format("Master volume {0:0.00}", settings.MasterVolume));
            settings.MasterVolume = GUILayout.HorizontalSlider(settings.MasterVolume, 0f, 1f);
            GUILayout.Label(string.Format("Music volume {0:0.00}", settings.MusicVolume));
            settings.MusicVolume = GUILayout.HorizontalSlider(settings.MusicVolume, 0f, 1f);
            GUILayout.Label(string.Format("Effects volume {0:0.00}", settings.EffectsVolume));
            settings.EffectsVolume = GUILayout.HorizontalSlider(settings.EffectsVolume, 0f, 1f);
            GUILayout.Label(string.Format("Footsteps volume {0:0.00}", settings.FootstepsVolume));
            settings.FootstepsVolume = GUILayout.HorizontalSlider(settings.FootstepsVolume, 0f, 1f);
            GUILayout.Label("Bindings", headingStyle);
            // Binding buttons stay disabled while a key capture is in progress and until the frame
            // after rebindingUiBlockedUntilFrame.
            GUI.enabled = !rebindingIntent.HasValue && Time.frameCount > rebindingUiBlockedUntilFrame;
            if (pendingConflictIntent.HasValue)
            {
                GUILayout.Label(pendingConflictBinding + " is already assigned. Choose how to resolve it.", wrapStyle);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("SWAP")) ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.SwapExisting);
                if (GUILayout.Button("REPLACE")) ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.ReassignExisting);
                if (GUILayout.Button("CANCEL")) ClearPendingBindingConflict();
                GUILayout.EndHorizontal();
            }
            foreach (var intent in RebindableActions(settings.ControlProfile))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(intent.ToString(), GUILayout.Width(210f));
                var row = settings.Rebindings.BindingsFor(settings.ControlProfile, intent);
                foreach (ArenaInputBindingSlotV01 slot in Enum.GetValues(typeof(ArenaInputBindingSlotV01)).Cast<ArenaInputBindingSlotV01>())
                {
                    // A slot with no binding shows as "UNBOUND". The X check below compares
                    // against this same text.
                    string value = row.GetValueOrDefault(slot, "UNBOUND");
                    // rebindingIntent is now set, but the GUI.enabled check above read it earlier
                    // in this pass. Disabling here greys out the remaining binding buttons in the
                    // same pass instead of one frame later.
                    if (GUILayout.Button(rebindingIntent == intent && rebindingSlot == slot ? RebindingPrompt : string.Format("{0}: {1}", slot, value), GUILayout.Width(170f))) { BeginRebinding(intent, slot); GUI.enabled = false; }
                    // The Primary slot can never be cleared, and X appears only for a slot that
                    // holds a binding. Because of short-circuiting, the X button is not drawn at
                    // all in the other cases.
                    if (slot != ArenaInputBindingSlotV01.Primary && value != "UNBOUND" && GUILayout.Button("X", GUILayout.Width(26f)))
                    { settings.Rebindings.Clear(settings.ControlProfile, intent, slot); SavePersistentControlSettings(); }
                }
                if (GUILayout.Button("RESET", GUILayout.Width(64f))) { settings.Rebindings.Reset(settings.ControlProfile, intent); SavePersistentControlSettings(); }
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button("RESET ALL CONTROL DEFAULTS"))
            {
                // This resets every profile, not just the one being edited. Clearing
                // rebindingIntent also abandons any capture in progress.
                settings.Rebindings.Reset(ArenaControlProfileV01.ModernMouse);
                settings.Rebindings.Reset(ArenaControlProfileV01.ClassicMouse);
                settings.Rebindings.Reset(ArenaControlProfileV01.Controller);
                rebindingIntent = null; ClearPendingBindingConflict(); SavePersistentControlSettings();
            }
            GUILayout.Label("Resolution", headingStyle);
            // Re-enable the GUI after the bindings section, which may have disabled it.
            GUI.enabled = true;
            var resolutions = ArenaLauncherResolutionRegistryV01.Resolutions.ToArray();
            // FindIndex returns -1 when the stored size is not in the registry. The clamp then
            // picks entry 0, and the lines below write it back, so an unlisted size is replaced by
            // the first registry entry as soon as this screen draws.
            int selectedResolution = Array.FindIndex(resolutions, value => value.Width == settings.Width && value.Height == settings.Height);
            selectedResolution = GUILayout.SelectionGrid(Math.Max(0, selectedResolution),
                resolutions.Select(value => value.Label + " (" + value.AspectRatio + ")").ToArray(), 3);
            settings.Width = resolutions[selectedResolution].Width;
            settings.Height = resolutions[selectedResolution].Height;
            launcherVSync = GUILayout.Toggle(launcherVSync, "Vertical synchronization");
            // The same fallback applies here: a limit not found in FrameRateLimits becomes the
            // first entry. A negative limit is shown as UNLIMITED.
            int selectedLauncherFrameRate = ArenaLauncherResolutionRegistryV01.FrameRateLimits.ToList().IndexOf(launcherFrameRateLimit);
            selectedLauncherFrameRate = GUILayout.SelectionGrid(Math.Max(0, selectedLauncherFrameRate),
                ArenaLauncherResolutionRegistryV01.FrameRateLimits.Select(value => value < 0 ? "UNLIMITED" : value.ToString()).ToArray(), 4);
            launcherFrameRateLimit = ArenaLauncherResolutionRegistryV01.FrameRateLimits[selectedLauncherFrameRate];
            if (GUILayout.Button("BACK", GUILayout.Height(42f)))
            {
                // Settings are validated before anything is saved, applied to the display and
                // audio, or persisted, so those steps only ever see validated values.
                settings.Validate();
                SavePersistentControlSettings();
                // Turning Fullscreen on only moves Windowed to ExclusiveFullscreen and keeps any
                // other fullscreen mode already chosen. Turning it off always forces Windowed.
                launcherDisplayMode = settings.Fullscreen
                    ? (launcherDisplayMode == ArenaLauncherDisplayModeV01.Windowed ? ArenaLauncherDisplayModeV01.ExclusiveFullscreen : launcherDisplayMode)
                    : ArenaLauncherDisplayModeV01.Windowed;
                ApplyLauncherDisplaySettings();
                ApplyAudioSettingsToRuntime();
                PersistLauncherSettings();
                // When opened from gameplay, BACK returns to the pause menu and re-freezes the
                // simulation with UI input still active, instead of resuming play.
                if (settingsReturnToGameplay)
                {
                    ScreenState = ArenaGameStartScreenV01.PauseMenu;
                    activePanel = "PAUSE";
                    PlayableController?.SetSimulationFrozen(true);
                    OperatorController?.SetUiInputMode(true);
                }
                else OpenMainMenu();
            }
            // The .0001 tolerance keeps slider float noise from causing a save every frame. This
            // check also runs after BACK has already saved.
            if (Math.Abs(settings.MouseSensitivity - previousMouse) > .0001f || settings.InvertMouseY != previousInvert
                || settings.InvertMovementSpeedWheel != previousWheelInvert || settings.DefaultMovementSpeedTier != previousDefaultSpeed) SavePersistentControlSettings();
            GUILayout.EndScrollView();
        }
        private void DrawCharacterCreation()
        {
            // If there is no draft, character creation cannot be drawn, so the main menu is shown
            // instead.
            if (draft == null) { OpenMainMenu(); return; }
            GUILayout.Label("CHARACTER CREATION", titleStyle);
            GUILayout.Label(ScreenState.ToString().ToUpperInvariant(), headingStyle);
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.Name:
                    GUILayout.Label("What is your name?");
                    // Names are limited to 24 characters.
                    draft.Choice.Name = GUILayout.TextField(draft.Choice.Name, 24);
                    Nav(ArenaGameStartScreenV01.Sex);
                    break;
                case ArenaGameStartScreenV01.Race:
                    DrawRegistrySelection("Choose your race", registry.Races.Select(v => v.OriginalName).ToArray(), draft.Choice.RaceId, id =>
                    {
                        // The portrait index is read before RaceId changes. The id is then rebuilt
                        // for the new race while keeping the same index and sex.
                        int oldPortrait = ParsePortrait(draft.Choice.PortraitId);
                        draft.Choice.RaceId = id;
                        draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(id, draft.Choice.SexVariant, oldPortrait);
                    });
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("BACK", GUILayout.Height(42f))) ScreenState = ArenaGameStartScreenV01.ClassificationMethod;
                    // Leaving the race screen generates the character candidate before the
                    // portrait step. If no class is set, the screen stays here and the status
                    // reads SELECT A CLASS.
                    if (GUILayout.Button("CONTINUE", GUILayout.Height(42f))) PrepareAttributes(ArenaGameStartScreenV01.Portrait);
                    GUILayout.EndHorizontal();
                    break;
                case ArenaGameStartScreenV01.Sex:
                    GUILayout.Label("Choose sex");
                    // Index 1 means female. The portrait id is rebuilt only when the choice
                    // actually changes.
                    bool female = GUILayout.SelectionGrid(draft.Choice.SexVariant ? 1 : 0, new[] { "MALE", "FEMALE" }, 2) == 1;
                    if (female != draft.Choice.SexVariant)
                    {
                        draft.Choice.SexVariant = female;
                        draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(draft.Choice.RaceId, female, ParsePortrait(draft.Choice.PortraitId));
                    }
                    Nav(ArenaGameStartScreenV01.ClassificationMethod);
                    break;
                case ArenaGameStartScreenV01.Portrait:
                    GUILayout.Label("Choose portrait");
                    int portrait = ParsePortrait(draft.Choice.PortraitId);
                    // There are ten portraits with indices 0–9, labelled 1–10.
                    portrait = GUILayout.SelectionGrid(portrait, Enumerable.Range(0, 10).Select(v => "PORTRAIT " + (v + 1)).ToArray(), 5);
                    draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(draft.Choice.RaceId, draft.Choice.SexVariant, portrait);
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("BACK", GUILayout.Height(42f))) ScreenState = ArenaGameStartScreenV01.Race;
                    if (GUILayout.Button("CONTINUE", GUILayout.Height(42f))) ScreenState = ArenaGameStartScreenV01.Attribute;
                    GUILayout.EndHorizontal();
                    break;
                case ArenaGameStartScreenV01.ClassificationMethod:
                    GUILayout.Label("Choose how to determine your class");
                    if (GUILayout.Button("ANSWER QUESTIONS", GUILayout.Height(52f)))
                    {
                        draft.Choice.ClassPath = ArenaCharacterCreationPathV01.Questionnaire;
                        // Starting the questionnaire always clears earlier answers, so
                        // quizAnswers.Count stays equal to quizIndex.
                        quizAnswers.Clear(); quizIndex = 0; ScreenState = ArenaGameStartScreenV01.Questionnaire;
                    }
                    if (GUILayout.Button("SELECT CLASS", GUILayout.Height(52f)))
                    {
                        draft.Choice.ClassPath = ArenaCharacterCreationPathV01.DirectClass;
                        ScreenState = ArenaGameStartScreenV01.Class;
                    }
                    Back(ArenaGameStartScreenV01.Sex);
                    break;
                case ArenaGameStartScreenV01.Questionnaire:
                    DrawQuestionnaire();
                    break;
                case ArenaGameStartScreenV01.Proposed:
                    GUILayout.Label("Your answers indicate: " + registry.Class(draft.Choice.ClassId).OriginalName, titleStyle);
                    if (GUILayout.Button("ACCEPT CLASS", GUILayout.Height(48f))) ScreenState = ArenaGameStartScreenV01.Race;
                    if (GUILayout.Button("ANSWER AGAIN", GUILayout.Height(42f)))
                    { quizAnswers.Clear(); quizIndex = 0; ScreenState = ArenaGameStartScreenV01.Questionnaire; }
                    Back(ArenaGameStartScreenV01.ClassificationMethod);
                    break;
                case ArenaGameStartScreenV01.Class:
                    DrawRegistrySelection("Choose your class", registry.Classes.Select(v => v.OriginalName).ToArray(), draft.Choice.ClassId, id => draft.Choice.ClassId = id);
                    if (GUILayout.Button("CONTINUE", GUILayout.Height(44f))) ScreenState = ArenaGameStartScreenV01.Race;
                    Back(ArenaGameStartScreenV01.ClassificationMethod);
                    break;
                case ArenaGameStartScreenV01.Attribute:
                    DrawAttributes();
                    break;
                case ArenaGameStartScreenV01.Derived:
                    DrawDerived();
                    break;
                case ArenaGameStartScreenV01.Confirmation:
                    DrawConfirmation();
                    break;
            }
            // Validation messages appear under every creation step, not only on confirmation.
            foreach (string e in draft.ValidationMessages) GUILayout.Label(e, wrapStyle);
        }
        private void DrawQuestionnaire()
        {
            var q = questions[quizIndex];
            // The count shown is fixed at 10, and only the first ten questions are scored,
            // whatever the size of questions.
            GUILayout.Label(string.Format("Question {0} of 10", quizIndex + 1), headingStyle);
            GUILayout.Label(q.Prompt, wrapStyle);
            foreach (var answer in q.Answers)
                if (GUILayout.Button(answer.Text, GUILayout.MinHeight(54f)))
                {
                    // The answer is recorded and the index moves forward together, so BACK can
                    // undo both by removing the last answer.
                    quizAnswers.Add(answer.Label); quizIndex++;
                    // After the tenth answer, the class is scored and the screen moves on, so this
                    // method is never drawn with quizIndex equal to 10.
                    if (quizIndex == 10)
                    {
                        var score = ArenaQuestionnaireRuntimeV01.Score(questions.Take(10).ToArray(), quizAnswers, classVectors);
                        draft.Choice.ClassId = score.ClassId; ScreenState = ArenaGameStartScreenV01.Proposed;
                    }
                }
            // On the first question, BACK leaves the questionnaire instead of going back one
            // answer.
            if (GUILayout.Button("BACK")) { if (quizIndex > 0) { quizIndex--; quizAnswers.RemoveAt(quizAnswers.Count - 1); } else ScreenState = ArenaGameStartScreenV01.ClassificationMethod; }
        }
        private void PrepareAttributes(ArenaGameStartScreenV01 next = ArenaGameStartScreenV01.Attribute)
        {
            // A negative ClassId means no class has been chosen yet.
            if (draft == null || draft.Choice.ClassId < 0) { Status = "SELECT A CLASS"; return; }
            GenerateCharacterCreationCandidate(false, "PrepareAttributes");
            SetClassicState(next, next == ArenaGameStartScreenV01.Attribute ? "ATTRIBUTE GENERATION" : next.ToString());
        }
}
}
