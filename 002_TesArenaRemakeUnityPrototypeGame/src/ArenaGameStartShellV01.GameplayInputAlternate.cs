/*
 * Runs the gameplay-side input and death flow of the start shell: it turns Escape and menu intents
 * into panel changes, lets open IMGUI list panels claim navigation and back keys, gates world-map
 * access, routes per-frame movement, look, attack and interaction input under either control
 * profile, and plays the death cinematic before returning to the main menu. The string activePanel
 * is the shared switch: an empty string means free gameplay, and any other value makes the
 * shortcut and input paths step aside. The frame stamps sourceMenuBackFrame and
 * sourceMenuNavigationFrame let only one handler act on a key per frame. BeginEarlyDungeonDeath
 * fills the death fields that DrawSourceEarlyDungeonDeath later reads each frame.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using TesArenaRemake.UnityPrototype.GameStart;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Draws the death menu. Loading is offered only when a compatible save slot exists;
        /// returning to the menu clears the panel and disables the playable controller before the
        /// menu opens.
        /// </summary>
        private void DrawDeath()
        {
            GUILayout.Label("YOU HAVE DIED", titleStyle);
            // A negative index means no usable slot, so the button is drawn greyed out rather than
            // hidden.
            var compatibleSave = LatestCompatibleSlot();
            GUI.enabled = compatibleSave >= 0;
            if (GUILayout.Button("LOAD LAST SAVE", GUILayout.Height(52)))
            {
                selectedSaveSlot = compatibleSave;
                RequestLoadGame();
            }
            // GUI.enabled is global IMGUI state and must be restored, or every later control in
            // this pass would stay disabled.
            GUI.enabled = true;
            if (GUILayout.Button("RETURN TO MAIN MENU", GUILayout.Height(44)))
            {
                activePanel = "";
                if (PlayableController != null) PlayableController.enabled = false;
                OpenMainMenu();
            }
        }

        /// <summary>
        /// Returns true when this frame's Escape was consumed, which tells the caller to skip the
        /// other shortcuts. Death and level-up panels are left alone so Escape cannot dismiss them.
        /// </summary>
        private bool HandleGameplayEscape(bool pressed, int frame)
        {
            if (!pressed || ScreenState != ArenaGameStartScreenV01.Gameplay ||
                activePanel is "DEATH" or "LEVELUPNOTICE" or "LEVELUP")
                return false;
            // The resource panel consumes Escape in its own IMGUI pass. This
            // global pass must not close the newly opened panel for that same
            // keypress, while repeat key observations must remain idempotent.
            if (sourceMenuBackFrame == frame)
                return true;
            // Stamping the frame makes a second call in the same frame a no-op that still reports
            // the key as consumed.
            sourceMenuBackFrame = frame;
            // A pending door spell is cancelled before the pause menu would open, so the first
            // Escape only aborts targeting.
            if (activePanel.Length == 0 && PlayableController?.CancelPendingDoorSpell() == true)
                return true;
            // With no panel open, Escape opens PAUSE; with any panel open, it closes that panel
            // instead.
            if (activePanel.Length == 0) TogglePanel("PAUSE");
            else CloseSourcePanel();
            return true;
        }

        /// <summary>
        /// Polled during gameplay. Escape is handled first; once any panel is open, the remaining
        /// menu shortcuts are skipped so the panel's own key handling is not doubled.
        /// </summary>
        private void HandlePanelShortcuts()
        {
            if (activePanel is "DEATH" or "LEVELUPNOTICE" or "LEVELUP") return;
            // Either the physical Escape key or the remapped pause intent counts, and the frame
            // count is passed so the shared once-per-frame guard can apply.
            if (HandleGameplayEscape(Input.GetKeyDown(KeyCode.Escape) || IntentDown(ArenaInputIntentV01.OpenPauseMenu), Time.frameCount)) return;
            if (SourcePanelOwnsGameplayShortcuts(activePanel)) return;
            // The map-view key opens the world map through its travel checks rather than toggling
            // the panel directly.
            if (IntentDown(ArenaInputIntentV01.SourceMapView))
            {
                if (activePanel == "WORLDMAP") CloseSourcePanel();
                else TryOpenWorldMap();
                return;
            }
            // These checks are not chained with else, so several intents pressed in one frame are
            // each processed in order.
            if (IntentDown(ArenaInputIntentV01.OpenInventoryMenu)) TogglePanel("INVENTORY");
            if (IntentDown(ArenaInputIntentV01.OpenSpellbookMenu)) TogglePanel("SPELLBOOK");
            if (IntentDown(ArenaInputIntentV01.OpenCharacterStatus)) TogglePanel("CHARACTER");
            if (IntentDown(ArenaInputIntentV01.OpenAutomapMenu))
            {
                if (activePanel is "AUTOMAP" or "WORLDMAP") CloseSourcePanel();
                else TogglePanel("AUTOMAP");
            }
            if (IntentDown(ArenaInputIntentV01.OpenQuestLogMenu)) TogglePanel("JOURNAL");
            if (IntentDown(ArenaInputIntentV01.OpenRestMenu)) TogglePanel("REST");
        }

        // Source panels consume the pressed menu key themselves.  Leaving the
        // gameplay fall-through active simultaneously opened another panel and
        // closed the requested one.
        public static bool SourcePanelOwnsGameplayShortcuts(string panelId) => !string.IsNullOrEmpty(panelId);

        /// <summary>
        /// Maps one IMGUI event to a list step: -1 moves up, 1 moves down, 0 means no move. For
        /// example, a scroll with delta.y 3 gives 1, and a W key-down gives -1 unless a text field
        /// owns input.
        /// </summary>
        public static int SourceMenuNavigationDelta(EventType eventType,
            KeyCode keyCode, float scrollDeltaY, bool textEntryOwnsInput)
        {
            // Only the sign of the wheel delta matters, so a large scroll still moves a single
            // row.
            if (eventType == EventType.ScrollWheel)
                return scrollDeltaY > 0 ? 1 : scrollDeltaY < 0 ? -1 : 0;
            if (eventType != EventType.KeyDown) return 0;
            // Arrow keys navigate even while typing, because they do not insert text.
            if (keyCode == KeyCode.UpArrow) return -1;
            if (keyCode == KeyCode.DownArrow) return 1;
            // W and S are left to the text field so letters can be typed into it.
            if (textEntryOwnsInput) return 0;
            return keyCode == KeyCode.W ? -1 : keyCode == KeyCode.S ? 1 : 0;
        }

        // Classic panels own IMGUI content before the surrounding shell pass.
        // Consume the physical and remapped navigation inputs there so the
        // gameplay pass cannot also move or cast behind a visible list.
        private int ConsumeSourceMenuNavigation(bool textEntryOwnsInput = false)
        {
            // Event.current is the event of the IMGUI pass now running, so the result depends on
            // which panel calls this and when.
            var current = Event.current;
            int direction = SourceMenuNavigationDelta(
                current.type, current.keyCode, current.delta.y, textEntryOwnsInput);
            // When the raw event gives no direction, the remapped movement and speed intents act
            // as up and down. For example, MoveForward or IncreaseMovementSpeed gives -1. This
            // fallback is skipped while text entry owns input.
            if (direction == 0 && !textEntryOwnsInput)
            {
                if (IntentDown(ArenaInputIntentV01.MoveForward) || IntentDown(ArenaInputIntentV01.IncreaseMovementSpeed))
                    direction = -1;
                else if (IntentDown(ArenaInputIntentV01.MoveBackward) || IntentDown(ArenaInputIntentV01.DecreaseMovementSpeed))
                    direction = 1;
            }
            // Returns at most one step per rendered frame, because IMGUI calls this for several
            // events in a frame and the intent checks would repeat.
            if (direction == 0 || sourceMenuNavigationFrame == Time.frameCount) return 0;
            sourceMenuNavigationFrame = Time.frameCount;
            // Only real key and wheel events are marked used; a direction taken from an intent
            // leaves the current event alone.
            if (current.type is EventType.KeyDown or EventType.ScrollWheel) current.Use();
            return direction;
        }

        // A list panel owns the current IMGUI pass once it has drawn.  Without
        // this one-shot guard, Escape's older input-intent check can also fire
        // and close the panel below.
        private bool ConsumeSourceMenuBack()
        {
            // Escape or the remapped close-menu intent both count as back.
            var event_ = Event.current;
            bool pressed = (event_.type == EventType.KeyDown && event_.keyCode == KeyCode.Escape) ||
                IntentDown(ArenaInputIntentV01.CloseCurrentMenu);
            // Shares sourceMenuBackFrame with HandleGameplayEscape, so whichever handler sees the
            // press first in a frame is the only one that acts.
            if (!pressed || sourceMenuBackFrame == Time.frameCount) return false;
            sourceMenuBackFrame = Time.frameCount;
            // Marking the key event used stops later GUI code in this pass from reading the same
            // Escape.
            if (event_.type == EventType.KeyDown) event_.Use();
            return true;
        }

        /// <summary>
        /// Opens the world map only when the access evaluation allows it, and otherwise shows the
        /// refusal as a HUD alert.
        /// </summary>
        private void TryOpenWorldMap()
        {
            if (game == null) return;
            // When no map package is loaded, the chain falls back to an empty family string for
            // the travel check.
            bool sourceLocationPermitsTravel = ArenaWorldMapAccessRuntimeV02.SourceMapFamilyPermitsTravel(
                MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.MapFamily ?? "");
            bool hostileNearby = PlayableController != null && PlayableController.HasHostileNearPlayer();
            bool playerInWater = gameplayAdapter?.WetBodyApplied == true;
            // Boat state lives as a string route flag and counts only when it equals TRUE,
            // ignoring case.
            bool onBoat = game.Universal.Engines.ProductRouteStates.TryGetValue(
                    "PLAYER_ON_BOAT", out string boatState) &&
                string.Equals(boatState, "TRUE", StringComparison.OrdinalIgnoreCase);
            var access = ArenaWorldMapAccessRuntimeV02.Evaluate(new ArenaWorldMapAccessContextV02
            {
                SourceLocationPermitsTravel = sourceLocationPermitsTravel,
                HostileNearby = hostileNearby,
                PlayerInWater = playerInWater,
                OnBoat = onBoat
            });
            // A denied request leaves the world map state untouched and just reports the refusal
            // message.
            if (!access.Allowed)
            {
                AddMessage(access.SourceMessage, ArenaPlayerMessageTypeV03.SourceHudAlert);
                return;
            }
            // Clears the selection, search text and result index so each opening starts from a
            // blank map view.
            game.Universal.WorldMap.State = ArenaWorldMapStateV01.Discovered;
            game.Universal.WorldMap.SelectedProvinceId = "";
            game.Universal.WorldMap.SelectedLocationId = "";
            game.Universal.WorldMap.SearchText = "";
            game.Universal.WorldMap.SearchResultIndex = 0;
            // TogglePanel opens from free gameplay; SwitchSourcePanel replaces a panel that is
            // already open.
            if (activePanel.Length == 0) TogglePanel("WORLDMAP");
            else SwitchSourcePanel("WORLDMAP");
        }

        /// <summary>
        /// Tests the pointer, in the classic renderer's coordinates, against the local and world
        /// map tab rectangles. Both outputs stay false when there is no renderer or no pointer.
        /// </summary>
        private void MapTabHover(out bool localHovered, out bool worldHovered)
        {
            localHovered = worldHovered = false;
            if (vanilla == null || !vanilla.TryPointer(out Vector2Int pointer)) return;
            localHovered = ArenaClassicGameStartRendererV01.MapLocalTabRectangle.Contains(pointer);
            worldHovered = ArenaClassicGameStartRendererV01.MapWorldTabRectangle.Contains(pointer);
        }

        /// <summary>
        /// Starts the death sequence for the active session and character. It does nothing when the
        /// death panel is already up, when the quest narrative cannot be ensured, or when the
        /// session refuses the death request.
        /// </summary>
        private void BeginEarlyDungeonDeath()
        {
            if (activePanel == "DEATH" || !TryEnsureQuestNarrative()) return;
            if (!session.RequestDeath(activeSessionId, activeCharacterId)) return;
            // Combat and attack input state is reset here so no swing or gesture carries into the
            // death screen or a later load.
            gameplayAdapter?.ResetForSessionBoundary();
            modernAttackSelection.Reset();
            modernAttackWeaponId = "";
            classicGestureActive = false;
            attackInputEdge.EnterBoundary(false);
            if (PlayableController != null)
            {
                PlayableController.SelectedAttackFamily = ArenaAttackFamilyV02.None;
                PlayableController.Viewmodel?.Hide(PlayableController.State?.Player.EquippedWeaponId ?? "");
            }
            if (game != null) game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.None;
            // From here on the shell is committed to death; DrawSourceEarlyDungeonDeath takes the
            // start time and flags set below.
            activePanel = "DEATH";
            deathStarted = Time.realtimeSinceStartup;
            deathReturningToMenu = false;
            // Dying on a bootstrap map selects speech section 1402 and the early text pages; any
            // other map selects 1403 and the later text.
            bool earlyDeath = MapLoader != null && MapLoader.IsBootstrapMap(MapLoader.CurrentMapId);
            deathSpeechSectionId = earlyDeath ? "1402" : "1403";
            // A missing speech section throws, because the cinematic needs its film name, duration
            // and cue timings.
            var speechSection = questNarrative?.SpeechRegistry.Section(deathSpeechSectionId) ??
                throw new InvalidOperationException("DEATH_SPEECH_REGISTRY_REQUIRED");
            deathSourceName = speechSection.FilmSourceName;
            deathMediaDuration = speechSection.DecodedDurationSeconds;
            string text = earlyDeath
                ? string.Join(" ", EarlyDungeonDeathTextPages)
                : LaterDungeonDeathText;
            // The {NAME} placeholder gets the running character's name, then the draft's chosen
            // name, then the literal Champion.
            string championName = game?.CharacterName ?? draft?.Choice.Name ?? "Champion";
            text = text.Replace("{NAME}", championName, StringComparison.Ordinal);
            // Its subtitle follows source film events, not a fixed banner span.
            deathTextPages = vanilla?.SourceCinematicSubtitlePages(text) ??
                ArenaQuestNarrativeProductRuntimeV01.Paginate(text);
            // Cue durations are asked for with the page count, so subtitle changes follow the
            // section's timing rather than equal slices.
            deathSubtitleCueDurations = speechSection.ResolveSubtitleCueDurations(deathTextPages.Count);
            // The simulation is paused for the cinematic. The cursor is unlocked but hidden, so it
            // is freed for the menu that follows without showing over the film.
            ApplyProductSimulationPause(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Status = earlyDeath
                ? "EARLY IMPERIAL DUNGEONS DEATH — RIA SILMANE"
                : "LATER DUNGEON DEATH — JAGAR THARN";
            ScheduleEarlyDungeonDeathVoice();
            originalAudio?.PlayCinematicMusic("ARENA-DEATH-SPEECH-" + deathSpeechSectionId, speechSection.MusicSourceName);
        }

        /// <summary>
        /// Draws one frame of the death cinematic using the real-time clock started in
        /// BeginEarlyDungeonDeath, and returns to the main menu once the media duration has
        /// elapsed.
        /// </summary>
        private void DrawSourceEarlyDungeonDeath()
        {
            if (vanilla == null) return;
            float elapsed = Time.realtimeSinceStartup - deathStarted;
            // Single throws unless exactly one registered cinematic has a file name, without
            // extension, equal to deathSourceName.
            var filmCinematic = questNarrative!.Registry.Cinematics.Single(value =>
                string.Equals(Path.GetFileNameWithoutExtension(value.SourceName),
                    deathSourceName, StringComparison.Ordinal));
            // Frame delay is stored in milliseconds; for example, 100 ms gives 0.1 s.
            float delay = filmCinematic.SourceFrameDelayMilliseconds / 1000f;
            // The film loops. With 2.5 s elapsed, a 0.1 s delay and 20 frames, floor(25) % 20
            // gives frame 5.
            int frame = Mathf.FloorToInt(elapsed / delay) % filmCinematic.DecodedFrameCount;
            // Without cue timings, the duration is split evenly across pages. For 12 s and 4
            // pages, 7 s elapsed gives page 2, and the clamp keeps later times on page 3.
            int textIndex = deathSubtitleCueDurations.Count > 0
                ? ArenaOriginalSpeechSectionDefinitionV01.CueIndexAt(deathSubtitleCueDurations, elapsed)
                : Mathf.Clamp(Mathf.FloorToInt(elapsed / Mathf.Max((float)(deathMediaDuration / Math.Max(1, deathTextPages.Count)), 0.001f)), 0, Math.Max(0, deathTextPages.Count - 1));
            // Fades over the last 0.75 s. For a 10 s duration, 9.625 s elapsed gives (9.625 -
            // 9.25) / 0.75 = 0.5.
            float alpha = elapsed <= deathMediaDuration - 0.75
                ? 0f : Mathf.Clamp01((float)((elapsed - (deathMediaDuration - 0.75)) / 0.75));
            // Section 1402 uses a blue subtitle tint; any other section uses a red one.
            var color = deathSpeechSectionId == "1402"
                ? new Color32(105, 174, 207, 255) : new Color32(207, 105, 105, 255);
            vanilla.ComposeSourceDeath(deathSourceName, frame, deathTextPages[textIndex], color, alpha);
            vanilla.PresentCinematic();
            // deathReturningToMenu makes the completion step run once, even though drawing
            // continues every frame.
            if (!deathReturningToMenu && elapsed >= deathMediaDuration)
            {
                deathReturningToMenu = true;
                StopRiaVoice();
                // The session must accept the cinematic completion. If it refuses, only the status
                // changes, and because the flag is already set, completion is not retried.
                if (!session.TryConsumeCinematic(activeSessionId, activeCharacterId,
                    ArenaGameStartCinematicActionV01.ReturnToMainMenuAfterDeath))
                {
                    Status = "STALE DEATH COMPLETION REJECTED";
                    return;
                }
                // The character and draft are dropped before the menu opens, so nothing from the
                // dead run stays reachable.
                activePanel = "";
                if (PlayableController != null) PlayableController.enabled = false;
                game = null;
                draft = null;
                OpenMainMenu();
            }
        }

        /// <summary>
        /// In the production profile only, hides scene objects used for development: navigation
        /// buttons and targets, every TextMesh, importer title objects, and renderers, colliders or
        /// canvases whose names match development surfaces. Inactive objects are included in each
        /// search.
        /// </summary>
        private void DisableProductionDevelopmentObjects()
        {
            // Names are upper-cased with spaces turned into underscores before matching. For
            // example, Dev Room Portal becomes DEV_ROOM_PORTAL, and a name with two spaces, HUD
            // Navigation, becomes HUD__NAVIGATION.
            bool DevelopmentSurface(string name)
            {
                string normalized = name.Replace(" ", "_").ToUpperInvariant();
                return normalized.Contains("DEV_ROOM_PORTAL", StringComparison.Ordinal) ||
                    normalized.Contains("DEVELOPMENT_PORTAL", StringComparison.Ordinal) ||
                    normalized.Contains("CURRENT_LEVEL", StringComparison.Ordinal) ||
                    normalized.Contains("LEVEL_INFORMATION", StringComparison.Ordinal) ||
                    normalized.Contains("LEVEL_INFO", StringComparison.Ordinal) ||
                    normalized.Contains("HUD__NAVIGATION", StringComparison.Ordinal);
            }
            // The local function is declared above this check, so nothing is disabled outside the
            // production profile.
            if (!ProductionProfile) return;
            foreach (var button in UnityEngine.Object.FindObjectsByType<DevRoomUiNavigationButton>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                button.gameObject.SetActive(false);
            foreach (var target in UnityEngine.Object.FindObjectsByType<DevRoomNavigationTarget>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                target.gameObject.SetActive(false);
            foreach (var text in UnityEngine.Object.FindObjectsByType<TextMesh>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                text.gameObject.SetActive(false);
            // Importer title objects are matched by name prefix across every Transform, not by
            // component type.
            foreach (var transform in UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (transform.gameObject.name.Replace(" ", "_").ToUpperInvariant().StartsWith("TITLE__STARTING_DUNGEON_IMPORTER", StringComparison.Ordinal))
                    transform.gameObject.SetActive(false);
            foreach (var renderer in UnityEngine.Object.FindObjectsByType<Renderer>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (DevelopmentSurface(renderer.gameObject.name)) renderer.gameObject.SetActive(false);
            foreach (var collider in UnityEngine.Object.FindObjectsByType<Collider>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (DevelopmentSurface(collider.gameObject.name)) collider.gameObject.SetActive(false);
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (DevelopmentSurface(canvas.gameObject.name)) canvas.gameObject.SetActive(false);
            // The development guides are also switched off so they do not come back over the
            // production shell.
            DevelopmentGuideVisible = false;
            ReviewGuideAvailable = false;
        }

        /// <summary>
        /// Per-frame gameplay input: it reads intents and raw devices, applies look and turn
        /// through OperatorController, fires interactions, spells and attacks, and always ends by
        /// passing one movement sample to gameplayAdapter.Move when the early checks pass.
        /// </summary>
        private void DriveGameplayInput()
        {
            // Any missing collaborator, or a disabled playable controller, skips the whole frame,
            // movement included.
            if (PlayableController == null || OperatorController == null || gameplayAdapter == null || game == null || !PlayableController.enabled) return;
            var inputPolicy = ArenaGameplayInputStateMachineV03.Policy(gameplayInputState);
            // The input state machine must allow both camera and world input; otherwise nothing in
            // the gameplay is driven.
            if (!inputPolicy.CameraInput || !inputPolicy.WorldInteraction) return;
            // The classic arrow frame is reset to -1 outside the classic profile; the classic
            // branch writes it again each frame.
            if (settings.ControlProfile != ArenaControlProfileV01.ClassicMouseFlight)
                classicDirectionalArrowFrame = -1;
            float horizontal = 0, vertical = 0;
            // Turn rates are scaled by race and wetness, with separate multipliers for analog look
            // and classic turning.
            float wetAnalogTurn = ArenaWaterPlayerAuthorityV01.AnalogTurnMultiplier(
                game.Rpg.RaceId, game.Dungeon.Player.Wet);
            float wetClassicTurn = ArenaWaterPlayerAuthorityV01.ClassicTurnMultiplier(
                game.Rpg.RaceId, game.Dungeon.Player.Wet);
            // When the classic HUD may take the pointer and the pointer is over it, look, attacks
            // and click interaction are suppressed so HUD clicks do not act on the world.
            bool classicHudPointer = ArenaGameplayHudInputRuntimeV01.CanUseClassicHud(
                settings.HudProfile, settings.ControlProfile,
                activePanel.Length != 0, activeRestSequence != null, inputPolicy) &&
                PointerOverClassicHud();
            // Speed tier changes are saved at once, so the chosen tier persists without a separate
            // save step.
            if (IntentDown(ArenaInputIntentV01.IncreaseMovementSpeed))
            {
                settings.SelectedMovementSpeedTier = ArenaMovementSpeedTierRuntimeV01.Increase(
                    settings.SelectedMovementSpeedTier, settings.InvertMovementSpeedWheel);
                SavePersistentControlSettings();
            }
            if (IntentDown(ArenaInputIntentV01.DecreaseMovementSpeed))
            {
                settings.SelectedMovementSpeedTier = ArenaMovementSpeedTierRuntimeV01.Decrease(
                    settings.SelectedMovementSpeedTier, settings.InvertMovementSpeedWheel);
                SavePersistentControlSettings();
            }
            if (IntentDown(ArenaInputIntentV01.ToggleStealMode)) ToggleStealMode();
            // Holding the speed modifier is passed to Move as a temporary flag and does not change
            // the saved tier.
            bool temporaryArm = IntentHeld(ArenaInputIntentV01.HoldMovementSpeedModifier);
            if (settings.ControlProfile != ArenaControlProfileV01.ClassicMouseFlight)
            {
                // Opposing intents cancel, and the result is clamped. For example, right at 1.0
                // and left at 0.4 give 0.6.
                horizontal = Mathf.Clamp(
                    IntentStrength(ArenaInputIntentV01.MoveRight) -
                    IntentStrength(ArenaInputIntentV01.MoveLeft),
                    -1.0f, 1.0f);
                vertical = Mathf.Clamp(
                    IntentStrength(ArenaInputIntentV01.MoveForward) -
                    IntentStrength(ArenaInputIntentV01.MoveBackward),
                    -1.0f, 1.0f);
                if (!classicHudPointer)
                {
                    OperatorController.ApplyMouseLook(
                        IntentAxis(ArenaInputIntentV01.LookHorizontal) *
                        settings.MouseSensitivity * 0.5f * wetAnalogTurn,
                        IntentAxis(ArenaInputIntentV01.LookVertical) *
                        settings.MouseSensitivity * 0.5f *
                        (settings.InvertMouseY ? -1f : 1f) * wetAnalogTurn);
                    // Converts unscaled frame time into 60 Hz frames so stick look does not depend
                    // on frame rate. For example, 1/30 s gives 2, and a 0.1 s hitch is capped at
                    // 3.
                    float controllerFrames = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0f, 3f);
                    if (IntentHasBinding(ArenaInputIntentV01.ControllerLook, "RightStick"))
                        OperatorController.ApplyMouseLook(
                            Input.GetAxisRaw(ControllerLookHorizontalAxis) *
                            settings.ControllerSensitivity * controllerFrames * wetAnalogTurn,
                            Input.GetAxisRaw(ControllerLookVerticalAxis) *
                            settings.ControllerSensitivity * controllerFrames *
                            (settings.InvertMouseY ? -1f : 1f) * wetAnalogTurn);
                    // The hybrid attack receives this frame's movement axes.
                    TryBeginHybridAttack(horizontal, vertical);
                }
                if (IntentDown(ArenaInputIntentV01.ActivateSelectedSpell)) CastSelectedSpell();
                if (IntentDown(ArenaInputIntentV01.ActivateInFocus)) TryProductInteraction();
                if (IntentDown(ArenaInputIntentV01.Inspect)) TryProductInspection();
                if (IntentDown(ArenaInputIntentV01.ReadySpell)) ToggleReadyOrDismissSpell();
            }
            else if (settings.ControlProfile == ArenaControlProfileV01.ClassicMouseFlight)
            {
                // Classic mouse flight turns the on-screen pointer position into movement, turning
                // and an arrow frame. The y value is flipped because Input.mousePosition counts
                // from the bottom of the screen.
                var directional = ArenaClassicDirectionalInputRuntimeV01.Resolve(GameplayPresentation(), Input.mousePosition.x,
                    Screen.height - Input.mousePosition.y, Input.GetMouseButton(0));
                classicDirectionalArrowFrame = directional.ArrowFrame;
                // A left click starts an interaction only when the resolver reports arrow frame 4
                // and the pointer is not over the HUD.
                if (!classicHudPointer && directional.ArrowFrame == 4 && Input.GetMouseButtonDown(0)) TryProductInteraction();
                bool directHeading = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                // While the pointer directs movement, it overrides the keyboard. Turning uses 1.5
                // per 60 Hz frame, capped by the same 3-frame clamp.
                if (directional.PointerHasPriority)
                {
                    horizontal = directional.Horizontal; vertical = directional.Vertical;
                    float classicFrames = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0f, 3f);
                    float directionalTurn = directional.Turn;
                    if (Mathf.Abs(directionalTurn) > 0.0001f)
                        OperatorController.ApplyMouseLook(directionalTurn * 1.5f * classicFrames * wetClassicTurn, 0f);
                }
                else
                {
                    // Keyboard flight uses digital keys, so holding forward and backward together
                    // gives 0.
                    vertical = (IntentHeld(ArenaInputIntentV01.MoveForward) ? 1f : 0f) -
                        (IntentHeld(ArenaInputIntentV01.MoveBackward) ? 1f : 0f);
                    // Holding Alt, or either strafe key, turns sideways input into strafing;
                    // otherwise the turn keys rotate the view instead of moving.
                    if (directHeading || IntentHeld(ArenaInputIntentV01.MoveLeft) ||
                        IntentHeld(ArenaInputIntentV01.MoveRight))
                    {
                        horizontal = (IntentHeld(ArenaInputIntentV01.MoveRight) ? 1f : 0f) -
                            (IntentHeld(ArenaInputIntentV01.MoveLeft) ? 1f : 0f);
                    }
                    else
                    {
                        float classicFrames = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0f, 3f);
                        float turn = (IntentHeld(ArenaInputIntentV01.TurnRight) ? 1f : 0f) -
                            (IntentHeld(ArenaInputIntentV01.TurnLeft) ? 1f : 0f);
                        if (Mathf.Abs(turn) > 0.0001f)
                            OperatorController.ApplyMouseLook(turn * 1.5f * classicFrames * wetClassicTurn, 0f);
                    }
                }
                bool inspectPressed = IntentDown(ArenaInputIntentV01.Inspect);
                // A weapon counts as drawn when its state differs from the enum's default value;
                // the right-button gesture and inspection depend on this.
                bool weaponDrawn = PlayableController is null ||
                    PlayableController.State.Player.WeaponState != default;
                // A gesture starts only on the right-button press itself, with a weapon drawn and
                // the pointer off the HUD, and records the start position.
                if (!classicHudPointer && Input.GetMouseButtonDown(1) && weaponDrawn)
                {
                    classicGestureActive = true;
                    classicGestureLastPosition = Input.mousePosition;
                }
                // Each frame's mouse movement since the last sample is judged against the screen
                // size; an attack begins only when the runtime recognises an attack family.
                if (classicGestureActive && Input.GetMouseButton(1))
                {
                    Vector2 gesturePosition = Input.mousePosition;
                    Vector2 gestureDelta = gesturePosition - classicGestureLastPosition;
                    classicGestureLastPosition = gesturePosition;
                    if (ArenaInputIntentRuntimeV01.TryClassicAttackFamilyFromFrameDelta(
                        gestureDelta.x, gestureDelta.y, Screen.width, Screen.height,
                        out ArenaAttackFamilyV02 attackFamily))
                        BeginExplicitPlayerAttack(attackFamily);
                }
                // Releasing the right button ends the gesture, so the next press starts from a
                // fresh position.
                if (!Input.GetMouseButton(1)) classicGestureActive = false;
                // In classic flight, inspection is available only while no weapon is drawn.
                if (inspectPressed && !weaponDrawn) TryProductInspection();
                if (IntentDown(ArenaInputIntentV01.ActivateInFocus)) TryProductInteraction();
                if (IntentDown(ArenaInputIntentV01.ReadySpell)) ToggleReadyOrDismissSpell();
                if (IntentDown(ArenaInputIntentV01.ActivateSelectedSpell)) CastSelectedSpell();
            }
            // Movement uses scaled deltaTime, while look above uses unscaled time. Jump is read as
            // a key-down edge.
            gameplayAdapter.Move(horizontal, vertical, false, Time.deltaTime,
                IntentDown(ArenaInputIntentV01.Jump), settings.SelectedMovementSpeedTier,
                temporaryArm);
        }

        /// <summary>
        /// Flips the interaction mode between steal and normal, and the status line reports the
        /// mode that results.
        /// </summary>
        private void ToggleStealMode()
        {
            if (game == null) return;
            var mode = game.Universal.Engines.InteractionMode.ToggleSteal();
            Status = mode == ArenaInteractionModeV01.Steal ? "STEAL MODE ACTIVE" : "STEAL MODE INACTIVE";
        }

        /// <summary>
        /// Runs one world interaction and opens the matching panel. Container takes priority over
        /// service, and service over dialogue.
        /// </summary>
        private void TryProductInteraction()
        {
            if (gameplayAdapter == null || PlayableController == null) return;
            // Any open container, service or dialogue is closed first, so the Active values
            // checked below come only from this interaction.
            PlayableController.CloseActiveContainer();
            PlayableController.CloseActiveService();
            PlayableController.CloseCitizenDialogue();
            bool steal = game?.Universal.Engines.InteractionMode.Mode == ArenaInteractionModeV01.Steal;
            // The transaction count is compared after a failed interaction, to tell a real
            // no-target miss from an action that completed without a panel.
            long interactionTransactionBefore = gameplayAdapter.InteractionTransactionCount;
            if (!gameplayAdapter.TryInteract(steal))
            {
                // A completed transaction may have no source panel.  Only an
                // unchanged no-target result presents the no-entrance answer.
                if (gameplayAdapter.InteractionTransactionCount == interactionTransactionBefore && MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.MapFamily.StartsWith("WILDERNESS", StringComparison.Ordinal) == true)
                {
                    Status = "NO INTERACTION TARGET IN REACH";
                    AddMessage("No entrance or object is within reach.");
                }
                return;
            }
            // A successful interaction with no container, service or dialogue opens no panel.
            if (PlayableController.ActiveContainer != null) TogglePanel("CONTAINER");
            else if (PlayableController.ActiveService is { } service)
            {
                ResetSourceServiceMenu(service);
                TogglePanel("SERVICE");
            }
            else if (PlayableController.ActiveCitizenDialogue.Length != 0) TogglePanel("DIALOGUE");
        }

        /// <summary>
        /// Shows a successful inspection's message in both the status line and the message log; a
        /// failed inspection changes neither.
        /// </summary>
        private void TryProductInspection()
        {
            if (gameplayAdapter == null || !gameplayAdapter.TryInspect()) return;
            Status = gameplayAdapter.LastInspectionMessage;
            AddMessage(gameplayAdapter.LastInspectionMessage);
        }
    }
}
