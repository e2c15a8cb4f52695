/*
 * Handles the hand-off from the launcher into the game-start screens and draws those screens in
 * each IMGUI pass. BeginLauncherPlay checks the install again, resets launcher state, enters
 * PressAnyKey and starts the startup cinematic. OpenInGameSettings and CloseInGameSettings reuse
 * the launcher pages while the game stays paused. When the classic renderer `vanilla` exists,
 * DrawScreen sends every state except Settings to DrawSourceExactClassic. That method composes one
 * frame for the current ScreenState, runs that state's input handler in the same pass once the
 * fade-in is done, and then presents. Timing comes from the shared fields stateEntered and
 * classicDialogCloseStarted, and creation data comes from draft.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Checks are tried in priority order and the first match wins. A verified hydrated store
        /// beats any disposition, and a null validation gives the install-required text. CanPlay is
        /// tested before RequiredFilesPresent, so files that are present but not playable read as
        /// an unsupported version. Two missing items A and B give "MISSING: A, B".
        /// </summary>
        private string LauncherInstallStatusText()
        {
            if (ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation))
                return "LOCALLY HYDRATED ARENA CONTENT VERIFIED";
            // The null-conditional lets a null validation fall through to the next check, which
            // handles null explicitly.
            if (launcherInstallValidation?.Disposition == "HYDRATED_RUNTIME_CONTENT_STORE_DISAPPEARED")
                return "VERIFIED HYDRATED CONTENT STORE IS NO LONGER AVAILABLE";
            if (launcherInstallValidation == null || launcherInstallValidation.Disposition == "ORIGINAL_ARENA_PATH_REQUIRED")
                return "ORIGINAL ARENA INSTALL REQUIRED BEFORE PLAY";
            if (launcherInstallValidation.Disposition == "ORIGINAL_ARENA_AUTO_DETECT_NOT_FOUND")
                return "AUTO DETECT FOUND NO SUPPORTED ARENA 1.07 INSTALL";
            if (launcherInstallValidation.CanPlay)
                return "ORIGINAL ARENA 1.07 DATA VERIFIED";
            if (launcherInstallValidation.RequiredFilesPresent)
                return "ARENA FILES FOUND, BUT THIS DATA VERSION IS NOT SUPPORTED";
            if (launcherInstallValidation.MissingRequirements.Count != 0)
                return "MISSING: " + string.Join(", ", launcherInstallValidation.MissingRequirements);
            return "ORIGINAL ARENA PATH COULD NOT BE READ";
        }

        /// <summary>
        /// Validates again on every call so an outdated result cannot start play. On failure it
        /// only sets Status and leaves all launcher state as it was.
        /// </summary>
        private void BeginLauncherPlay()
        {
            ValidateLauncherInstall();
            if (!LauncherCanPlay)
            {
                // A non-empty loadoutBlocker takes precedence over the install status text.
                Status = loadoutBlocker.Length == 0 ? LauncherInstallStatusText() : "GAME DATA BLOCKED: " + loadoutBlocker;
                return;
            }
            // Settings are saved and applied before the launcher closes, so the opening cinematic
            // already uses the chosen display and audio settings.
            PersistLauncherSettings();
            ApplyLauncherDisplaySettings();
            ApplyAudioSettingsToRuntime();
            launcherOpen = false;
            launcherPage = ArenaLauncherPageV01.Home;
            launcherPathEditing = false;
            rebindingIntent = null;
            ClearPendingBindingConflict();
            ScreenState = ArenaGameStartScreenV01.PressAnyKey;
            introStarted = Time.realtimeSinceStartup;
            // Both timestamps match. DrawSourceExactClassic measures each state's elapsed time and
            // fade from stateEntered.
            stateEntered = introStarted;
            originalPregameAudioCueIdentity = string.Empty;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = false;
            Status = "BLACK BOOTSTRAP";
            // Hands classicInput the current left-button state so it can track a click carried
            // over from the launcher. DrawSourceExactClassic holds back input handling while
            // classicInput.WaitingForRelease is true.
            classicInput.EnterState(UnityEngine.Input.GetMouseButton(0));
            BeginDirectCinematicSequenceV07(
                ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup,
                "INTRO",
                "OPENING CINEMATIC PREPARING");
        }

        /// <summary>
        /// Only acts in game while the PAUSE panel is active; any other state or panel leaves
        /// everything unchanged.
        /// </summary>
        private void OpenInGameSettings()
        {
            if (ScreenState != ArenaGameStartScreenV01.InGame || activePanel != "PAUSE")
                return;
            inGameSettingsOpen = true;
            launcherOpen = true;
            launcherPage = ArenaLauncherPageV01.SettingsHome;
            launcherPathEditing = false;
            rebindingIntent = null;
            ClearPendingBindingConflict();
            // Pause is asserted again so the simulation stays stopped while launcher pages are
            // shown over the game.
            ApplyProductSimulationPause(true);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = false;
            classicInput.EnterState(UnityEngine.Input.GetMouseButton(0));
            Status = "IN-GAME SETTINGS";
        }

        /// <summary>
        /// Does nothing unless settings were opened through OpenInGameSettings. It saves and
        /// applies changes, then returns to the PAUSE panel with the simulation still paused rather
        /// than resumed.
        /// </summary>
        private void CloseInGameSettings()
        {
            if (!inGameSettingsOpen)
                return;
            PersistLauncherSettings();
            ApplyLauncherDisplaySettings();
            ApplyAudioSettingsToRuntime();
            inGameSettingsOpen = false;
            launcherOpen = false;
            launcherPage = ArenaLauncherPageV01.Home;
            launcherPathEditing = false;
            rebindingIntent = null;
            ClearPendingBindingConflict();
            activePanel = "PAUSE";
            ApplyProductSimulationPause(true);
            Cursor.lockState = CursorLockMode.None; Cursor.visible = false;
            classicInput.EnterState(UnityEngine.Input.GetMouseButton(0));
            Status = "PAUSED";
        }

        private void DrawScreen()
        {
            // With the classic renderer present, every state except Settings is drawn by the
            // source-exact path.
            if (vanilla != null && ScreenState != ArenaGameStartScreenV01.Settings) { DrawSourceExactClassic(); return; }
            // Without the classic renderer, every state except Settings draws only a full-screen
            // black texture.
            if (vanilla == null && ScreenState != ArenaGameStartScreenV01.Settings) { GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height), Texture2D.blackTexture); return; }
            if (ScreenState == ArenaGameStartScreenV01.PressAnyKey) { DrawIntro(); return; }
            if (ScreenState == ArenaGameStartScreenV01.NewGameStory) { DrawNewGameStory(); return; }
            if (ScreenState == ArenaGameStartScreenV01.SourceRiaPresentation) { DrawPrisonVision(); return; }
            if (ScreenState == ArenaGameStartScreenV01.MainMenu && !mainMenuLoadVisible) { DrawClassicMainMenu(); return; }
            if (draft != null && ScreenState != ArenaGameStartScreenV01.MainMenu && ScreenState != ArenaGameStartScreenV01.Settings) { DrawClassicCharacterCreation(); return; }
            DrawClassicBackdrop();
            // FitFrame fits a 980x680 panel to the screen. The layout area is then inset 28 on
            // each side and 24 on top and bottom.
            Rect frame = FitFrame(980f, 680f);
            // The box is drawn at 92% alpha, and GUI.color is restored so later controls are not
            // tinted.
            var oldColor = GUI.color; GUI.color = new Color(1,1,1,.92f); GUI.Box(frame, ""); GUI.color = oldColor;
            GUILayout.BeginArea(new Rect(frame.x + 28, frame.y + 24, frame.width - 56, frame.height - 48));
            scroll = GUILayout.BeginScrollView(scroll);
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.MainMenu: DrawMainMenu(); break;
                case ArenaGameStartScreenV01.Settings: DrawSettings(); break;
                default: DrawCharacterCreation(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
        private void DrawSourceExactClassic()
        {
            // With pixelation on, classicFade rises from 0 to 1 over 0.65 s after state entry, or
            // falls over 0.65 s after a dialog starts closing; with pixelation off it stays at 1.
            // For example, 0.325 s after entry gives 0.5. Input is handled only when ready: not
            // closing, fully faded in, and not waiting for a mouse release.
            if (vanilla == null) return; float elapsed = Time.realtimeSinceStartup - stateEntered; float classicFade = settings.PixelationEnabled ? (classicDialogClosing ? Mathf.Clamp01(1f - (Time.realtimeSinceStartup - classicDialogCloseStarted) / .65f) : Mathf.Clamp01(elapsed / .65f)) : 1f; bool ready = !classicDialogClosing && classicFade>=1 && !classicInput.WaitingForRelease; bool interactive = false;
            // Each case composes one frame. Interactive cases set interactive and call their
            // handler in this same pass, mostly only when ready.
            switch (ScreenState)
            {
                case ArenaGameStartScreenV01.PressAnyKey: case ArenaGameStartScreenV01.LoadPreparation:
                vanilla.ComposeBlack(); break;
                case ArenaGameStartScreenV01.BrandingIntro:
                    // Startup states use the direct cinematic texture when ApplicationStartup owns
                    // it. Otherwise they step the INTRO frames at 0.142 s each, capped at 75; for
                    // example, 5 s gives frame 35.
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematic.Texture != null)
                        vanilla.ComposeApplicationStartupDirectIntroV07(directCinematic.Texture);
                    else
                        vanilla.ComposeFrame("INTRO", Math.Min(75, Mathf.FloorToInt(elapsed/.142f))); break;
                case ArenaGameStartScreenV01.BrandingTransition:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematic.Texture != null)
                        vanilla.ComposeApplicationStartupDirectIntroV07(directCinematic.Texture);
                    else
                        vanilla.ComposeFrame("INTRO", 75);
                    // Passes the time since state entry to FadeToBlack so the image darkens as
                    // this state runs.
                    vanilla.Compositor.Canvas.FadeToBlack(elapsed); break;
                case ArenaGameStartScreenV01.BrandingStill:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematicStill != null)
                        vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                    else
                        vanilla.ComposeSource("TITLE");
                    // Uses 1 - elapsed here, so the fade runs the other way from the transition
                    // states.
                    vanilla.Compositor.Canvas.FadeToBlack(1f - elapsed); break;
                case ArenaGameStartScreenV01.PublisherBrand:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematicStill != null)
                        vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                    else
                        vanilla.ComposeSource("TITLE"); break;
                case ArenaGameStartScreenV01.PublisherToQuote:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematicStill != null)
                        vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                    else
                        vanilla.ComposeSource("TITLE");
                    vanilla.Compositor.Canvas.FadeToBlack(elapsed); break;
                case ArenaGameStartScreenV01.GameQuote:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematicStill != null)
                        vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                    else
                        vanilla.ComposeSource("QUOTE"); break;
                case ArenaGameStartScreenV01.SourceScroll:
                    // SCROLL frames advance every 0.042 s, capped at 49; for example, 1 s gives
                    // frame 23.
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematic.Texture != null)
                        vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, false);
                    else
                        vanilla.ComposeFrame("SCROLL", Math.Min(49, Mathf.FloorToInt(elapsed/.042f))); break;
                // Without a direct still, the image is picked by elapsed time: under 18.2 s
                // SCROLL01, under 36.2 s SCROLL02, otherwise SCROLL03. For example, 20 s shows
                // SCROLL02.
                case ArenaGameStartScreenV01.PresenterDuration:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematicStill != null)
                        vanilla.ComposeNewGameStoryStillV07(directCinematicStill);
                    else
                        vanilla.ComposeSource(elapsed < 18.2f ? "SCROLL01" : elapsed < 36.2f ? "SCROLL02" : "SCROLL03");
                    break;
                case ArenaGameStartScreenV01.PresenterToIntro:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup && directCinematic.Texture != null)
                        vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, true);
                    else
                        vanilla.ComposeFrame("SCROLL", 49 - Mathf.FloorToInt(elapsed/.042f)); break;
                // The load view lists either the imported DOS save slots or the ten local slots.
                // Its handlers run without the ready gate used by the creation screens.
                case ArenaGameStartScreenV01.MainMenu:
                    if (mainMenuLoadVisible)
                    {
                        if (dosImportMenuVisible) vanilla.ComposeLoadMenu(dosImportSlotLabels, selectedDosImportSlot, "Import", "Back", "Original Arena saves", false, false, "", false);
                        else vanilla.ComposeLoadMenu(ClassicLoadSlotLabels(), selectedSaveSlot, "Load", "Cancel", "I: Import DOS", true, deleteSavePending, deleteSaveConfirmation, deleteSaveRejected);
                        interactive=true; HandleSourceLoadMenuInput();
                    }
                    else { vanilla.ComposeMainMenu(); interactive = true; HandleSourceMainMenuInput(); }
                    break;
                case ArenaGameStartScreenV01.NewGamePresenter:
                    // New-game story states check the NewGameStory owner, not ApplicationStartup,
                    // before using the direct cinematic.
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory && directCinematic.Texture != null)
                        vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, false);
                    else
                        vanilla.ComposeFrame("SCROLL", Math.Min(49, Mathf.FloorToInt(elapsed/.042f))); break;
                case ArenaGameStartScreenV01.NewGameStory:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory && directCinematicStill != null)
                        vanilla.ComposeNewGameStoryStillV07(directCinematicStill);
                    else
                        ComposeNewGameStory(elapsed); break;
                case ArenaGameStartScreenV01.NewGamePresenterExit:
                    if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory && directCinematic.Texture != null)
                        vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, true);
                    else
                        vanilla.ComposeFrame("SCROLL", 49 - Mathf.FloorToInt(elapsed/.042f)); break;
                case ArenaGameStartScreenV01.ClassMethodInstruction:
                    vanilla.ComposeClassMethod(classicFade); interactive=true; if(ready) HandleSourceClassMethodInput(); break;
                case ArenaGameStartScreenV01.QuestionnaireInstructions:
                    vanilla.ComposeQuestionnaireInstructions(classicFade); interactive=true; if(ready) HandleQuestionnaireInstructionInput(); break;
                case ArenaGameStartScreenV01.Questionnaire:
                    // The questionnaire renders only with exactly ten selected questions; any
                    // other count shows black.
                    if(selectedQuestions.Count==10)
                    {
                        int page=QuestionnaireRenderIndex(selectedQuestions.Count,quizIndex,classicDialogClosing);
                        // The hovered answer comes from the pointer position and the current
                        // scroll line, or -1 when there is no pointer.
                        var q=selectedQuestions[page]; int answer=vanilla.TryPointer(out var p)?vanilla.QuestionnaireAnswerAt(q,questionnaireScrollLine,p):-1;
                        vanilla.ComposeQuestion(q,questionnaireScrollLine,answer,classicFade); interactive=true; if(ready) HandleSourceQuestionInput(); break;
                    }
                    vanilla.ComposeBlack(); break;
                case ArenaGameStartScreenV01.ClassConfirmation: case ArenaGameStartScreenV01.FinalQuestionResult:
                    // The last questionnaire question is shown only when the class was reached
                    // through the questionnaire and at least one question exists; otherwise it is
                    // null.
                    var last=draft.Choice.ClassPath==ArenaCharacterCreationPathV01.Questionnaire && selectedQuestions.Count>0 ? selectedQuestions[^1] : null;
                    vanilla.ComposeClassResult(registry.Class(draft.Choice.ClassId).OriginalName,last,classicFade); interactive=true; if(ready) HandleSourceClassConfirmationInput(); break;
                case ArenaGameStartScreenV01.Class:
                    ComposeSourceDirectClass(); interactive=true; if(ready) HandleSourceDirectClassInput(); break;
                case ArenaGameStartScreenV01.Name:
                    // The blink flag flips every 0.5 s, because floor(unscaledTime*2) changes
                    // twice per second.
                    vanilla.ComposeName(registry.Class(draft.Choice.ClassId).OriginalName, draft.Choice.Name, Mathf.FloorToInt(Time.unscaledTime*2f)%2==0,classicFade); interactive=true; if(ready) { var evt=Event.current; HandleSourceNameInput(evt); } break;
                case ArenaGameStartScreenV01.Gender:
                    vanilla.ComposeGender(classicFade); interactive=true; if(ready) HandleSourceGenderInput(); break;
                case ArenaGameStartScreenV01.RaceSelection:
                    HandleSourceRaceHover();
                    // The race map fades in by drawing black at 1 - classicFade, only while
                    // classicFade is below 1.
                    vanilla.ComposeRaceMap(raceHoverId);if(classicFade<1)vanilla.Compositor.Canvas.FadeToBlack(1-classicFade); interactive=true; if(ready) HandleSourceRaceInput(); break;
                case ArenaGameStartScreenV01.RaceProvinceInformation:
                    ComposeRaceProvinceInformation(classicFade); interactive=true; if(ready) HandleRaceProvinceInformationInput(); break;
                case ArenaGameStartScreenV01.ProvinceConfirmation:
                    ComposeProvinceConfirmation(classicFade); interactive=true; if(ready) HandleProvinceConfirmationInput(); break;
                case ArenaGameStartScreenV01.RaceNarration: case ArenaGameStartScreenV01.RaceMainStory: case ArenaGameStartScreenV01.RaceAudienceQuestion:
                    ComposeRaceNarrative(classicFade); interactive=true; if(ready) HandleRaceNarrativeInput(); break;
                case ArenaGameStartScreenV01.Attributes:
                    // The character sheet is drawn read-only here; only AttributeAdjustment passes
                    // true and activeAttributeIndex to mark an editable attribute.
                    vanilla.ComposeCharacterSheet(draft,registry,false,0,null,null,null); vanilla.DrawStatisticsInstruction("Distribute thy points as needed, keeping in mind the recommendations for thy chosen class...",classicFade); interactive=true; if(ready) HandleAttributesInstructionInput(); break;
                case ArenaGameStartScreenV01.AttributeAdjustment:
                    vanilla.ComposeCharacterSheet(draft,registry,true,activeAttributeIndex,null,null,null); vanilla.DrawDoneControl(); interactive=true; if(ready) HandleSourceAttributeInput(); break;
                case ArenaGameStartScreenV01.StatisticsChoice:
                    vanilla.ComposeCharacterSheet(draft,registry,false,0,null,null,null); vanilla.DrawStatisticsChoice(classicFade); interactive=true; if(ready) HandleStatisticsChoiceInput(); break;
                case ArenaGameStartScreenV01.Appearance:
                    vanilla.ComposeCharacterSheet(draft,registry,false,0,null,null,null); vanilla.DrawAppearanceInstructions(classicFade); interactive=true; if(ready) HandleAppearanceInstructionInput(); break;
                case ArenaGameStartScreenV01.AppearanceAdjustment:
                    vanilla.ComposeCharacterSheet(draft,registry,false,0,null,null,null); vanilla.DrawDoneControl(); interactive=true; if(ready) HandleSourceAppearanceInput(); break;
                case ArenaGameStartScreenV01.SourceRiaPresentation:
                    // The presentation uses its own clock, not stateEntered, and is never
                    // interactive.
                    ComposeSourceRia((float)RiaPresentationElapsedSeconds()); break;
                case ArenaGameStartScreenV01.SourceRiaTransition:
                    // The transition holds the presentation at a fixed time and fades it out as
                    // elapsed grows.
                    ComposeSourceRia(133.274610f); vanilla.Compositor.Canvas.FadeToBlack(elapsed); break;
                default: vanilla.ComposeBlack(); break;
            }
            // A closing dialog always disables interaction for this frame, whatever the state set.
            if (classicDialogClosing) interactive = false;
            // States listed in ScalableCinematicState use cinematic presentation; all others pass
            // the interactive flag to Present.
            if (ScalableCinematicState(ScreenState)) vanilla.PresentCinematic();
            else vanilla.Present(interactive);
            // The progress overlay is drawn after presenting so it sits on top of the frame.
            if (ShouldDrawDirectBootstrapProgressV01(ScreenState))
                DrawDirectBootstrapProgress();
        }

        internal static bool ShouldDrawDirectBootstrapProgressV01(
            ArenaGameStartScreenV01 screen) =>
            screen == ArenaGameStartScreenV01.LoadPreparation;

        /// <summary>
        /// Hidden when the early bootstrap reports a healthy run that should be suppressed. It
        /// counts as failed if either the bootstrap or the map loader reports "FAIL".
        /// </summary>
        private void DrawDirectBootstrapProgress()
        {
            var bootstrap = earlyDirectBootstrap.Current;
            if (bootstrap is not null &&
                ShouldSuppressHealthyEarlyBootstrapProgressV01(
                    ScreenState, bootstrap.JoinRequested, bootstrap.Result))
                return;
            var progress = MapLoader?.LastDirectBootstrapPreparation;
            bool failed =
                string.Equals(bootstrap?.Result, "FAIL", StringComparison.Ordinal) ||
                string.Equals(progress?.Result, "FAIL", StringComparison.Ordinal);
            // With no progress and no failure there is nothing to show. A result other than
            // RUNNING or PASS is also hidden unless it failed.
            if (progress == null && !failed) return;
            if (progress is not null && !failed &&
                progress.Result != "RUNNING" && progress.Result != "PASS")
                return;
            // A null progress, possible only on failure, gives 0%.
            int percent = Math.Clamp(progress?.CompletedPercent ?? 0, 0, 100);
            Rect textFrame = classicUi.LogicalRect(42, 84, 236, 32);
            Rect border = classicUi.LogicalRect(52, 105, 216, 5);
            // The fill width scales with percent; for example, 40% fills 86.4 of the 216-unit
            // logical bar before scaling.
            Rect filled = new(border.x, border.y, border.width * (percent / 100f), border.height);
            GUI.Box(textFrame, GUIContent.none);
            Color oldColor = GUI.color;
            GUI.color = new Color(.20f, .20f, .20f, 1f);
            GUI.DrawTexture(border, Texture2D.whiteTexture);
            GUI.color = new Color(.78f, .15f, .08f, 1f);
            GUI.DrawTexture(filled, Texture2D.whiteTexture);
            GUI.color = oldColor;
            // Progress fields are read only on the non-failed path, where the earlier checks
            // guarantee progress is non-null.
            string text = failed
                ? "DUNGEON PREPARATION FAILED — RETURN TO MENU"
                : $"PREPARING {percent}%  MAP {progress.MapBatchCount}  POP {progress.PopulationBatchCount}";
            GUI.Label(classicUi.LogicalRect(48, 87, 224, 16), text, ClassicLabel(6, TextAnchor.MiddleCenter, false));
        }
        /// <summary>
        /// Lists the frame-animated cinematic states that use PresentCinematic. Still states such
        /// as BrandingStill, PublisherBrand and GameQuote are absent and go through Present.
        /// </summary>
        private static bool ScalableCinematicState(ArenaGameStartScreenV01 state) =>
            state is ArenaGameStartScreenV01.BrandingIntro or ArenaGameStartScreenV01.BrandingTransition or
                ArenaGameStartScreenV01.SourceScroll or
                ArenaGameStartScreenV01.PresenterDuration or ArenaGameStartScreenV01.PresenterToIntro or
                ArenaGameStartScreenV01.NewGamePresenter or ArenaGameStartScreenV01.NewGameStory or ArenaGameStartScreenV01.NewGamePresenterExit or
                ArenaGameStartScreenV01.SourceRiaPresentation or ArenaGameStartScreenV01.SourceRiaTransition;
        private void ComposeNewGameStory(float elapsed)
        {
            // 57/9 seconds; a non-looping presentation, not two macro slides.
            float frameDuration = 6.34f;
            // Picks one of nine slides, INTRO01 to INTRO09. For example, 13 s gives floor(2.05)=2,
            // so index 3 shows INTRO03, and anything past about 57 s stays on INTRO09.
            int index = Math.Clamp(Mathf.FloorToInt(elapsed/frameDuration),0,8)+1;
            vanilla.ComposeSource("INTRO"+index.ToString("D2"));
        }
        /// <summary>
        /// Hit rectangles are in classic logical pixels for load, new game and quit. The else-if
        /// chain acts on at most one click per pass.
        /// </summary>
        private void HandleSourceMainMenuInput()
        {
            if (vanilla.Click(new RectInt(82,45,158,38), classicInput))
                mainMenuLoadVisible = true;
            else if (vanilla.Click(new RectInt(82,87,158,39), classicInput))
                BeginNewGame();
            else if (vanilla.Click(new RectInt(82,139,158,38), classicInput))
                Application.Quit();
        }
        /// <summary>
        /// Builds labels for slots 0 to 9 through SourceSlotLabel.
        /// </summary>
        private string[] ClassicLoadSlotLabels()
            => Enumerable.Range(0, 10).Select(SourceSlotLabel).ToArray();
        private void HandleSourceLoadMenuInput()
        {
            // The DOS import list and a pending delete confirmation take over all input before the
            // normal load-menu keys.
            if(dosImportMenuVisible){HandleDosImportMenuInput();return;}
            if(deleteSavePending){HandleDeleteSaveConfirmationInput();return;}
            var evt=Event.current;if(evt.type==EventType.KeyDown){if(evt.keyCode==KeyCode.Escape||evt.keyCode==KeyCode.Backspace){evt.Use();mainMenuLoadVisible=false;return;}
            if(evt.keyCode==KeyCode.I){evt.Use();OpenDosImportMenu();return;}
            if(evt.keyCode==KeyCode.Delete){evt.Use();BeginDeleteSaveConfirmation();return;}
            // Adding 10 before subtracting keeps the value non-negative before the modulo, so
            // moving up from slot 0 wraps to slot 9.
            if(evt.keyCode==KeyCode.UpArrow){evt.Use();selectedSaveSlot=(selectedSaveSlot+10-1)%10;return;}
            if(evt.keyCode==KeyCode.DownArrow){evt.Use();selectedSaveSlot=(selectedSaveSlot+1)%10;return;}
            if(evt.keyCode==KeyCode.Return||evt.keyCode==KeyCode.KeypadEnter){evt.Use();RequestLoadGame();return;}}
            // Clicking a slot only selects it; loading needs Enter or the Load button.
            for(int index=0;index<10;index++)
                if(vanilla.Click(ArenaClassicGameStartRendererV01.SaveSlotRectangle(index),classicInput))
                {selectedSaveSlot=index;return;}
            // After slot clicks, the buttons are tested in order: delete, Load, then Cancel, which
            // closes the load view.
            if(vanilla.Click(ArenaClassicGameStartRendererV01.LoadMenuDeleteRectangle,classicInput)) BeginDeleteSaveConfirmation();
            else if(vanilla.Click(new RectInt(219,169,40,24),classicInput)) RequestLoadGame();
            else if(vanilla.Click(new RectInt(261,169,54,24),classicInput)) mainMenuLoadVisible=false;
        }
    }
}
