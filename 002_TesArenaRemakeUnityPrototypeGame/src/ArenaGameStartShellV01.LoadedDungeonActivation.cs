using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        // built copy: RecoverFailedLoad in ArenaGameStartShellV01.LoadGame.cs
#if ARENA_REBUILT_DUPLICATE_COPY
        private void RecoverFailedLoad(Exception error, long expectedSession, long expectedCharacter)
        {
            // A failure from an earlier session or character is ignored, so a stale coroutine
            // cannot tear down a game that has since started.
            if (expectedSession != activeSessionId || expectedCharacter != activeCharacterId) return;
            Debug.LogError("NATIVE_LOAD_FAILED:slot=" + selectedSaveSlot + "\n" + error);
            // Simulation is paused before teardown so nothing ticks against a half-unloaded world.
            ApplyProductSimulationPause(true);
            // Each cleanup step catches and logs its own failure, so one failing step never stops
            // the later ones or the return to the main menu.
            try { if (game != null) { MapLoader?.UnloadCurrent(game.Universal.WorldRuntime); } }
            catch (Exception cleanupError) { Debug.LogWarning("NATIVE_LOAD_CLEANUP_FAILED:" + cleanupError); }
            try { MapLoader?.CancelDirectBootstrapPreparation("SAVE_LOAD_FAILED"); }
            catch (Exception cleanupError) { Debug.LogWarning("NATIVE_LOAD_BOOTSTRAP_CLEANUP_FAILED:" + cleanupError); }
            StopRiaVoice(); questNarrative?.Unbind();
            if (PlayableController != null) { PlayableController.enabled = false; PlayableController.Viewmodel?.Hide(); }
            // This clears every piece of in-game state that the gameplay and launcher screens
            // read, before the screen switches to the main menu.
            game = null; loadedWorldMapId = ""; transitionInProgress = false; activePanel = "";
            launcherOpen = false; inGameSettingsOpen = false; mainMenuLoadVisible = true;
            ScreenState = ArenaGameStartScreenV01.MainMenu;
            ShowPersistenceError("Could not load the game. Select another save or start a new game." + "\n" + error.Message);
        }
