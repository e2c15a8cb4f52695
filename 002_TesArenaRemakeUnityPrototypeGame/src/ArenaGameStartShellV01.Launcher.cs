/*
 * Handles three jobs for the game-start shell: adopting the bootstrap map, queueing HUD messages
 * with keyboard-menu focus, and drawing the IMGUI frame including the launcher pages. OnGUI is the
 * frame entry point. It either draws only a loading caption, or opens keyboard focus through
 * BeginKeyboardMenu, draws exactly one of error, launcher, cinematic, gameplay or screen, and
 * closes focus in a finally block. DrawLauncher composes the menu background and parchment,
 * dispatches on launcherPage to one Compose method, handles pointer input and then presents. The
 * mod manager page reads the shared mod runtime host, which InitializeModRuntimeHost fills from
 * paths that environment variables can override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
namespace TesArenaRemake.UnityPrototype.GameStart;
public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    // Fresh-session starts may stream the remaining terrain after the scene is
    // presented, but runtime transitions must remain complete before activation.
    private void RequireBootstrapMap(bool restoreExistingState, bool atomicFreshSession = false, ArenaMapPositionV01? explicitArrivalPoint = null, IReadOnlyDictionary<string, string> initialTerrainMutations = null)
    {
        // Both dependencies are required, and a missing one throws instead of silently skipping
        // the bootstrap.
        if (game == null || MapLoader == null)
        {
            throw new InvalidOperationException("Production game state and map loader are required.");
        }
        // The started trace is always followed by either a completed or a failed trace, because
        // the whole adoption runs inside the try block below.
        EmitLifecycleTrace("BOOTSTRAP_ADOPT_STARTED", null);
        try
        {
            // The atomic flag is passed together with its negation, so those two arguments are
            // always opposite. A new map generation ID is drawn before the call, so it is consumed
            // even if adoption then fails.
            var result = MapLoader.AdoptBootstrap(game.Universal.WorldRuntime, activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(), restoreExistingState, atomicFreshSession, !atomicFreshSession, explicitArrivalPoint, initialTerrainMutations);
            // Only an exact, case-sensitive "PASS" counts as success. Any other result string
            // throws, and the catch below traces that throw too.
            if (!string.Equals(result.Result, "PASS", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("PRODUCTION_BOOTSTRAP_MAP_LOAD_FAILED");
            }
            // The world clock presentation is applied only after a passing adoption.
            ApplyCurrentWorldClockPresentation();
            EmitLifecycleTrace("BOOTSTRAP_ADOPT_COMPLETED", null);
        }
        catch (Exception exception)
        {
            // The failure trace carries the exception, and the bare throw rethrows it with its
            // original stack to the caller.
            EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", exception);
            throw;
        }
    }
    /// <summary>
    /// Returns a strictly increasing ID that never falls below the persisted session floor, which
    /// itself is at least 1. For example, with mapLoadGeneration 0 and a persisted ID of 7, the
    /// first call returns 7 and the next returns 8. Reaching long.MaxValue throws OverflowException
    /// because of the checked block.
    /// </summary>
    private long NextMapGenerationId()
    {
        var persistedFloor = Math.Max(1L, session.MapInstanceGenerationId);
        mapLoadGeneration = mapLoadGeneration < persistedFloor ? persistedFloor : checked(mapLoadGeneration + 1L);
        return mapLoadGeneration;
    }
    /// <summary>Enqueue a general message and track it in the retained shell HUD.</summary>
    private void AddMessage(string value, ArenaPlayerMessageTypeV03 type = ArenaPlayerMessageTypeV03.System, long transaction = 0, string sourceActor = "SYSTEM", string targetActor = "PLAYER", int? sourceDurationTicks = null)
    {
        // Every popup owns an independently advancing event ID, even when it
        // carries the same terminal status transaction as earlier popups.
        if (transaction == 0) transaction = ++messageEventSequence;
        // When no transaction is given, the sequence advances twice: from 10, the transaction
        // becomes 11 and the event ID 12. The frame-based expiry defaults to 300 frames.
        var messageEvent = new ArenaPlayerMessageEventV03(++messageEventSequence, activeSessionId, transaction, type, sourceActor, targetActor, Time.frameCount, Time.frameCount + (sourceDurationTicks ?? 300), value);
        // A rejected enqueue leaves the HUD lists untouched, so what is shown stays consistent
        // with the event queue.
        if (!messageEvents.TryEnqueue(messageEvent, activeSessionId)) return;
        messages.Add(value);
        // Real-time expiry defaults to 5 seconds. With source ticks it is ticks times
        // SourceRestPresentationCycleSeconds, so 10 ticks last ten presentation cycles.
        messageExpiry.Add(Time.realtimeSinceStartup + (sourceDurationTicks.HasValue ? sourceDurationTicks.Value * SourceRestPresentationCycleSeconds : 5f));
        // Resetting the scroll offset brings the newest message into view.
        hudMessageScrollOffset = 0;
        // Keeps only the five newest messages. Both lists are trimmed together so each message
        // keeps the expiry at the same index.
        while (messages.Count > 5) { messages.RemoveAt(0); messageExpiry.RemoveAt(0); }
    }

    /// <summary>
    /// Reports whether some text entry currently owns the keyboard, and BeginKeyboardMenu then
    /// declines to capture menu keys. Because &amp;&amp; binds tighter than ||, each panel clause
    /// applies only while that panel is active.
    /// </summary>
    private bool KeyboardMenuTextEntryActive()
    {
        // The spell-name field owns its own keyboard contract. Explicit overlays
        // own the keyboard only while they are active; a descriptive riddle
        // question remains a normal one-key A/B/C choice.
        return launcherPathEditing
            || ScreenState == ArenaGameStartScreenV01.MapPortEntry
            || activePanel == ArenaServedRiddleShellContractV01.PanelPublicId
                && activeDescriptiveRiddle != null
                && descriptiveRiddleResponse.Length > 0
            || activePanel == ArenaServedServiceShellContractV01.PanelPublicId
                && (pendingInnDurationEntry != null || (activeServiceNegotiation != null && !activeServiceNegotiationChoiceOpen))
            || activePanel == ArenaSpellUiActualAuthorityV02.PanelPublicId && spellmakerNameEntryActive
            || activePanel == ArenaAutomapActualShellContractV01.PanelPublicId && automapAnnotationEntryActive
            || activePanel == ArenaWorldMapActualShellContractV01.PanelPublicId
                && game?.Universal.WorldMap.State == ArenaWorldMapStateV01.TravelPromptOpen
            || activePanel == ArenaRestActualShellContractV01.PanelPublicId && restDurationEntryActive
            || deleteSavePending;
    }

    private void BeginKeyboardMenu()
    {
        // Without the vanilla renderer no focus is opened. OnGUI's finally uses ?. so End is
        // skipped as well, and the calls stay paired.
        if (vanilla == null) return;
        // Menu keys are captured on the launcher, on non-gameplay screens or over any panel.
        // Automap, world map, text entry, a closing dialog, a pending rebind, the frames right
        // after a rebind, a persistence error and an active cinematic all suppress capture.
        var captured = (LauncherVisible || ScreenState != ArenaGameStartScreenV01.Gameplay || activePanel.Length != 0)
            && activePanel != "AUTOMAP"
            && activePanel != "WORLDMAP"
            && !KeyboardMenuTextEntryActive()
            && classicDialogClosing == false
            && rebindingIntent == null
            && Time.frameCount > rebindingUiBlockedUntilFrame
            && persistenceError.Length == 0
            && questNarrative?.CinematicActive != true;
        // Joins the menu-relevant state into one pipe-separated string that is handed to focus
        // Begin. It is empty when not captured, so a field left out here would not change what
        // Begin receives.
        var inputState = captured
            ? $"{classicInput.StateGeneration}|{LauncherVisible}|{launcherPage}|{ScreenState}|"
                + $"{activePanel}|{mainMenuLoadVisible}|{dosImportMenuVisible}|{overwritePending}|"
                + $"{activeServiceMenuStage}|{pendingServicePurchaseEntry != null}|{activeServiceNegotiationChoiceOpen}"
            : "";
        // The main menu counts as a menu screen only while its load list is hidden. The pause
        // panel counts even during gameplay.
        var menuScreen = LauncherVisible
            || activePanel == "PAUSE"
            || (ScreenState == ArenaGameStartScreenV01.MainMenu && !mainMenuLoadVisible)
            || ScreenState == ArenaGameStartScreenV01.DosShell
            || ScreenState == ArenaGameStartScreenV01.LoginCredits
            || ScreenState == ArenaGameStartScreenV01.TitlePlaceholder
            || ScreenState == ArenaGameStartScreenV01.Loading
            || ScreenState == ArenaGameStartScreenV01.Cinematic
            || ScreenState == ArenaGameStartScreenV01.Splash;
        vanilla.KeyboardMenuFocus.Begin(inputState, menuScreen, Event.current, Time.frameCount);
    }

    /// <summary>
    /// Movement and menu-navigation intents share the arrow keys, and Space confirms as well as
    /// Return and keypad Enter. Any intent not listed never matches.
    /// </summary>
    public static bool KeyboardMenuKeyMatches(KeyCode key, ArenaInputIntentV01 intent)
    {
        return intent switch
        {
            ArenaInputIntentV01.MenuConfirm => key == KeyCode.Return || key == KeyCode.KeypadEnter || key == KeyCode.Space,
            ArenaInputIntentV01.MenuCancel => key == KeyCode.Escape,
            ArenaInputIntentV01.MoveForward or ArenaInputIntentV01.MenuUp => key == KeyCode.UpArrow,
            ArenaInputIntentV01.MoveBackward or ArenaInputIntentV01.MenuDown => key == KeyCode.DownArrow,
            ArenaInputIntentV01.StrafeLeft or ArenaInputIntentV01.TurnLeft => key == KeyCode.LeftArrow,
            ArenaInputIntentV01.StrafeRight or ArenaInputIntentV01.TurnRight => key == KeyCode.RightArrow,
            _ => false
        };
    }
    private void OnGUI()
    {
        // A non-empty loading caption short-circuits the frame unless a persistence error exists.
        // In that case styles, pixelation and keyboard focus are not touched this frame.
        var loading = ArenaLoadingPresentationV01.Caption(ScreenState, vanilla != null, loadingOperationMessage, Status, LauncherVisible);
        if (persistenceError.Length == 0 && loading.Length != 0)
        {
            ArenaLoadingPresentationV01.Draw(loading);
            return;
        }
        EnsureStyles();
        if (vanilla != null) vanilla.PixelationEnabled = settings.PixelationEnabled;
        // Begin is called before the try so the finally's End always pairs with it, even on the
        // early return for a persistence error or on an exception.
        BeginKeyboardMenu();
        try
        {
            HandleControllerTextEntryInput();
            // A persistence error takes over the whole frame ahead of the launcher, cinematic and
            // gameplay.
            if (persistenceError.Length != 0) { DrawPersistenceError(); return; }
            // The order sets priority: launcher first, then a quest cinematic (only with the
            // renderer), then gameplay, and any other state falls back to DrawScreen.
            if (LauncherVisible) DrawLauncher();
            else if (questNarrative?.CinematicActive == true && vanilla != null) DrawQuestCinematic();
            else if (ScreenState == ArenaGameStartScreenV01.Gameplay) DrawGameplay();
            else DrawScreen();
            // The status line shows outside the production profile, or when the development guide
            // is visible.
            if (!ProductionProfile || DevelopmentGuideVisible) GUI.Label(new Rect(12, Screen.height - 28, Screen.width - 24, 22), Status);
            DrawControllerTextEntryOverlay();
        }
        finally { vanilla?.KeyboardMenuFocus.End(); }
    }

    private void DrawLauncher()
    {
        // Without the renderer the launcher is just a black screen, and no keyboard, wheel or
        // pointer input is handled.
        if (vanilla == null) { GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.blackTexture, ScaleMode.StretchToFill); return; }
        HandleLauncherPathKeyboard();
        HandleLauncherControlsMouseWheel(Event.current);
        // Layering order is the MENUSCRN background, then the parchment, then the page content, so
        // the page draws on top.
        vanilla.ComposeSource("MENUSCRN");
        vanilla.Compositor.DrawParchment(LauncherParchmentRectangle);
        switch (launcherPage)
        {
            case ArenaLauncherPageV01.Home: ComposeLauncherHome(); break;
            case ArenaLauncherPageV01.SettingsHome: ComposeLauncherSettingsHome(); break;
            case ArenaLauncherPageV01.OriginalGame: ComposeLauncherOriginalGame(); break;
            case ArenaLauncherPageV01.Display: ComposeLauncherDisplay(); break;
            case ArenaLauncherPageV01.Controls: ComposeLauncherControls(); break;
            case ArenaLauncherPageV01.Audio: ComposeLauncherAudio(); break;
            case ArenaLauncherPageV01.Gameplay: ComposeLauncherGameplay(); break;
            case ArenaLauncherPageV01.Mods: ComposeLauncherMods(); break;
        }
        // Pointer input runs after every page element has been drawn, just before the frame is
        // presented.
        HandleLauncherPointerInput();
        vanilla.Present(true);
    }

    private void ComposeLauncherHome()
    {
        DrawLauncherTitle("TES ARENA UNITY");
        DrawLauncherButton(LauncherOriginalGameRectangle, "ORIGINAL FILES VALIDATED", false, true, false, false, true, false);
        DrawLauncherButton(LauncherDisplayRectangle, "DISPLAY", false, true, false, false, false, true);
        DrawLauncherButton(LauncherControlsRectangle, "CONTROLS", false, true, false, false, false, true);
        DrawLauncherButton(LauncherAudioRectangle, "AUDIO", false, true, false, false, false, true);
        DrawLauncherButton(LauncherGameplayRectangle, "GAMEPLAY AND INTERFACE", false, true, false, false, false, true);
        var font = vanilla!.Compositor.Font("TEENYFNT");
        // Status priority: a loadout blocker first, then a verified hydrated store, then a
        // verified original install, and otherwise the install status text.
        var launcherStatus = loadoutBlocker.Length != 0 ? "GAME DATA BLOCKED: " + loadoutBlocker
            : LauncherCanPlay && ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation) ? "HYDRATED CONTENT VERIFIED - READY TO PLAY"
            : LauncherCanPlay ? "ORIGINAL ARENA VERIFIED - READY TO PLAY" : LauncherInstallStatusText();
        vanilla.Compositor.Canvas.DrawWrappedCentered(font, launcherStatus, new RectInt(20, 130, 280, 23), ArenaClassicGameStartRendererV01.ParchmentListText, false);
        var loaded = TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active.ActiveMods.Count;
        // The mod count is shown only when at least one mod is active.
        DrawLauncherButton(LauncherHomeModsRectangle, loaded > 0 ? $"MODS ({loaded})" : "MODS", false, true, false, true, false, true);
        // PLAY is enabled only when the launcher can play.
        DrawLauncherButton(LauncherPlayRectangle, "PLAY", false, LauncherCanPlay, true, false, false, true);
    }

    private void ComposeLauncherSettingsHome()
    {
        DrawLauncherTitle("SETTINGS");
        // These buttons reuse the home page rectangles with labels shifted by one slot. DISPLAY
        // sits in the original-game rectangle, CONTROLS in the display rectangle, and so on.
        DrawLauncherButton(LauncherOriginalGameRectangle, "DISPLAY", false, true, false, false, false, true);
        DrawLauncherButton(LauncherDisplayRectangle, "CONTROLS", false, true, false, false, false, true);
        DrawLauncherButton(LauncherControlsRectangle, "AUDIO", false, true, false, false, false, true);
        DrawLauncherButton(LauncherAudioRectangle, "GAMEPLAY", false, true, false, false, false, true);
        var modsEnabled = TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active.ActiveMods.Count;
        var modsFound = TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active.DiscoveredMods.Count;
        DrawLauncherButton(LauncherModsRectangle, $"MOD MANAGER ({modsEnabled}/{modsFound} ACTIVE)", false, true, false, false, false, true);
        var settingsFont = vanilla!.Compositor.Font("TEENYFNT");
        vanilla.Compositor.Canvas.DrawWrappedCentered(settingsFont, "CHANGES APPLY IMMEDIATELY AND ARE SAVED FOR THE NEXT SESSION.", new RectInt(20, 130, 280, 24), ArenaClassicGameStartRendererV01.ParchmentText, false);
        // The play rectangle becomes RETURN TO GAME on this page.
        DrawLauncherButton(LauncherPlayRectangle, "RETURN TO GAME", false, true, true, false, false, true);
    }

    // Keep the desktop launcher off CurrentDirectory while preserving an explicit
    // ARENA_MODS_DIR development contract. Nothing is staged or written here.
    private static string ResolveModsDirectoryPath()
    {
        // A non-blank ARENA_MODS_DIR wins. Otherwise mods live under the persistent data path,
        // never under the current directory.
        var env = System.Environment.GetEnvironmentVariable("ARENA_MODS_DIR");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return System.IO.Path.Combine(Application.persistentDataPath, "Mods");
    }

    private static string ResolveModsConfigPath()
    {
        // ARENA_MODS_CONFIG overrides the same way, defaulting to mods-config.json in the
        // persistent data path.
        var env = System.Environment.GetEnvironmentVariable("ARENA_MODS_CONFIG");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return System.IO.Path.Combine(Application.persistentDataPath, "mods-config.json");
    }

    // Keep startup tolerant of optional mods.
    private void InitializeModRuntimeHost()
    {
        try {
            var baseDir = ResolveModsDirectoryPath();
            var configPath = ResolveModsConfigPath();
            // CreateDirectory does nothing when the folder already exists, so the host always gets
            // an existing directory.
            System.IO.Directory.CreateDirectory(baseDir);
            TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active.InitializeFromDirectories(baseDir, configPath, false);
        }
        catch (System.Exception ex) {
            // Any failure is only logged as a warning, so a broken mods setup never stops startup.
            Debug.LogWarning("MOD_RUNTIME_INIT_WARNING: " + ex.Message);
        }
    }

    private void ComposeLauncherMods()
    {
        DrawLauncherTitle("MOD MANAGER");
        var font = vanilla!.Compositor.Font("TEENYFNT");
        var host = TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active;
        var mods = host.DiscoveredMods;
        var counts = $"ACTIVE {host.ActiveMods.Count} / FOUND {mods.Count}  |  ERRORS {host.Diagnostics.Count}";
        DrawLauncherCentered(counts, 26, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");

        if (mods.Count == 0)
        {
            vanilla.Compositor.Canvas.DrawWrappedCentered(font, "NO .ARMOD PACKAGES FOUND IN MODS FOLDER. DROP .ARMOD FILES INTO YOUR MODS DIRECTORY AND CLICK RELOAD.", new RectInt(20, 46, 280, 56), ArenaClassicGameStartRendererV01.ParchmentListText, false);
        }
        else
        {
            // Reached only with at least one mod, so the clamp range is valid. A five-row window
            // follows the selection: selecting index 7 from offset 0 moves the offset to 3,
            // showing rows 3 through 7.
            launcherSelectedModIndex = Math.Clamp(launcherSelectedModIndex, 0, mods.Count - 1);
            if (launcherSelectedModIndex < launcherModsScrollOffset) launcherModsScrollOffset = launcherSelectedModIndex;
            else if (launcherSelectedModIndex >= launcherModsScrollOffset + 5) launcherModsScrollOffset = launcherSelectedModIndex - 5 + 1;

            // Draws up to five rows, stopping early when the list ends inside the window.
            for (var renderOffset = 0; renderOffset < 5 && launcherModsScrollOffset + renderOffset < mods.Count; renderOffset++)
            {
                var index = launcherModsScrollOffset + renderOffset;
                var mod = mods[index];
                var enabled = host.IsModEnabled(mod.Manifest.Id);
                // Rejection is matched by ID ignoring case, and [ERR] takes precedence over the
                // enabled state.
                var rejected = host.RejectedMods.Any(m => string.Equals(m.Manifest.Id, mod.Manifest.Id, StringComparison.OrdinalIgnoreCase));
                var status = rejected ? "[ERR]" : (enabled ? "[ON]" : "[OFF]");
                var label = $"{index + 1}. {status} {mod.Manifest.Name} v{mod.Manifest.Version}";
                // Labels are cut to 42 characters to fit the row width.
                if (label.Length > 42) label = label.Substring(0, 42);
                // Rows are 17 pixels apart starting at y 38, and only the selected row is
                // highlighted.
                DrawLauncherButton(new RectInt(17, 38 + renderOffset * 17, 288, 15), label, index == launcherSelectedModIndex, true, false, true, false, true);
            }

            var sel = mods[launcherSelectedModIndex];
            // Only the first diagnostic whose ID matches, ignoring case, is shown, and it replaces
            // the author and domain details.
            var diag = host.Diagnostics.FirstOrDefault(d => string.Equals(d.ModId, sel.Manifest.Id, StringComparison.OrdinalIgnoreCase));
            var details = diag != null ? $"ERROR [{diag.Code}]: {diag.Message}" : $"{sel.Manifest.Id} BY {sel.Manifest.Author} ({string.Join(",", sel.Manifest.Domains)})";
            // A pending notice is prefixed to the details rather than replacing them.
            if (!string.IsNullOrWhiteSpace(launcherModsNotice)) details = launcherModsNotice + " | " + details;
            // Error details are drawn in the hover outline colour so they stand out from normal
            // text.
            vanilla.Compositor.Canvas.DrawWrappedCentered(font, details, new RectInt(17, 120, 288, 28), diag != null ? ArenaClassicGameStartRendererV01.ParchmentHoverOutline : ArenaClassicGameStartRendererV01.ParchmentText, false);
        }

        // TOGGLE needs at least one mod, while UP and DOWN need at least two to have anything to
        // reorder. RELOAD is always available.
        DrawLauncherButton(new RectInt(17, 152, 68, 17), "TOGGLE", false, mods.Count > 0, false, true, false, true);
        DrawLauncherButton(new RectInt(88, 152, 42, 17), "UP", false, mods.Count > 1, false, true, false, true);
        DrawLauncherButton(new RectInt(134, 152, 50, 17), "DOWN", false, mods.Count > 1, false, true, false, true);
        DrawLauncherButton(new RectInt(188, 152, 60, 17), "RELOAD", false, true, false, true, false, true);
        DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, false, false, true);
    }

    private void ComposeLauncherOriginalGame()
    {
        DrawLauncherTitle("ORIGINAL ARENA FILES");
        var font = vanilla!.Compositor.Font("TEENYFNT");
        vanilla.Compositor.Canvas.DrawWrappedCentered(font, "AUTO DETECT, OR CHOOSE THE FOLDER WITH GLOBAL.BSA, START.MIF AND ACD.EXE. THE STEAM ROOT OR ARENA SUBFOLDER WORKS.", new RectInt(18, 28, 284, 22), ArenaClassicGameStartRendererV01.ParchmentText, false);
        DrawLauncherField(LauncherOriginalPathFieldRectangle, LauncherPathDisplayText(LauncherOriginalPathFieldRectangle.width - 8));
        DrawLauncherButton(LauncherOriginalAutoDetectRectangle, "AUTO DETECT", false, true, false, true, false, true);
        DrawLauncherButton(LauncherOriginalBrowseRectangle, "BROWSE", false, true, false, true, false, true);
        // VALIDATE is highlighted once the current validation says the install can play.
        DrawLauncherButton(LauncherOriginalValidateRectangle, "VALIDATE", false, true, false, true, launcherInstallValidation?.CanPlay == true, true);
        // The install status is drawn in list colour when playable and in the hover outline colour
        // otherwise.
        vanilla.Compositor.Canvas.DrawWrappedCentered(font, LauncherInstallStatusText(), new RectInt(24, 116, 272, 42), launcherInstallValidation?.CanPlay == true ? ArenaClassicGameStartRendererV01.ParchmentListText : ArenaClassicGameStartRendererV01.ParchmentHoverOutline, false);
        DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, false, false, true);
    }

    private void ComposeLauncherDisplay()
    {
        DrawLauncherTitle("DISPLAY");
        // The header always shows the resolution matching the current settings.
        var resolution = ArenaLauncherResolutionRegistryV01.Require(settings.Width, settings.Height);
        DrawLauncherCentered(resolution.Label + "  " + resolution.AspectRatio, 28, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
        // The page index selects a slice of the registry: page p starts at p times
        // LauncherResolutionRowsPerPage, and the last page may be partly filled.
        var first = launcherResolutionPage * LauncherResolutionRowsPerPage;
        for (var i = 0; i < LauncherResolutionRowsPerPage && first + i < ArenaLauncherResolutionRegistryV01.Resolutions.Count; i++)
        {
            var value = ArenaLauncherResolutionRegistryV01.Resolutions[first + i];
            // A row is selected only when both width and height match the current settings.
            DrawLauncherButton(LauncherResolutionRectangle(i), value.Label, value.Width == settings.Width && value.Height == settings.Height, true, false, true, false, true);
        }
        var page = LauncherResolutionPageCount();
        // The previous button is disabled on the first page, and the next button is disabled on
        // the last page by the check below.
        DrawLauncherButton(new RectInt(14, 125, 42, 17), "<", false, launcherResolutionPage > 0, false, true, false, true);
        DrawLauncherCentered($"PAGE {launcherResolutionPage + 1}/{page}", 129, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
        DrawLauncherButton(new RectInt(264, 125, 42, 17), ">", false, launcherResolutionPage + 1 < page, false, true, false, true);
        var modes = new[] { ArenaLauncherDisplayModeV01.Windowed, ArenaLauncherDisplayModeV01.Borderless, ArenaLauncherDisplayModeV01.Exclusive };
        var labels = new[] { "WINDOWED", "BORDERLESS", "EXCLUSIVE" };
        // The three mode buttons sit at x 13, 114 and 215, and only the current mode is
        // highlighted.
        for (var i = 0; i < modes.Length; i++) DrawLauncherButton(new RectInt(13 + i * 101, 145, 92, 17), labels[i], launcherDisplayMode == modes[i], true, false, true, false, true);
        DrawLauncherButton(new RectInt(13, 165, 92, 17), launcherVSync ? "VSYNC ON" : "VSYNC OFF", launcherVSync, true, false, true, false, true);
        // A negative frame-rate limit is shown as unlimited.
        DrawLauncherButton(new RectInt(112, 165, 92, 17), launcherFrameRateLimit < 0 ? "FPS UNLIMITED" : $"FPS {launcherFrameRateLimit}", false, true, false, true, false, true);
        DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, true, false, true);
    }
}
