/*
 * Finds and checks an original game install for the launcher, hands control from the launcher to
 * the opening sequence, opens and closes settings from the pause panel, and draws the current
 * screen each GUI pass. LauncherAutoDetectionCandidates gathers de-duplicated candidate data
 * directories, and ValidateLauncherInstall turns the chosen path into a validation result,
 * persists a resolved path and sets the status line. BeginLauncherPlay repeats that validation
 * before switching ScreenState to Black and starting the startup cinematic. DrawScreen routes to
 * DrawSourceExactClassic whenever vanilla exists, which composes one canvas per ScreenState, runs
 * that state's input handler, presents the canvas and may overlay bootstrap progress. The drawing
 * code reads the stateEntered timestamp, the dialog-closing flags and directCinematicOwner, so
 * callers must keep these current when they change ScreenState.
 */
#nullable enable

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using UnityEngine;
using TesArenaRemake.Foundation.Classes;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Title, intro, authentic character creation, and deterministic prison handoff.
/// </summary>
public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
    IArenaMapTransitionActivationSinkV01,
    IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Builds an ordered list of candidate data directories, with no duplicates. Entries come in
    /// this order: the saved launcher path, then the two environment variables, then the working
    /// directory, then the application folder's parent, then guessed folders on fixed drives, and
    /// last the game folders under each Steam root and library found.
    /// </summary>
    private IReadOnlyList<string> LauncherAutoDetectionCandidates()
    {
        var candidates = new List<string>();
        var candidateKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var steamRoots = new List<string>();
        var steamRootKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Accepts a path when DirectoryMatches accepts it for "data"; otherwise takes the first
        // immediate subdirectory it accepts. Keys compare case-insensitively on the full path, so
        // the same folder reached twice is listed once. Missing folders, bad paths and access
        // errors are dropped silently, so a bad guess never aborts detection.
        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var fileProbe = Path.GetFullPath(path);
                var original = DirectoryMatches(fileProbe, "data")
                    ? fileProbe
                    : Directory.EnumerateDirectories(NormalizePath(path))
                        .FirstOrDefault(candidate => DirectoryMatches(candidate, "data"));
                if (!string.IsNullOrWhiteSpace(original))
                {
                    var full = Path.GetFullPath(original);
                    if (candidateKeys.Add(full))
                    {
                        candidates.Add(full);
                    }
                }
            }
            catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException
                                                  or System.Security.SecurityException)
            {
            }
        }
        // Collects folders to search later as Steam roots. It trims whitespace and surrounding
        // quotes, since an environment variable may hold a quoted path, and de-duplicates on the
        // full path. Empty results, such as a special folder that does not exist on this platform,
        // are ignored.
        void AddSteamRoot(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            try
            {
                // For example, a value of  "C:\Games\Steam"  becomes C:\Games\Steam before
                // GetFullPath.
                var full = Path.GetFullPath(path.Trim().Trim('"'));
                if (steamRootKeys.Add(full))
                {
                    steamRoots.Add(full);
                }
            }
            catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException
                                                  or System.Security.SecurityException)
            {
            }
        }

        Add(launcherOriginalArenaPath);
        Add(System.Environment.GetEnvironmentVariable("TES_ARENA_PATH"));
        Add(System.Environment.GetEnvironmentVariable("ARENA_PATH"));
        Add(Directory.GetCurrentDirectory());
        // Application.dataPath points inside the player's folder, so its parent is the folder that
        // holds the executable.
        Add(Path.GetDirectoryName(Application.dataPath));
        AddSteamRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86));
        AddSteamRoot(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles));
        AddSteamRoot(System.Environment.GetEnvironmentVariable("STEAM_PATH"));
        AddSteamRoot(System.Environment.GetEnvironmentVariable("STEAM_INSTALL_PATH"));
        // Only the enumeration itself is guarded here; Add and AddSteamRoot catch their own
        // per-path errors.
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready, and drives that are not fixed, are skipped so
                // removable or network media are never probed.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                {
                    continue;
                }
                var root = drive.RootDirectory.FullName;
                AddSteamRoot(Path.Combine(root, "Steam"));
                AddSteamRoot(Path.Combine(root, "SteamLibrary"));
                AddSteamRoot(Path.Combine(root, "Games", "Steam"));
                AddSteamRoot(Path.Combine(root, "Program Files", "Steam"));
                AddSteamRoot(Path.Combine(root, "Program Files (x86)", "Steam"));
                Add(Path.Combine(root, "GOG Games", "The Elder Scrolls Arena"));
                Add(Path.Combine(root, "GOG Games", "Arena"));
                Add(Path.Combine(root, "Games", "The Elder Scrolls Arena"));
                Add(Path.Combine(root, "Games", "Arena"));
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning("ARENA_AUTO_DETECT_DRIVE_ENUMERATION_SKIPPED:" + error.GetType().Name);
        }
        // An index loop is used because AddSteamRoot can append library folders to steamRoots
        // while the loop runs; a foreach would throw on that change. The appended roots are then
        // searched too, and the key set stops a library that lists itself from looping forever.
        for (var index = 0; index < steamRoots.Count; index++)
        {
            var root = steamRoots[index];
            Add(Path.Combine(root, "steamapps", "common", "The Elder Scrolls Arena"));
            foreach (var libraryRoot in SteamLibraryFolders(root))
            {
                AddSteamRoot(libraryRoot);
                Add(Path.Combine(libraryRoot, "steamapps", "common", "The Elder Scrolls Arena"));
            }
        }
        return candidates;
    }

    /// <summary>
    /// Reads the libraryfolders.vdf file under a Steam root and returns every quoted "path" value,
    /// line by line, without a full parser. A missing file, or one that cannot be read, gives an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<string> SteamLibraryFolders(string steamRoot)
    {
        var roots = new List<string>();
        var metadata = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        try
        {
            if (!File.Exists(metadata))
            {
                return roots;
            }

            foreach (var line in File.ReadLines(metadata))
            {
                var keyStart = line.IndexOf("\"path\"", StringComparison.OrdinalIgnoreCase);
                if (keyStart < 0)
                {
                    continue;
                }
                // Skips the 6 characters of the "path" key itself, then finds the opening quote of
                // its value.
                var valueStart = line.IndexOf('"', keyStart + 6);
                if (valueStart < 0)
                {
                    continue;
                }
                var valueEnd = line.IndexOf('"', valueStart + 1);
                // Skips lines whose value is empty: in "path" "" the closing quote sits right
                // after the opening one.
                if (valueEnd <= valueStart + 1)
                {
                    continue;
                }
                // The file stores backslashes doubled, so "D:\\Lib" in the text becomes D:\Lib.
                var root = line[(valueStart + 1)..valueEnd].Replace("\\\\", "\\", StringComparison.Ordinal);
                if (root.Length > 0)
                {
                    roots.Add(root);
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning("ARENA_AUTO_DETECT_STEAM_LIBRARY_SKIPPED:" + error.GetType().Name);
        }
        return roots;
    }

    /// <summary>
    /// Refreshes launcherInstallValidation from the current path. A playable install that is not
    /// the verified hydrated store has its resolved path written back and saved, so an
    /// auto-detected or normalized location is kept for later runs. The status text is refreshed in
    /// every case.
    /// </summary>
    private void ValidateLauncherInstall()
    {
        launcherInstallValidation = ArenaPublicLauncherContentAuthorityV01.Validate(launcherOriginalArenaPath);
        if (launcherInstallValidation.CanPlay &&
            !ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation))
        {
            launcherOriginalArenaPath = launcherInstallValidation.ResolvedPath;
            PersistLauncherSettings();
        }
        Status = LauncherInstallStatusText();
    }

    /// <summary>
    /// Turns the validation result into one status line. The checks run from most to least
    /// specific: hydrated store, a store that vanished, no path or a path still required,
    /// auto-detect miss, playable, files present but unsupported, a named missing list, then a
    /// generic read failure. Moving a check earlier would hide the messages after it.
    /// </summary>
    private string LauncherInstallStatusText()
    {
        if (ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation))
        {
            return "LOCALLY HYDRATED ARENA CONTENT VERIFIED";
        }
        // The null-conditional lets a null result fall through to the next check, which reports
        // that an install is required.
        if (string.Equals(
                launcherInstallValidation?.Disposition,
                "HYDRATED_RUNTIME_CONTENT_STORE_DISAPPEARED",
                StringComparison.Ordinal))
        {
            return "VERIFIED HYDRATED CONTENT STORE IS NO LONGER AVAILABLE";
        }
        if (launcherInstallValidation is null ||
            string.Equals(launcherInstallValidation.Disposition, "ORIGINAL_ARENA_PATH_REQUIRED", StringComparison.Ordinal))
        {
            return "ORIGINAL ARENA INSTALL REQUIRED BEFORE PLAY";
        }
        if (string.Equals(launcherInstallValidation.Disposition, "ORIGINAL_ARENA_AUTO_DETECT_NOT_FOUND", StringComparison.Ordinal))
        {
            return "AUTO DETECT FOUND NO SUPPORTED ARENA 1.07 INSTALL";
        }
        if (launcherInstallValidation.CanPlay)
        {
            return "ORIGINAL ARENA 1.07 DATA VERIFIED";
        }
        if (launcherInstallValidation.RequiredFilesPresent)
        {
            return "ARENA FILES FOUND, BUT THIS DATA VERSION IS NOT SUPPORTED";
        }
        // For example, missing entries A and B give "MISSING: A, B".
        if (launcherInstallValidation.MissingRequirements.Count > 0)
        {
            return "MISSING: " + string.Join(", ", launcherInstallValidation.MissingRequirements);
        }
        return "ORIGINAL ARENA PATH COULD NOT BE READ";
    }

    /// <summary>
    /// Starts play from the launcher. It validates again first, so a path changed since the last
    /// check cannot start the game.
    /// </summary>
    private void BeginLauncherPlay()
    {
        ValidateLauncherInstall();
        if (!LauncherCanPlay)
        {
            // A non-empty loadoutBlocker takes priority over the install message in the status
            // line.
            Status = loadoutBlocker.Length == 0 ? LauncherInstallStatusText() : "GAME DATA BLOCKED: " + loadoutBlocker;
            return;
        }
        // Settings are saved and applied before the launcher closes, so display and audio changes
        // take effect before the first intro frame.
        PersistLauncherSettings();
        ApplyLauncherDisplaySettings();
        ApplyAudioSettingsToRuntime();
        launcherOpen = false;
        launcherPage = ArenaLauncherPageV01.Home;
        launcherPathEditing = false;
        rebindingIntent = null;
        ClearPendingBindingConflict();
        ScreenState = ArenaGameStartScreenV01.Black;
        // introStarted and stateEntered share one timestamp, because DrawSourceExactClassic
        // measures each state's elapsed time from stateEntered.
        introStarted = Time.realtimeSinceStartup;
        stateEntered = introStarted;
        originalPregameAudioCueIdentity = "";
        UnityEngine.Cursor.lockState = CursorLockMode.None;
        UnityEngine.Cursor.visible = false;
        Status = "BLACK BOOTSTRAP";
        // Passes classicInput whether the left button is held at this moment; actions wait while
        // classicInput reports WaitingForRelease.
        classicInput.EnterState(Input.GetMouseButton(0));
        BeginDirectCinematicSequenceV07(
            ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup,
            "INTRO",
            "OPENING CINEMATIC PREPARING");
    }

    /// <summary>
    /// Works only while paused with the PAUSE panel active; from any other state it does nothing.
    /// It reopens the launcher pages at SettingsHome and keeps the simulation paused underneath.
    /// </summary>
    private void OpenInGameSettings()
    {
        if (ScreenState != ArenaGameStartScreenV01.Paused || activePanel != "PAUSE")
        {
            return;
        }
        inGameSettingsOpen = true;
        launcherOpen = true;
        launcherPage = ArenaLauncherPageV01.SettingsHome;
        launcherPathEditing = false;
        rebindingIntent = null;
        ClearPendingBindingConflict();
        ApplyProductSimulationPause(true);
        UnityEngine.Cursor.lockState = CursorLockMode.None;
        UnityEngine.Cursor.visible = false;
        classicInput.EnterState(Input.GetMouseButton(0));
        Status = "IN-GAME SETTINGS";
    }

    /// <summary>
    /// Reverses OpenInGameSettings and does nothing if settings are not open. Changes are saved and
    /// applied first; then the pause panel is restored and the simulation stays paused, so closing
    /// settings never resumes play.
    /// </summary>
    private void CloseInGameSettings()
    {
        if (!inGameSettingsOpen)
        {
            return;
        }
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
        UnityEngine.Cursor.lockState = CursorLockMode.None;
        UnityEngine.Cursor.visible = false;
        classicInput.EnterState(Input.GetMouseButton(0));
        Status = "PAUSED";
    }

    /// <summary>
    /// Draws the screen for the current state. When vanilla exists and the state is not
    /// OriginalSettings, the source-exact compositor draws it. Without vanilla, every state except
    /// OriginalSettings is drawn as a full-screen black texture.
    /// </summary>
    private void DrawScreen()
    {
        if (vanilla is not null && ScreenState != ArenaGameStartScreenV01.OriginalSettings)
        {
            DrawSourceExactClassic();
            return;
        }

        if (vanilla is null && ScreenState != ArenaGameStartScreenV01.OriginalSettings)
        {
            GUI.DrawTexture(
                new Rect(0f, 0f, UnityEngine.Screen.width, UnityEngine.Screen.height),
                Texture2D.blackTexture,
                ScaleMode.StretchToFill);
            return;
        }

        if (ScreenState == ArenaGameStartScreenV01.Black) { DrawIntro(); return; }

        if (ScreenState == ArenaGameStartScreenV01.CreditsTextOn)
        {
            DrawNewGameStory();
            return;
        }
        if (ScreenState == ArenaGameStartScreenV01.PrisonConsciousness)
        {
            DrawPrisonVision();
            return;
        }
        if (ScreenState == ArenaGameStartScreenV01.MainMenu && !mainMenuLoadVisible)
        {
            DrawClassicMainMenu();
            return;
        }
        if (draft is not null &&
            ScreenState != ArenaGameStartScreenV01.MainMenu &&
            ScreenState != ArenaGameStartScreenV01.OriginalSettings)
        {
            DrawClassicCharacterCreation();
            return;
        }

        // The IMGUI fallback panel uses a frame fitted by FitFrame. Its content area is inset 28
        // units on each side and 24 at the top and bottom, so the width and height shrink by 56
        // and 48.
        DrawClassicBackdrop();
        var frame = FitFrame(980f, 680f);
        // The tint is saved and restored so that only the box is drawn at 92% opacity.
        var oldColor = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, 0.92f);
        GUI.Box(frame, "");
        GUI.color = oldColor;
        GUILayout.BeginArea(new Rect(frame.x + 28f, frame.y + 24f, frame.width - 56f, frame.height - 48f));
        // scroll is a field, so the scroll position survives from one GUI pass to the next.
        scroll = GUILayout.BeginScrollView(scroll);
        switch (ScreenState)
        {
            case ArenaGameStartScreenV01.MainMenu: DrawMainMenu(); break;
            case ArenaGameStartScreenV01.OriginalSettings: DrawSettings(); break;
            default: DrawCharacterCreation(); break;
        }
        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Composes the classic canvas for the current state, runs that state's input, then presents
    /// the canvas. Time comes from realtimeSinceStartup, measured from stateEntered, so scaled or
    /// paused game time does not affect these screens.
    /// </summary>
    private void DrawSourceExactClassic()
    {
        if (vanilla is null) return;
        var elapsed = Time.realtimeSinceStartup - stateEntered;
        // transition rises from 0 to 1 over 0.65 s after the state is entered; 0.325 s in, it is
        // 0.5. While a dialog closes, it falls from 1 to 0 over 0.65 s from
        // classicDialogCloseStarted.
        var transition = classicDialogClosing
            ? Mathf.Clamp01(1f - (Time.realtimeSinceStartup - classicDialogCloseStarted) / 0.65f)
            : Mathf.Clamp01(elapsed / 0.65f);
        // Input runs only when the screen is fully faded in, not closing, and not waiting for a
        // button release. The main menu and load menu are the exception: their handlers run
        // without this check.
        var actionReady = !classicDialogClosing && transition >= 1f && !classicInput.WaitingForRelease;
        var showPointer = false;
        switch (ScreenState)
        {
            case ArenaGameStartScreenV01.Black:
            case ArenaGameStartScreenV01.TitleToPrisonCarrier:
                vanilla.ComposeBlack();
                break;
            case ArenaGameStartScreenV01.IntroCrest:
                // The startup direct cinematic is used only when it owns the sequence and has a
                // texture. Otherwise the INTRO frames are stepped every 0.142 s and capped at 75;
                // 2 s in gives frame 14.
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematic.Texture is not null)
                {
                    vanilla.ComposeApplicationStartupDirectIntroV07(directCinematic.Texture);
                }
                else
                {
                    vanilla.ComposeFrame("INTRO", Math.Min(75, Mathf.FloorToInt(elapsed / 0.142f)));
                }
                break;
            case ArenaGameStartScreenV01.IntroBlackout:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematic.Texture is not null)
                {
                    vanilla.ComposeApplicationStartupDirectIntroV07(directCinematic.Texture);
                }
                else
                {
                    // Holds the last INTRO frame, 75, while the fade driven by elapsed time runs
                    // over it.
                    vanilla.ComposeFrame("INTRO", 75);
                }
                vanilla.Compositor.Canvas.FadeToBlack(elapsed);
                break;
            case ArenaGameStartScreenV01.IntroTitle:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematicStill is not null)
                {
                    vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                }
                else
                {
                    vanilla.ComposeSource("TITLE");
                }
                // Passes 1 - elapsed, the reverse of the blackout and fade-out cases, which pass
                // elapsed.
                vanilla.Compositor.Canvas.FadeToBlack(1f - elapsed);
                break;
            case ArenaGameStartScreenV01.TitleIdle:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematicStill is not null)
                {
                    vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                }
                else
                {
                    vanilla.ComposeSource("TITLE");
                }
                break;
            case ArenaGameStartScreenV01.TitleFadeOut:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematicStill is not null)
                {
                    vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                }
                else
                {
                    vanilla.ComposeSource("TITLE");
                }
                vanilla.Compositor.Canvas.FadeToBlack(elapsed);
                break;
            case ArenaGameStartScreenV01.QuoteCard:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematicStill is not null)
                {
                    vanilla.ComposeApplicationStartupStillV07(directCinematicStill);
                }
                else
                {
                    vanilla.ComposeSource("QUOTE");
                }
                break;
            case ArenaGameStartScreenV01.ScrollHoldA:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematic.Texture is not null)
                {
                    vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, false);
                }
                else
                {
                    // SCROLL frames advance every 0.042 s and stop at 49; 1 s in gives frame 23.
                    vanilla.ComposeFrame(
                        "SCROLL",
                        Math.Min(49, Mathf.FloorToInt(elapsed / 0.042f)));
                }
                break;
            case ArenaGameStartScreenV01.ScrollTextOn:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematicStill is not null)
                {
                    vanilla.ComposeNewGameStoryStillV07(directCinematicStill);
                }
                else
                {
                    // The page follows elapsed time: under 18.2 s is SCROLL01, under 36.2 s is
                    // SCROLL02, later is SCROLL03. At 20 s SCROLL02 is shown.
                    vanilla.ComposeSource(elapsed < 18.2f ? "SCROLL01" : elapsed < 36.2f ? "SCROLL02" : "SCROLL03");
                }
                break;
            case ArenaGameStartScreenV01.ScrollTextOff:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.ApplicationStartup &&
                    directCinematic.Texture is not null)
                {
                    vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, true);
                }
                else
                {
                    // Runs the SCROLL frames backwards from 49: 0.42 s in gives 49 - 10 = 39.
                    vanilla.ComposeFrame(
                        "SCROLL",
                        49 - Mathf.FloorToInt(elapsed / 0.042f));
                }
                break;
            case ArenaGameStartScreenV01.MainMenu:
                if (mainMenuLoadVisible)
                {
                    vanilla.ComposeLoadMenu(ClassicLoadSlotLabels(), selectedSaveSlot);
                    showPointer = true;
                    HandleSourceLoadMenuInput();
                }
                else
                {
                    vanilla.ComposeMainMenu();
                    showPointer = true;
                    HandleSourceMainMenuInput();
                }
                break;
            case ArenaGameStartScreenV01.CreditsHoldA:
                // The credits states use the direct cinematic only when NewGameStory owns it, not
                // ApplicationStartup.
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory &&
                    directCinematic.Texture is not null)
                {
                    vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, false);
                }
                else
                {
                    vanilla.ComposeFrame(
                        "SCROLL",
                        Math.Min(49, Mathf.FloorToInt(elapsed / 0.042f)));
                }
                break;
            case ArenaGameStartScreenV01.CreditsTextOn:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory &&
                    directCinematicStill is not null)
                {
                    vanilla.ComposeNewGameStoryStillV07(directCinematicStill);
                }
                else
                {
                    ComposeNewGameStory(elapsed);
                }
                break;
            case ArenaGameStartScreenV01.CreditsTextOff:
                if (directCinematicOwner == ArenaDirectCinematicSequenceOwnerV07.NewGameStory &&
                    directCinematic.Texture is not null)
                {
                    vanilla.ComposeNewGameStoryDirectScrollV07(directCinematic.Texture, true);
                }
                else
                {
                    vanilla.ComposeFrame(
                        "SCROLL",
                        49 - Mathf.FloorToInt(elapsed / 0.042f));
                }
                break;
            case ArenaGameStartScreenV01.ClassMethodHostile:
                vanilla.ComposeClassMethod(transition);
                showPointer = true;
                if (actionReady) HandleSourceClassMethodInput();
                break;
            case ArenaGameStartScreenV01.QuestionnaireInstructions:
                vanilla.ComposeQuestionnaireInstructions(transition);
                showPointer = true;
                if (actionReady) HandleQuestionnaireInstructionInput();
                break;
            case ArenaGameStartScreenV01.QuestionnaireQuestionZero:
                // A question is drawn only when exactly 10 questions are selected; any other count
                // gives a black screen.
                if (selectedQuestions.Count == 10)
                {
                    var renderIndex = QuestionnaireRenderIndex(selectedQuestions.Count, quizIndex, classicDialogClosing);
                    var question = selectedQuestions[renderIndex];
                    // highlighted is -1 when there is no pointer, so no answer is marked.
                    var highlighted = vanilla.TryPointer(out var pointer)
                        ? vanilla.QuestionnaireAnswerAt(question, questionnaireScrollLine, pointer)
                        : -1;
                    vanilla.ComposeQuestion(question, questionnaireScrollLine, highlighted, transition);
                    showPointer = true;
                    if (actionReady) HandleSourceQuestionInput();
                }
                else
                {
                    vanilla.ComposeBlack();
                }
                break;
            case ArenaGameStartScreenV01.ClassConfirmation:
            case ArenaGameStartScreenV01.NoClassConfirmation:
                // The class result shows the last questionnaire question only on the questionnaire
                // path with at least one question; otherwise null is passed and no question is
                // shown.
                var classResultQuestion = draft.Choice.ClassPath != ArenaCharacterCreationPathV01.Questionnaire ||
                                          selectedQuestions.Count == 0
                    ? null
                    : selectedQuestions[^1];
                vanilla.ComposeClassResult(
                    registry.Class(draft.Choice.ClassId).OriginalName,
                    classResultQuestion,
                    transition);
                showPointer = true;
                if (actionReady) HandleSourceClassConfirmationInput();
                break;
            case ArenaGameStartScreenV01.DirectClassHostile:
                ComposeSourceDirectClass();
                showPointer = true;
                if (actionReady) HandleSourceDirectClassInput();
                break;
            case ArenaGameStartScreenV01.CharacterName:
                vanilla.ComposeName(
                    registry.Class(draft.Choice.ClassId).OriginalName,
                    draft.Choice.Name,
                    Mathf.FloorToInt(Time.unscaledTime * 2f) % 2 == 0,
                    transition);
                showPointer = true;
                if (actionReady) HandleSourceNameInput();
                break;
            case ArenaGameStartScreenV01.CharacterBirthGender:
                vanilla.ComposeGender(transition);
                showPointer = true;
                if (actionReady) HandleSourceGenderInput();
                break;
            case ArenaGameStartScreenV01.RaceMap:
                // Hover is updated before composing, so the highlighted race matches this frame's
                // pointer.
                HandleSourceRaceHover();
                vanilla.ComposeRaceMap(raceHoverId);
                if (transition < 1f) vanilla.Compositor.Canvas.FadeToBlack(1f - transition);
                showPointer = true;
                if (actionReady) HandleSourceRaceInput();
                break;
            case ArenaGameStartScreenV01.RaceProvinceInformationZero:
                ComposeRaceProvinceInformation(transition);
                showPointer = true;
                if (actionReady) HandleRaceProvinceInformationInput();
                break;
            case ArenaGameStartScreenV01.ProvinceConfirmation:
                ComposeProvinceConfirmation(transition);
                showPointer = true;
                if (actionReady) HandleProvinceConfirmationInput();
                break;
            case ArenaGameStartScreenV01.RaceNarrativeZero:
            case ArenaGameStartScreenV01.RaceNarrativeScroll:
            case ArenaGameStartScreenV01.RaceNarrativeOne:
                ComposeRaceNarrative(transition);
                showPointer = true;
                if (actionReady) HandleRaceNarrativeInput();
                break;
            case ArenaGameStartScreenV01.AttributeInstruction:
                vanilla.ComposeCharacterSheet(draft, registry, false, 0, null, null, null);
                vanilla.DrawStatisticsInstruction(
                    "Distribute thy points as needed, keeping in mind the recommendations for thy chosen class...",
                    transition);
                showPointer = true;
                if (actionReady) HandleAttributesInstructionInput();
                break;
            case ArenaGameStartScreenV01.AttributeInChange:
                vanilla.ComposeCharacterSheet(draft, registry, true, activeAttributeIndex, null, null, null);
                vanilla.DrawDoneControl();
                showPointer = true;
                if (actionReady) HandleSourceAttributeInput();
                break;
            case ArenaGameStartScreenV01.NatalStatisticsChoice:
                vanilla.ComposeCharacterSheet(draft, registry, false, 0, null, null, null);
                vanilla.DrawStatisticsChoice(transition);
                showPointer = true;
                if (actionReady) HandleStatisticsChoiceInput();
                break;
            case ArenaGameStartScreenV01.AppearanceInstruction:
                vanilla.ComposeCharacterSheet(draft, registry, false, 0, null, null, null);
                vanilla.DrawAppearanceInstructions(transition);
                showPointer = true;
                if (actionReady) HandleAppearanceInstructionInput();
                break;
            case ArenaGameStartScreenV01.AppearanceFace:
                vanilla.ComposeCharacterSheet(draft, registry, false, 0, null, null, null);
                vanilla.DrawDoneControl();
                showPointer = true;
                if (actionReady) HandleSourceAppearanceInput();
                break;
            case ArenaGameStartScreenV01.PrisonConsciousness:
                ComposeSourceRia((float)RiaPresentationElapsedSeconds());
                break;
            case ArenaGameStartScreenV01.PrisonDarkness:
                // Holds the presentation at a fixed time while the fade runs over it.
                ComposeSourceRia(133.27461f);
                vanilla.Compositor.Canvas.FadeToBlack(elapsed);
                break;
            default:
                vanilla.ComposeBlack();
                break;
        }
        // The pointer is hidden while a dialog closes, whatever the state chose.
        if (classicDialogClosing) showPointer = false;
        // The ten cinematic states go through PresentCinematic; every other state, including the
        // title and quote cards, uses Present with the pointer flag.
        if (ScalableCinematicState(ScreenState))
        {
            vanilla.PresentCinematic();
        }
        else
        {
            vanilla.Present(showPointer);
        }
        if (ShouldDrawDirectBootstrapProgressV01(ScreenState))
        {
            DrawDirectBootstrapProgress();
        }
    }

    /// <summary>
    /// Progress is overlaid only during the TitleToPrisonCarrier state.
    /// </summary>
    internal static bool ShouldDrawDirectBootstrapProgressV01(
        ArenaGameStartScreenV01 screen) => screen == ArenaGameStartScreenV01.TitleToPrisonCarrier;

    /// <summary>
    /// Draws a progress box over the carrier screen. It draws nothing when a healthy early
    /// bootstrap is suppressed, or when no progress exists and nothing failed. It also draws
    /// nothing when the progress result is neither RUNNING nor PASS and neither side reported FAIL.
    /// </summary>
    private void DrawDirectBootstrapProgress()
    {
        var earlyBootstrapTransaction = earlyDirectBootstrap.Current;
        if (earlyBootstrapTransaction is not null &&
            ShouldSuppressHealthyEarlyBootstrapProgressV01(
                ScreenState,
                earlyBootstrapTransaction.JoinRequested,
                earlyBootstrapTransaction.Result))
        {
            return;
        }
        var progress = MapLoader?.LastDirectBootstrapPreparation;
        // A FAIL from either the early transaction or the map loader's last preparation counts as
        // failure.
        var failed = string.Equals(
                         earlyBootstrapTransaction?.Result,
                         "FAIL",
                         StringComparison.Ordinal) ||
                     string.Equals(progress?.Result, "FAIL", StringComparison.Ordinal);
        if (progress is null && !failed)
        {
            return;
        }
        if (progress is not null &&
            !failed &&
            !string.Equals(progress.Result, "RUNNING", StringComparison.Ordinal) &&
            !string.Equals(progress.Result, "PASS", StringComparison.Ordinal))
        {
            return;
        }
        // Percent is clamped to 0–100, and a failure with no progress shows 0.
        var percent = Math.Clamp(progress?.CompletedPercent ?? 0, 0, 100);
        var box = classicUi.LogicalRect(42f, 84f, 236f, 32f);
        var track = classicUi.LogicalRect(52f, 105f, 216f, 5f);
        // The fill is a fraction of the converted track width: 40% fills 40% of it.
        var fill = new Rect(track.x, track.y, track.width * (percent / 100f), track.height);
        GUI.Box(box, GUIContent.none);
        var previousColor = GUI.color;
        GUI.color = new Color(0.2f, 0.2f, 0.2f, 1f);
        GUI.DrawTexture(track, Texture2D.whiteTexture);
        GUI.color = new Color(0.78f, 0.15f, 0.08f, 1f);
        GUI.DrawTexture(fill, Texture2D.whiteTexture);
        GUI.color = previousColor;
        // progress! holds here, because a non-failed path with null progress has already returned.
        var label = failed
            ? "DUNGEON PREPARATION FAILED — RETURN TO MENU"
            : $"PREPARING {percent}%  MAP {progress!.MapBatchCount}  POP {progress.PopulationBatchCount}";
        GUI.Label(classicUi.LogicalRect(48f, 87f, 224f, 16f), label, ClassicLabel(6, TextAnchor.MiddleCenter, false));
    }

    private static bool ScalableCinematicState(ArenaGameStartScreenV01 state) =>
        state == ArenaGameStartScreenV01.IntroCrest ||
        state == ArenaGameStartScreenV01.IntroBlackout ||
        state == ArenaGameStartScreenV01.ScrollHoldA ||
        state == ArenaGameStartScreenV01.ScrollTextOn ||
        state == ArenaGameStartScreenV01.ScrollTextOff ||
        state == ArenaGameStartScreenV01.CreditsHoldA ||
        state == ArenaGameStartScreenV01.CreditsTextOn ||
        state == ArenaGameStartScreenV01.CreditsTextOff ||
        state == ArenaGameStartScreenV01.PrisonConsciousness ||
        state == ArenaGameStartScreenV01.PrisonDarkness;

    /// <summary>
    /// Chooses a story page by elapsed time, 6.34 s per page, clamped to pages 1–9. For example, 13
    /// s gives floor(2.05) = 2, so INTRO03 is shown. Negative time gives INTRO01, and anything past
    /// 57 s stays on INTRO09. vanilla must be non-null, as its caller checks.
    /// </summary>
    private void ComposeNewGameStory(float elapsed)
    {
        const float perPageSeconds = 6.34f;
        var page = Math.Clamp(Mathf.FloorToInt(elapsed / perPageSeconds), 0, 8) + 1;
        vanilla!.ComposeSource("INTRO" + page.ToString("D2"));
    }
}