#endif
        private System.Collections.IEnumerator ActivateLoadedDungeonCore(long expectedSession, long expectedCharacter)
        {
            // This session/character check is repeated after every yield, because a new game or a
            // failed load can change the session while a frame passes.
            if (!session.IsCurrent(expectedSession, expectedCharacter) || PlayableController == null || game == null) yield break;
            PlayableController.ReviewOnlyLoadoutEnabled = false;
            PlayableController.ReviewPresentationEnabled = false;
            PlayableController.InventoryVisible = false;
            PlayableController.CombatTelemetryVisible = false;

            // Let one frame pass after scene/UI setup without running gameplay simulation.
            PlayableController.ExternalProductInput = true;
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null)
            {
                yield break;
            }

            // Loading the canonical production inventory must never require a
            // Reviewer-only transcript.  Clear any stale path before loading.
            PlayableController.ReviewSavePath = "";

            // Establish continuity, non-consumptive play mode, and one
            // authoritative state store before any gameplay ticking begins.
            // Copy the exact canonical starting frame before the snapshot so
            // both persistence layers describe the same complete snapshot.
            PlayableController.LastSave = ArenaStartingDungeonPersistenceV01.Save(game.Dungeon);
            // The starting frame is copied into LastSave before LoadReviewState, so both
            // persistence layers start from the same snapshot.
            PlayableController.LoadReviewState(false);
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null)
            {
                yield break;
            }

            // First-frame snapshots survive one frame of scene/controller
            // settling before world-state capture proceeds.
            game.Dungeon = PlayableController.State;
            PlayableController.BindLoadedProductInventory(game.Rpg, activeSessionId, activeCharacterId);
            PlayableController.BindUniversalProductState(registry, game.Universal.Engines);
            // The first-person view is stamped with the current session and character generations
            // so its state belongs to this load only.
            game.Universal.FirstPerson.GameSessionGenerationId = activeSessionId;
            game.Universal.FirstPerson.CharacterGenerationId = activeCharacterId;
            game.Universal.FirstPerson.EquippedItemDefinitionId = game.Dungeon.Player.EquippedWeaponId;
            game.Universal.FirstPerson.Family = ArenaFirstPersonEquipmentResolverV01.Resolve(game.Dungeon.Player.EquippedWeaponId);
            game.Universal.FirstPerson.SelectedSpellId = game.SelectedSpellId;
            game.Universal.Audio.Apply(settings);
            if (MapLoader == null) throw new InvalidOperationException("Production map loader is required.");
            // An empty saved map id falls back to the bootstrap map.
            string restoredMap = string.IsNullOrWhiteSpace(loadedWorldMapId)
                ? MapLoader.BootstrapMapId : loadedWorldMapId;
            // The saved world state is only reused for the bootstrap map if it already holds an
            // entry for that map.
            bool restoreWorld = game.Universal.WorldRuntime.Maps.ContainsKey(restoredMap);
            if (MapLoader.IsBootstrapMap(restoredMap))
            {
                // Bootstrap preparation yields, so the session is checked again before the map is
                // adopted.
                yield return PrepareDirectBootstrapForSession(expectedSession, expectedCharacter);
                if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
                RequireBootstrapMap(restoreWorld);
            }
            else if (ArenaWildernessProductRuntimeV01.TryParseMapId(
                         restoredMap, out string worldspace, out int wx, out int wy))
            {
                // Non-bootstrap maps are looked up with the indexer, so a save whose map id has no
                // entry in Maps throws here. That exception reaches the failed-load path.
                ArenaPersistentMapStateV01 restoredState = game.Universal.WorldRuntime.Maps[restoredMap];
                ArenaWildernessRuntimeWindowV01 restoredWindow = RequireWildernessWindow(worldspace, wx, wy);
                // The cell to enter is worked out from the saved level and player position inside
                // the verified wilderness package.
                string restoredCell = CellIdAt(
                    restoredWindow.Package,
                    restoredState.LastLevelId,
                    restoredState.PlayerPosition);
                var restoredRequest = new ArenaProductionMapLoadRequestV01(
                    restoredWindow.MapId, restoredWindow.LocationId,
                    restoredState.LastLevelId, restoredCell,
                    restoredWindow.PackageSha256, activeSessionId,
                    session.WorldInstanceGenerationId,
                    NextMapGenerationId(), true, true,
                    restoredState.PlayerPosition);
                MapLoader.LoadVerifiedWildernessPackage(
                    restoredWindow, game.Universal.WorldRuntime,
                    restoredRequest, true);
            }
            else
            {
                ArenaPersistentMapStateV01 restoredState = game.Universal.WorldRuntime.Maps[restoredMap];
                if (IsArtifactQuestDungeonMap(restoredMap))
                {
                    LoadArtifactDungeonRuntimeMap(
                        game.Universal.WorldRuntime,
                        restoredMap,
                        restoredState.LastLevelId,
                        null, null,
                        restoreExistingState: true, placePlayerAtArrival: false);
                }
                else
                {
                    MapLoader.LoadRegisteredMap(
                        game.Universal.WorldRuntime, restoredMap, restoredState.LastLevelId,
                        null, null, activeSessionId,
                        session.WorldInstanceGenerationId,
                        NextMapGenerationId(),
                        restoreExistingState: true, placePlayerAtArrival: false);
                }
            }
            // Every load branch has to leave a result behind. A missing result throws instead of
            // going on with the world unknown.
            ArenaProductionMapLoadResultUnityV01 result = MapLoader.LastResult
                ?? throw new InvalidOperationException("RESTORED_MAP_LOAD_RESULT_REQUIRED");
            DispatchQuestLocationArrival(result);

            // Save/load must resume at the persisted world clock and recompute
            // the corresponding sun/atmosphere/weather presentation.
            ArenaWorldClockProjectionV02 projection =
                ArenaWorldClockProductProjectionV02.Project(
                    game.Universal.Engines, game.Universal.WorldMap,
                    travelLocations, travelTerrain);
            MapLoader.ApplyWorldClockPresentation(projection);
            RefreshCitizenDialogueContext();
            PlayableController.RestoreCanonicalPlayerTransformProjection();
            if (!PlayableController.enabled)
            {
                PlayableController.enabled = true;
            }
            // World state is captured only after the player transform is restored and the
            // controller is enabled, so the capture holds the resumed position.
            MapLoader.CaptureCurrentState(game.Universal.WorldRuntime);
            if (OperatorController != null)
            {
                gameplayAdapter = new ArenaGameStartGameplayAdapterV06(
                    OperatorController, PlayableController,
                    game.Rpg.ClassId, game.Rpg.RaceId);
            }
            DisableProductionDevelopmentObjects();
            // One more frame passes before gameplay is shown. The pause is lifted last, after the
            // screen and viewport are set.
            yield return null;
            if (!session.IsCurrent(expectedSession, expectedCharacter) || game == null) yield break;
            ScreenState = ArenaGameStartScreenV01.Gameplay;
            activePanel = "";
            ApplyClassicWorldViewport(true);
            ApplyProductSimulationPause(false);
            transitionInProgress = false;
            AddMessage("Game loaded.");
            Status = string.Format("SAVE SLOT {0:D2} RESTORED", selectedSaveSlot);
        }
        // built copies: ArenaGameStartShellV01.LoadGame.cs, .Launcher.cs, .LauncherPages.cs and .Settings.cs (only ActivateLoadedDungeonCore of this file is built)
#if ARENA_REBUILT_DUPLICATE_COPY
        private void RequireBootstrapMap(bool restoreExistingState, bool atomicFreshSession = false)
        {
            if (game == null || MapLoader == null) throw new InvalidOperationException("Production game state and map loader are required.");
            EmitLifecycleTrace("BOOTSTRAP_ADOPT_STARTED");
            try
            {
                // The last two flags are exclusive: a fresh atomic session passes true then false,
                // and any other call passes false then true.
                ArenaProductionMapLoadResultUnityV01 result = MapLoader.AdoptBootstrap(game.Universal.WorldRuntime, this.activeSessionId, this.session.WorldInstanceGenerationId, this.NextMapGenerationId(), restoreExistingState, atomicFreshSession, !atomicFreshSession);
                // Only the exact ordinal "PASS" counts as success. Any other result aborts the
                // adoption.
                if (!string.Equals(result.Result, "PASS", StringComparison.Ordinal)) throw new InvalidOperationException("PRODUCTION_BOOTSTRAP_MAP_LOAD_FAILED");
                ApplyCurrentWorldClockPresentation();
                EmitLifecycleTrace("BOOTSTRAP_ADOPT_COMPLETED");
            }
            catch (Exception ex)
            {
                EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", ex);
                // The exception is traced and then rethrown, so callers still see the failure.
                throw;
            }
        }
        /// <summary>
        /// Map generation ids only increase and never drop below the session's current map
        /// generation or 1. If the session floor is 7 and the counter is 3, the next id is 7, and
        /// the one after that is 8. checked makes an overflow throw instead of wrapping to a
        /// negative id.
        /// </summary>
        private long NextMapGenerationId() { long floor = Math.Max(1, this.session.MapInstanceGenerationId); this.mapLoadGeneration = this.mapLoadGeneration < floor ? floor : checked(this.mapLoadGeneration + 1); return this.mapLoadGeneration; }
        private void AddMessage(string value, ArenaPlayerMessageTypeV03 type = ArenaPlayerMessageTypeV03.Gameplay, long transaction = 0L, string sourceActor = "SYSTEM", string targetActor = "PLAYER", int? sourceDurationTicks = null)
        {
            // A caller that passes no transaction gets its own one-event transaction. This takes a
            // sequence number first, so the event id below is always one higher than that
            // transaction id.
            if (transaction == 0L) transaction = ++messageEventSequence;
            // Expiry on the event is in frames, 300 by default. The on-screen expiry below is in
            // real seconds instead.
            var messageEvent = new ArenaPlayerMessageEventV03(++messageEventSequence, activeSessionId, transaction, type, sourceActor, targetActor, Time.frameCount, Time.frameCount + (sourceDurationTicks ?? 300), value);
            // If the queue rejects the event, the HUD lists are left untouched, so a message is
            // only shown when its event was accepted.
            if (!messageEvents.TryEnqueue(messageEvent, activeSessionId)) return;
            messages.Add(value);
            // Tick durations are turned into seconds at 16 per second, so 80 ticks stay up for 5
            // seconds. Without a duration a message stays for 5 seconds.
            messageExpiry.Add(Time.realtimeSinceStartup + (sourceDurationTicks.HasValue ? sourceDurationTicks.Value / 16f : 5f));
            hudMessageScrollOffset = 0;
            // messages and messageExpiry are parallel lists and must always be trimmed together.
            // Only the newest 5 are kept.
            while (messages.Count > 5) { messages.RemoveAt(0); messageExpiry.RemoveAt(0); }
        }
        private void OnGUI() {
            string loadingCaption = ArenaLoadingPresentationV01.Caption(
                ScreenState, vanilla != null, loadingOperationMessage, Status,
                LauncherVisible);
            // The loading caption takes over the whole GUI unless a persistence error is pending.
            // An error always wins over loading.
            if (persistenceError.Length == 0 && loadingCaption.Length != 0)
            {
                ArenaLoadingPresentationV01.Draw(loadingCaption);
                return;
            }
            EnsureStyles();
            // While an error is shown, no launcher or gameplay GUI is drawn or handles input.
            if (persistenceError.Length != 0) { DrawPersistenceError(); return; }
            if (LauncherVisible) DrawLauncher();
            else if (questNarrative?.CinematicActive == true && vanilla != null) DrawQuestCinematic();
            else if (ScreenState == ArenaGameStartScreenV01.Gameplay) DrawGameplay(); else DrawScreen();
            if (!ProductionProfile || DevelopmentGuideVisible) GUI.Label(new Rect(12, Screen.height - 28, Screen.width - 24, 22), Status);
        }
        private void DrawLauncher()
        {
            // Without the original assets the launcher only blanks the screen, and no input is
            // handled.
            if (vanilla == null) { GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture); return; }
            HandleLauncherPathKeyboard();
            HandleLauncherControlsMouseWheel();
            // Pages are drawn onto the composited source, then pointer input is read, then the
            // frame is presented. Input is therefore read against the buttons of this frame.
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
            }
            HandleLauncherPointerInput();
            vanilla.Present(true);
        }
        private void ComposeLauncherHome()
		{
			DrawLauncherTitle("TES ARENA UNITY"); DrawLauncherButton(LauncherOriginalGameRectangle, "ORIGINAL FILES VALIDATED", false, true, false, false, true, false); DrawLauncherButton(LauncherDisplayRectangle, "DISPLAY", false, true, false, false, false, true); DrawLauncherButton(LauncherControlsRectangle, "CONTROLS", false, true, false, false, false, true); DrawLauncherButton(LauncherAudioRectangle, "AUDIO", false, true, false, false, false, true); DrawLauncherButton(LauncherGameplayRectangle, "GAMEPLAY AND INTERFACE", false, true, false, false, false, true);
			ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
			// A data blocker always takes priority. After that, hydrated content is only reported
			// when play is allowed too.
			string status = loadoutBlocker.Length != 0 ? "GAME DATA BLOCKED: " + loadoutBlocker : LauncherCanPlay && ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation) ? "HYDRATED CONTENT VERIFIED - READY TO PLAY" : LauncherCanPlay ? "ORIGINAL ARENA VERIFIED - READY TO PLAY" : LauncherInstallStatusText();
			vanilla.Compositor.Canvas.DrawWrappedCentered(font, status, new RectInt(20, 130, 280, 23), ArenaClassicGameStartRendererV01.ParchmentListText, false);
			DrawLauncherButton(LauncherPlayRectangle, "PLAY", false, LauncherCanPlay, true, false, false, true);
		}
        private void ComposeLauncherSettingsHome()
        {
            DrawLauncherTitle("SETTINGS");
            // The settings home puts its entries on the home-page rectangles one slot up, so
            // DISPLAY sits where ORIGINAL FILES is on the home page.
            DrawLauncherButton(LauncherOriginalGameRectangle, "DISPLAY", false, true, false, false, false, true);
            DrawLauncherButton(LauncherDisplayRectangle, "CONTROLS", false, true, false, false, false, true);
            DrawLauncherButton(LauncherControlsRectangle, "AUDIO", false, true, false, false, false, true);
            DrawLauncherButton(LauncherAudioRectangle, "GAMEPLAY", false, true, false, false, false, true);
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            vanilla.Compositor.Canvas.DrawWrappedCentered(font, "CHANGES APPLY IMMEDIATELY AND ARE SAVED FOR THE NEXT SESSION.", new RectInt(20, 108, 280, 42), ArenaClassicGameStartRendererV01.ParchmentText, false);
            DrawLauncherButton(LauncherPlayRectangle, "RETURN TO GAME", false, true, true, false, false, true);
        }
        private void ComposeLauncherOriginalGame()
        {
            DrawLauncherTitle("ORIGINAL ARENA FILES");
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            vanilla.Compositor.Canvas.DrawWrappedCentered(font, "AUTO DETECT, OR CHOOSE THE FOLDER WITH GLOBAL.BSA, START.MIF AND ACD.EXE. THE STEAM ROOT OR ARENA SUBFOLDER WORKS.", new RectInt(18, 28, 284, 22), ArenaClassicGameStartRendererV01.ParchmentText, false);
            DrawLauncherField(LauncherOriginalPathFieldRectangle, LauncherPathDisplayText(LauncherOriginalPathFieldRectangle.width - 8));
            DrawLauncherButton(LauncherOriginalAutoDetectRectangle, "AUTO DETECT", false, true, false, true, false, true);
            DrawLauncherButton(LauncherOriginalBrowseRectangle, "BROWSE", false, true, false, true, false, true);
            DrawLauncherButton(LauncherOriginalValidateRectangle, "VALIDATE", false, true, false, true, launcherInstallValidation?.CanPlay ?? false, true);
            vanilla.Compositor.Canvas.DrawWrappedCentered(font, LauncherInstallStatusText(), new RectInt(24, 116, 272, 42), launcherInstallValidation?.CanPlay ?? false ? ArenaClassicGameStartRendererV01.ParchmentListText : ArenaClassicGameStartRendererV01.ParchmentHoverOutline, false);
            DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, false, false, true);
        }
        private void ComposeLauncherDisplay()
        {
            DrawLauncherTitle("DISPLAY");
            ArenaLauncherResolutionV01 current = ArenaLauncherResolutionRegistryV01.Require(settings.Width, settings.Height);
            DrawLauncherCentered(current.Label + "  " + current.AspectRatio, 28);
            // Resolutions are paged. firstIndex is page × rows per page, and the last page may
            // show fewer rows.
            int firstIndex = launcherResolutionPage * LauncherResolutionRowsPerPage;
            for (int row = 0; row < LauncherResolutionRowsPerPage && firstIndex + row < ArenaLauncherResolutionRegistryV01.Resolutions.Count; row++)
            {
                ArenaLauncherResolutionV01 resolution = ArenaLauncherResolutionRegistryV01.Resolutions[firstIndex + row];
                DrawLauncherButton(LauncherResolutionRectangle(row), resolution.Label, resolution.Width == settings.Width && resolution.Height == settings.Height, true, false, true, false, true);
            }
            int pages = LauncherResolutionPageCount();
            DrawLauncherButton(new RectInt(14, 125, 42, 15), "<", false, launcherResolutionPage > 0, false, true, false, true);
            DrawLauncherCentered(string.Format("PAGE {0}/{1}", launcherResolutionPage + 1, pages), 129);
            DrawLauncherButton(new RectInt(264, 125, 42, 15), ">", false, launcherResolutionPage + 1 < pages, false, true, false, true);
            // modes and labels run in the same order. The second mode is
            // ExclusiveFullscreen and the second label reads EXCLUSIVE, so changing either array
            // changes which label goes with which mode.
            ArenaLauncherDisplayModeV01[] modes = { ArenaLauncherDisplayModeV01.Windowed, ArenaLauncherDisplayModeV01.ExclusiveFullscreen, ArenaLauncherDisplayModeV01.BorderlessFullscreen };
            string[] labels = { "WINDOWED", "EXCLUSIVE", "BORDERLESS" };
            for (int index = 0; index < modes.Length; index++) DrawLauncherButton(new RectInt(13 + index * 101, 145, 92, 15), labels[index], launcherDisplayMode == modes[index], true, false, true, false, true);
            DrawLauncherButton(new RectInt(13, 165, 92, 17), launcherVSync ? "VSYNC ON" : "VSYNC OFF", launcherVSync, true, false, true, false, true);
            // A negative frame-rate limit means unlimited.
            DrawLauncherButton(new RectInt(112, 165, 92, 17), launcherFrameRateLimit < 0 ? "FPS UNLIMITED" : string.Format("FPS {0}", launcherFrameRateLimit), false, true, false, true, false, true);
            DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, true, false, true);
        }
        private void ComposeLauncherControls()
        {
            DrawLauncherTitle("CONTROLS AND KEY BINDINGS");
            ArenaControlProfileV01[] profiles = { ArenaControlProfileV01.Modern, ArenaControlProfileV01.Classic, ArenaControlProfileV01.Controller };
            string[] labels = { "MODERN", "CLASSIC", "CONTROLLER" };
            for (int index = 0; index < profiles.Length; index++) DrawLauncherButton(new RectInt(13 + index * 101, 34, 92, 15), labels[index], settings.ControlProfile == profiles[index], true, false, true, false, true);
            bool usingController = settings.ControlProfile == ArenaControlProfileV01.Controller;
            DrawLauncherButton(new RectInt(13, 53, 35, 14), "-", false, true, false, true, false, true);
            DrawLauncherCentered(usingController ? string.Format("CONTROLLER {0:0.0}", settings.ControllerSensitivity) : string.Format("MOUSE {0:0.0}", settings.MouseSensitivity), 56);
            DrawLauncherButton(new RectInt(272, 53, 35, 14), "+", false, true, false, true, false, true);
            DrawLauncherButton(new RectInt(13, 70, 140, 14), settings.InvertMouseY ? "INVERT Y ON" : "INVERT Y OFF", settings.InvertMouseY, true, false, true, false, true);
            DrawLauncherButton(new RectInt(167, 70, 140, 14), settings.InvertMovementSpeedWheel ? "WHEEL INVERTED" : "WHEEL NORMAL", settings.InvertMovementSpeedWheel, true, false, true, false, true);
            ArenaInputBindingSlotV01[] slots = { ArenaInputBindingSlotV01.Primary, ArenaInputBindingSlotV01.Secondary, ArenaInputBindingSlotV01.Tertiary };
            for (int index = 0; index < slots.Length; index++) DrawLauncherButton(new RectInt(13 + index * 101, 87, 92, 13), slots[index].ToString().ToUpperInvariant(), launcherBindingSlot == slots[index], true, false, true, false, true);
            // While a binding conflict is pending, the action list and the rest of the page are
            // not drawn. Only the conflict prompt is shown.
            if (pendingConflictIntent != null) { ComposeLauncherBindingConflict(); return; }
            ArenaInputIntentV01[] actions = RebindableActions(settings.ControlProfile);
            // The offset is clamped every frame, since switching profiles can shorten the action
            // list below the current scroll position.
            launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(
                launcherBindingScrollOffset,
                actions.Length,
                6);
            int firstAction = launcherBindingScrollOffset;
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            for (int row = 0; row < 6 && firstAction + row < actions.Length; row++)
            {
                ArenaInputIntentV01 action = actions[firstAction + row];
                // A slot with no binding for the action shows "UNBOUND".
                string boundInput = settings.Rebindings.BindingsFor(settings.ControlProfile, action).GetValueOrDefault(launcherBindingSlot, "UNBOUND");
                // The row being rebound shows the prompt instead of its current binding, but only
                // in the slot that is being rebound.
                string prefix = LauncherActionDisplayName(action) + ": "; string suffix = rebindingIntent == action && rebindingSlot == launcherBindingSlot ? RebindingPrompt : boundInput;
                RectInt bindRow = LauncherBindingRectangle(row);
                DrawLauncherButton(bindRow, TruncateLauncherText(font, prefix + suffix, bindRow.width - 8), false, true, false, true, false, true);
            }
            // This is the last row that is actually visible, for the "WHEEL first-last/total"
            // label. With 9 actions and offset 6 it reads 7-9/9.
            int lastAction = Math.Min(actions.Length, firstAction + 6);
            DrawLauncherButton(
                LauncherControlsResetRectangle, "RESET DEFAULTS", false,
                true, false, true, false, true);
            // Shared launcher/options scroll labels use the original small
            // bitmap font, not regular-case UGUI text.
            vanilla.Compositor.Canvas.DrawCenteredText(
                font,
                string.Format(
                    "WHEEL {0}-{1}/{2}",
                    firstAction + 1, lastAction, actions.Length), 169, 177,
                ArenaClassicGameStartRendererV01.ParchmentText, true);
            DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, true, false, true);
        }
        private void ComposeLauncherBindingConflict()
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT"); RectInt prompt = new RectInt(25, 104, 270, 62);
            vanilla.Compositor.Canvas.FillRect(prompt, ArenaClassicGameStartRendererV01.DarkModal);
            vanilla.Compositor.Canvas.DrawWrappedCentered(font, pendingConflictBinding + " IS ALREADY ASSIGNED. CHOOSE HOW TO RESOLVE IT.", new RectInt(32, 110, 256, 22), ArenaClassicGameStartRendererV01.StatusPopUpText, false);
            DrawLauncherButton(new RectInt(35, 139, 70, 18), "SWAP", false, true, false, true, false, true);
            DrawLauncherButton(new RectInt(125, 139, 70, 18), "REPLACE", false, true, false, true, false, true);
            DrawLauncherButton(new RectInt(215, 139, 70, 18), "CANCEL", false, true, false, true, false, true);
        }
        private void ComposeLauncherAudio() { DrawLauncherTitle("AUDIO"); DrawLauncherValueControl("MASTER", settings.MasterVolume, 45); DrawLauncherValueControl("MUSIC", settings.MusicVolume, 82); DrawLauncherValueControl("EFFECTS", settings.EffectsVolume, 119); DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, false, false, true); }
        private void ComposeLauncherGameplay()
        {
            DrawLauncherTitle("GAMEPLAY AND INTERFACE");
            bool classicControls = settings.ControlProfile == ArenaControlProfileV01.Classic;
            // Classic controls force the classic HUD, so modern-only scale controls are disabled
            // even when the stored HUD profile is Modern.
            bool modern = !classicControls && settings.HudProfile == ArenaHudProfileV01.Modern;
            DrawLauncherCentered("HUD PROFILE", 39);
            DrawLauncherButton(new RectInt(28, 52, 125, 20), "MODERN MINIMAL", modern, !classicControls, false, false, false, true);
            DrawLauncherButton(new RectInt(167, 52, 125, 20), "CLASSIC ARENA", settings.HudProfile == ArenaHudProfileV01.Classic, true, false, false, false, true);
            DrawLauncherButton(new RectInt(28, 78, 264, 18), settings.SkipIntro ? "SKIP INTRO ON" : "SKIP INTRO OFF", settings.SkipIntro, true, false, false, false, true);
            DrawLauncherButton(new RectInt(28, 100, 45, 18), "-", false, modern, false, true, false, true); DrawLauncherCentered(string.Format("MODERN UI SCALE {0:0.00}", settings.UiScale), 105); DrawLauncherButton(new RectInt(247, 100, 45, 18), "+", false, modern, false, true, false, true);
            DrawLauncherButton(new RectInt(28, 122, 45, 18), "-", false, modern, false, true, false, true); DrawLauncherCentered(string.Format("TEXT BOX SCALE {0:0.00}", settings.ModernTextScale), 127); DrawLauncherButton(new RectInt(247, 122, 45, 18), "+", false, modern, false, true, false, true);
            DrawLauncherButton(new RectInt(28, 144, 45, 18), "-", false, true, false, true, false, true); DrawLauncherCentered(string.Format("DEFAULT SPEED {0}", settings.DefaultMovementSpeedTier), 149); DrawLauncherButton(new RectInt(247, 144, 45, 18), "+", false, true, false, true, false, true);
            DrawLauncherButton(LauncherBackRectangle, "BACK", false, true, false, false, false, true);
        }
#endif
    }
}
