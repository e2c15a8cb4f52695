/*
 * Handles the shell's gameplay input: in-world movement, look, attack, interaction and steal
 * toggles, plus menu navigation and back keys, the original option hotkeys, world-map opening, the
 * dungeon death cinematic, and hiding development objects in production builds. DriveGameplayInput
 * runs the frame's in-world input and branches between the Keyboard/Controller paths and the
 * Classic pointer-and-gesture path, then sends the resulting strafe and forward values to
 * gameplayAdapter.Move. Menu helpers read Event.current and stamp sourceMenuNavigationFrame and
 * sourceMenuBackFrame so that at most one step or back press counts per frame.
 * BeginEarlyDungeonDeath sets the death state that DrawSourceEarlyDungeonDeath then draws each
 * frame until the media duration ends and the main menu reopens.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Builds the feedback text for an option hotkey. F2 reports the given cell coordinates, F3
        /// names the current damage notification mode, so it should be read after the mode has been
        /// cycled, F4 gives a fixed line, and any other key gives an empty string.
        /// </summary>
        public static string OriginalOptionFeedback(ArenaGameSettingsV01 options, KeyCode key, int cellX = 0, int cellY = 0)
        {
            return key switch
            {
                KeyCode.F2 => $"Your position is {cellX}, {cellY}.",
                KeyCode.F3 => options.DamageNotificationMode switch
                {
                    ArenaDamageNotificationModeV01.SevereRoll => "Severe roll.",
                    ArenaDamageNotificationModeV01.CrossHatch => "Cross hatch.",
                    _ => "Normal roll."
                },
                KeyCode.F4 => "Pixelation toggled.",
                _ => ""
            };
        }

        /// <summary>
        /// Flips or cycles one option for the N, F3, F4 or F8 key and returns true only when
        /// something changed. Keys that the availability check rejects, and keys with no case here
        /// such as F2, return false and leave the options unchanged.
        /// </summary>
        public static bool TryApplyOriginalOptionKey(ArenaGameSettingsV01 options, KeyCode key)
        {
            if (!OriginalOptionKeyAvailable(options, key)) return false;
            switch (key)
            {
                case KeyCode.N: options.ShowFrameRate = !options.ShowFrameRate; break;
                // Steps through the three notification modes and wraps around, so a mode value of
                // 2 becomes (2 + 1) % 3 = 0.
                case KeyCode.F3: options.DamageNotificationMode = (ArenaDamageNotificationModeV01)(((int)options.DamageNotificationMode + 1) % 3); break;
                case KeyCode.F4: options.PixelationEnabled = !options.PixelationEnabled; break;
                case KeyCode.F8: options.CompassVisible = !options.CompassVisible; break;
                default: return false;
            }
            return true;
        }

        private void CycleDamageNotificationMode()
        {
            // Advances the shell's own settings with the same wrap as the F3 hotkey: 0→1→2→0.
            settings.DamageNotificationMode = (ArenaDamageNotificationModeV01)(((int)settings.DamageNotificationMode + 1) % 3);
        }

        /// <summary>
        /// Any non-empty panel id counts as a panel that takes gameplay shortcuts, and an empty id
        /// leaves them to gameplay.
        /// </summary>
        public static bool SourcePanelOwnsGameplayShortcuts(string panelId) => !string.IsNullOrEmpty(panelId);

        /// <summary>
        /// Maps one GUI event to a menu step, where -1 moves up and +1 moves down. A scroll delta
        /// of 3 gives +1, -2 gives -1 and 0 gives 0. The arrow keys always navigate, but W and S
        /// are ignored while a text field owns input so that typing those letters does not move the
        /// selection.
        /// </summary>
        public static int SourceMenuNavigationDelta(
            EventType eventType,
            KeyCode keyCode,
            float scrollDeltaY,
            bool textEntryOwnsInput)
        {
            if (eventType == EventType.ScrollWheel)
                return scrollDeltaY > 0f ? 1 : scrollDeltaY < 0f ? -1 : 0;
            if (eventType != EventType.KeyDown)
                return 0;
            if (keyCode == KeyCode.UpArrow) return -1;
            if (keyCode == KeyCode.DownArrow) return 1;
            if (textEntryOwnsInput) return 0;
            return keyCode switch
            {
                KeyCode.W => -1,
                KeyCode.S => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Returns the menu step for the current GUI event and falls back to the forward/back and
        /// speed intents when the event gives no step and no text field is active. Only the first
        /// non-zero step in a frame is returned, because the frame stamp turns any later call in
        /// the same frame into 0. Key and scroll events are marked used so that other GUI code does
        /// not act on them again.
        /// </summary>
        private int ConsumeSourceMenuNavigation(bool textEntryOwnsInput = false)
        {
            var input = Event.current;
            int delta = SourceMenuNavigationDelta(input.type, input.keyCode, input.delta.y, textEntryOwnsInput);
            if (delta == 0 && !textEntryOwnsInput)
            {
                if (IntentDown(ArenaInputIntentV01.MoveForward) || IntentDown(ArenaInputIntentV01.MovementSpeedIncrease))
                    delta = -1;
                else if (IntentDown(ArenaInputIntentV01.MoveBackward) || IntentDown(ArenaInputIntentV01.MovementSpeedDecrease))
                    delta = 1;
            }
            if (delta == 0 || sourceMenuNavigationFrame == Time.frameCount)
                return 0;
            sourceMenuNavigationFrame = Time.frameCount;
            if (input.type is EventType.KeyDown or EventType.ScrollWheel)
                input.Use();
            return delta;
        }
        /// <summary>
        /// Reports a back press from either Escape or the MenuBack intent, at most once per frame.
        /// It plays the back sound before it stamps the frame, and it consumes only real key
        /// events.
        /// </summary>
        private bool ConsumeSourceMenuBack()
        {
            var input = Event.current;
            bool pressed = (input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape)
                || IntentDown(ArenaInputIntentV01.MenuBack);
            if (!pressed || sourceMenuBackFrame == Time.frameCount) return false;
            ProjectOriginalMenuAudio(ArenaInputIntentV01.MenuBack);
            sourceMenuBackFrame = Time.frameCount;
            if (input.type == EventType.KeyDown) input.Use();
            return true;
        }
        /// <summary>
        /// Collects four checks before it opens the world map: whether the loaded map's family
        /// permits travel (an unknown family is passed as an empty string), a nearby hostile, water
        /// contact, and the PLAYER_ON_BOAT route state compared case-insensitively with TRUE. A
        /// refused check shows its message and leaves the map closed. An accepted one clears the
        /// earlier selection and search, so the map always opens fresh.
        /// </summary>
        private void TryOpenWorldMap()
        {
            if (game is null) return;
            bool sourceMapPermitsTravel = ArenaWorldMapAccessRuntimeV02.SourceMapFamilyPermitsTravel(
                MapLoader?.CurrentGenerator?.LoadedPackage?.Identity.MapFamily ?? "");
            bool hostileNearby = PlayableController != null && PlayableController.HasHostileNearPlayer();
            bool playerInWater = gameplayAdapter?.WetBodyApplied == true;
            bool onBoat = game.Universal.Engines.ProductRouteStates.TryGetValue("PLAYER_ON_BOAT", out string? routeState)
                && string.Equals(routeState, "TRUE", StringComparison.OrdinalIgnoreCase);
            var access = ArenaWorldMapAccessRuntimeV02.Evaluate(new ArenaWorldMapAccessContextV02
            {
                SourceLocationPermitsTravel = sourceMapPermitsTravel,
                HostileNearby = hostileNearby,
                PlayerInWater = playerInWater,
                OnBoat = onBoat
            });
            if (!access.Allowed)
            {
                AddMessage(access.SourceMessage, ArenaPlayerMessageTypeV03.Default);
                return;
            }
            game.Universal.WorldMap.State = ArenaWorldMapStateV01.Open;
            game.Universal.WorldMap.SelectedProvinceId = "";
            game.Universal.WorldMap.SelectedLocationId = "";
            game.Universal.WorldMap.SearchText = "";
            game.Universal.WorldMap.SearchResultIndex = 0;
            // With no panel open, the map is opened as a toggled panel. Otherwise the open panel
            // is swapped for the map rather than stacked on it.
            if (activePanel.Length == 0) TogglePanel("WORLDMAP"); else SwitchSourcePanel("WORLDMAP");
        }

        /// <summary>
        /// Both flags stay false when there is no renderer or no pointer position. Otherwise each
        /// flag tests the pointer against its tab rectangle in the renderer's coordinates.
        /// </summary>
        private void MapTabHover(out bool localHovered, out bool worldHovered)
        {
            localHovered = worldHovered = false;
            if (vanilla is null || !vanilla.TryPointer(out Vector2Int pointer)) return;
            localHovered = ArenaClassicGameStartRendererV01.MapLocalTabRectangle.Contains(pointer);
            worldHovered = ArenaClassicGameStartRendererV01.MapWorldTabRectangle.Contains(pointer);
        }
        /// <summary>
        /// Starts the death sequence only once: it stops if the death panel is already up, the
        /// narrative cannot load, or the session refuses the death request. It then clears attack,
        /// gesture and viewmodel state so no swing carries into the cinematic, picks speech section
        /// 1402 on a bootstrap map and 1403 elsewhere, and throws when that section is missing. It
        /// also splits the name-filled text into subtitle pages, pauses the simulation, hides the
        /// cursor and starts voice and music.
        /// </summary>
        private void BeginEarlyDungeonDeath()
        {
            if (activePanel == "DEATH" || !TryEnsureQuestNarrative() || !session.RequestDeath(activeSessionId, activeCharacterId)) return;
            gameplayAdapter?.ResetForSessionBoundary();
            modernAttackSelection.Reset();
            modernAttackWeaponId = "";
            classicGestureActive = false;
            attackInputEdge.EnterBoundary(false);
            if (PlayableController != null)
            {
                PlayableController.SelectedAttackFamily = ArenaAttackFamilyV02.Block;
                PlayableController.Viewmodel?.Hide(PlayableController.State?.Player.EquippedWeaponId ?? "");
            }
            if (game is not null) game.Universal.FirstPerson.Action = ArenaFirstPersonActionV01.None;
            activePanel = "DEATH";
            deathStarted = Time.realtimeSinceStartup;
            deathReturningToMenu = false;
            bool bootstrap = MapLoader != null && MapLoader.IsBootstrapMap(MapLoader.CurrentMapId);
            deathSpeechSectionId = bootstrap ? "1402" : "1403";
            var deathSpeech = questNarrative?.SpeechRegistry.Section(deathSpeechSectionId)
                ?? throw new InvalidOperationException("DEATH_SPEECH_REGISTRY_REQUIRED");
            deathSourceName = deathSpeech.FilmSourceName;
            deathMediaDuration = deathSpeech.DecodedDurationSeconds;
            string deathText = bootstrap ? string.Join(" ", EarlyDungeonDeathTextPages) : LaterDungeonDeathText;
            string characterName = game?.CharacterName ?? draft?.Choice.Name ?? "Champion";
            deathText = deathText.Replace("{NAME}", characterName, StringComparison.Ordinal);
            // The renderer's own subtitle paging is used when it exists, and otherwise the text is
            // split into pages of 210 characters.
            deathTextPages = vanilla?.SourceCinematicSubtitlePages(deathText)
                ?? ArenaQuestNarrativeProductRuntimeV01.Paginate(deathText, 210);
            deathSubtitleCueDurations = deathSpeech.ResolveSubtitleCueDurations(deathTextPages.Count);
            ApplyProductSimulationPause(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Status = bootstrap ? "EARLY IMPERIAL DUNGEONS DEATH — RIA SILMANE" : "LATER DUNGEON DEATH — JAGAR THARN";
            ScheduleEarlyDungeonDeathVoice();
            originalAudio?.PlayCinematicMusic("ARENA-DEATH-SPEECH-" + deathSpeechSectionId, deathSpeech.MusicSourceName);
        }
        /// <summary>
        /// When a voice sequence was scheduled and has not failed, the voice clock drives the
        /// timing, so the subtitles follow the audio. Otherwise the real time since the death began
        /// is used, clamped to zero or more.
        /// </summary>
        private double DeathPresentationElapsedSeconds()
        {
            if (riaVoiceSequenceDurations.Length > 0
                && riaVoicePhase != SourceVoicePhase.Failed)
                return RiaPresentationElapsedSeconds();
            return Math.Max(0d, Time.realtimeSinceStartup - deathStarted);
        }

        /// <summary>
        /// Draws one frame of the death cinematic from the elapsed time and, once the elapsed time
        /// reaches the media duration, hands the session back to the main menu exactly once. The
        /// cinematic lookup uses Single, so there must be exactly one entry whose file name without
        /// extension matches deathSourceName, ignoring case.
        /// </summary>
        private void DrawSourceEarlyDungeonDeath()
        {
            if (vanilla is null) { return; }
            double elapsed = DeathPresentationElapsedSeconds();
            var source = questNarrative.Registry.Cinematics.Single(value =>
                string.Equals(Path.GetFileNameWithoutExtension(value.SourceName), deathSourceName, StringComparison.OrdinalIgnoreCase));
            float frameInterval = source.SourceFrameDelayMilliseconds / 1000f;
            // The film loops by frame delay. With a 100 ms delay the interval is 0.1 s, so 2.35 s
            // of elapsed time gives frame 23 modulo the decoded frame count.
            int frame = (int)Math.Floor(elapsed / frameInterval) % source.DecodedFrameCount;
            // Cue timings choose the page when they exist. Without them the duration is split
            // evenly: a 12 s duration over 3 pages gives 4 s per page, so 9 s selects page 2, and
            // the result is clamped to the last page.
            int page = deathSubtitleCueDurations.Count > 0
                ? ArenaOriginalSpeechSectionDefinitionV01.CueIndexAt(deathSubtitleCueDurations, elapsed)
                : Mathf.Clamp((int)Math.Floor(elapsed / Math.Max(deathMediaDuration / Math.Max(1, deathTextPages.Count), 0.001)), 0, Math.Max(0, deathTextPages.Count - 1));
            // Fades over the last 0.75 s. With a 10 s duration, 9.625 s gives (9.625 − 9.25) /
            // 0.75 = 0.5.
            float fade = elapsed <= deathMediaDuration - 0.75
                ? 0f
                : Mathf.Clamp01((float)((elapsed - (deathMediaDuration - 0.75)) / 0.75));
            // The accent colour depends only on which speech section was chosen when the death
            // began.
            var accent = deathSpeechSectionId == "1402"
                ? new Color32(105, 174, 207, 255)
                : new Color32(207, 105, 105, 255);
            vanilla.ComposeSourceDeath(deathSourceName, frame, deathTextPages[page], accent, fade);
            vanilla.PresentCinematic();
            // The deathReturningToMenu flag stays set even when the session refuses the
            // completion, so a rejected completion is not retried on later frames.
            if (!deathReturningToMenu && elapsed >= deathMediaDuration)
            {
                deathReturningToMenu = true;
                StopRiaVoice();
                if (!session.TryConsumeCinematic(
                    activeSessionId,
                    activeCharacterId,
                    ArenaGameStartCinematicActionV01.ReturnToMainMenuAfterDeath))
                {
                    Status = "STALE DEATH COMPLETION REJECTED";
                    return;
                }
                activePanel = "";
                if (PlayableController != null) { PlayableController.enabled = false; }
                game = null;
                draft = null;
                OpenMainMenu();
            }
        }
        /// <summary>
        /// Only in the production profile, switches off every dev-room navigation button and target
        /// and every TextMesh label, whatever its name, including inactive objects. It also turns
        /// off objects named with the title importer prefix and renderers, colliders and canvases
        /// whose names match the development markers, then hides both guides.
        /// </summary>
        private void DisableProductionDevelopmentObjects()
        {
            static bool DevelopmentSurface(string name)
            {
                // Names are matched after spaces become underscores and letters are upper-cased,
                // so "Dev Room Portal A" becomes DEV_ROOM_PORTAL_A and matches.
                string identity = name.Replace(" ", "_", StringComparison.Ordinal).ToUpperInvariant();
                return identity.Contains("DEV_ROOM_PORTAL", StringComparison.Ordinal)
                    || identity.Contains("DEVELOPMENT_PORTAL", StringComparison.Ordinal)
                    || identity.Contains("CURRENT_LEVEL", StringComparison.Ordinal)
                    || identity.Contains("LEVEL_INFORMATION", StringComparison.Ordinal)
                    || identity.Contains("LEVEL_INFO", StringComparison.Ordinal)
                    || identity.Contains("HUD__NAVIGATION", StringComparison.Ordinal);
            }
            if (!ProductionProfile) { return; }
            foreach (DevRoomUiNavigationButton button in FindObjectsByType<DevRoomUiNavigationButton>(FindObjectsInactive.Include, FindObjectsSortMode.None)) button.gameObject.SetActive(false);
            foreach (DevRoomNavigationTarget target in FindObjectsByType<DevRoomNavigationTarget>(FindObjectsInactive.Include, FindObjectsSortMode.None)) target.gameObject.SetActive(false);
            foreach (TextMesh label in FindObjectsByType<TextMesh>(FindObjectsInactive.Include, FindObjectsSortMode.None)) label.gameObject.SetActive(false);
            foreach (Transform transform in FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (transform.gameObject.name.Replace(" ", "_", StringComparison.Ordinal).ToUpperInvariant().StartsWith("TITLE__STARTING_DUNGEON_IMPORTER", StringComparison.Ordinal)) transform.gameObject.SetActive(false);
            foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (DevelopmentSurface(renderer.gameObject.name)) renderer.gameObject.SetActive(false);
            foreach (Collider collider in FindObjectsByType<Collider>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (DevelopmentSurface(collider.gameObject.name)) collider.gameObject.SetActive(false);
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (DevelopmentSurface(canvas.gameObject.name)) canvas.gameObject.SetActive(false);
            DevelopmentGuideVisible = false;
            ReviewGuideAvailable = false;
        }
        /// <summary>
        /// Runs one frame of in-world input, and only when the controllers, adapter and game exist,
        /// the playable controller is enabled, and the input policy allows both camera and world
        /// interaction. Every path that passes the interaction-cursor check ends with a single Move
        /// call that uses the strafe and forward values built here.
        /// </summary>
        private void DriveGameplayInput()
        {
            if (PlayableController == null || OperatorController == null || gameplayAdapter == null || game == null || !PlayableController.enabled)
                return;
            ArenaGameplayInputPolicyV03 gameplayInput = ArenaGameplayInputStateMachineV03.Policy(gameplayInputState);
            if (!gameplayInput.CameraInput || !gameplayInput.WorldInteraction)
                return;
            // In Keyboard and Controller profiles the interaction-cursor intent toggles the free
            // cursor and ends the frame's input, so nothing moves on the toggle frame. A
            // controller places its virtual pointer at a fixed start point, and classicInput is
            // told whether a mouse button is already held so that the held press is not read as a
            // new click.
            if (settings.ControlProfile is ArenaControlProfileV01.Keyboard or ArenaControlProfileV01.Controller
                && IntentDown(ArenaInputIntentV01.InteractionCursor))
            {
                interactionCursorGame = game;
                interactionCursorEnabled = !interactionCursorEnabled;
                classicDirectionalArrowFrame = -1;
                if (interactionCursorEnabled && settings.ControlProfile == ArenaControlProfileV01.Controller)
                {
                    controllerVirtualPointer = new Vector2(160f, 170f);
                    controllerVirtualPointerInitialized = true;
                    controllerVirtualPointerActive = true;
                }
                ApplyProductSimulationPause(false);
                classicInput.EnterState(Input.GetMouseButton(0) || Input.GetMouseButton(1));
                return;
            }
            bool independentInteractionCursor = ModernInteractionCursorActive;
            if (settings.ControlProfile != ArenaControlProfileV01.Classic)
                classicDirectionalArrowFrame = -1;
            float forward = 0f;
            float strafe = 0f;
            float wetTurnMultiplier = ArenaWaterPlayerAuthorityV01.AnalogTurnMultiplier(game.Rpg.RaceId, game.Dungeon.Player.Wet);
            float wetClassicTurnMultiplier = ArenaWaterPlayerAuthorityV01.ClassicTurnMultiplier(game.Rpg.RaceId, game.Dungeon.Player.Wet);
            // menuBrowse is true when the pointer is over the gameplay HUD and either the classic
            // HUD is usable or the free cursor is active. It holds back look, attack and world
            // clicks so that HUD clicks do not also act in the world.
            bool menuBrowse = (ArenaGameplayHudInputRuntimeV01.CanUseClassicHud(
                settings.HudProfile, settings.ControlProfile, activePanel.Length != 0, activeRestSequence is not null,
                gameplayInput, ModernInteractionCursorActive) || independentInteractionCursor)
                && PointerOverGameplayHud();
            // Each change of speed tier is saved at once, so it lasts between runs.
            if (IntentDown(ArenaInputIntentV01.MovementSpeedIncrease)) { settings.SelectedMovementSpeedTier = ArenaMovementSpeedTierRuntimeV01.Increase(settings.SelectedMovementSpeedTier, settings.InvertMovementSpeedWheel); SavePersistentControlSettings(); }
            if (IntentDown(ArenaInputIntentV01.MovementSpeedDecrease)) { settings.SelectedMovementSpeedTier = ArenaMovementSpeedTierRuntimeV01.Decrease(settings.SelectedMovementSpeedTier, settings.InvertMovementSpeedWheel); SavePersistentControlSettings(); }
            if (IntentDown(ArenaInputIntentV01.SourceStealToggle)) ToggleStealMode();
            bool walkOverride = IntentHeld(ArenaInputIntentV01.WalkOverride);
            if (settings.ControlProfile != ArenaControlProfileV01.Classic)
            {
                // Analog strengths subtract and are clamped, so a forward strength of 1 with a
                // backward strength of 0.4 gives 0.6.
                forward = Mathf.Clamp(IntentStrength(ArenaInputIntentV01.MoveForward) - IntentStrength(ArenaInputIntentV01.MoveBackward), -1f, 1f);
                strafe = Mathf.Clamp(IntentStrength(ArenaInputIntentV01.StrafeRight) - IntentStrength(ArenaInputIntentV01.StrafeLeft), -1f, 1f);
                if (!menuBrowse && !independentInteractionCursor)
                {
                    OperatorController.ApplyMouseLook(
                        IntentAxis(ArenaInputIntentV01.HorizontalLook) * settings.MouseSensitivity / 2f * wetTurnMultiplier,
                        IntentAxis(ArenaInputIntentV01.VerticalLook) * settings.MouseSensitivity / 2f * (settings.InvertMouseY ? -1f : 1f) * wetTurnMultiplier);
                    // Controller look is scaled by frame time against 60 fps, so the turn rate
                    // holds across frame rates. At 30 fps, 0.0333 s × 60 ≈ 2, and the scale is
                    // capped at 3 to limit jumps after long frames.
                    float controllerFrameScale = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0f, 3f);
                    if (IntentHasBinding(ArenaInputIntentV01.ControllerLook, "RightStick"))
                    {
                        Vector2 controllerLook = ReadControllerLookAxes();
                        OperatorController.ApplyMouseLook(
                            controllerLook.x * settings.ControllerSensitivity * controllerFrameScale * wetTurnMultiplier,
                            controllerLook.y * settings.ControllerSensitivity * controllerFrameScale * (settings.InvertMouseY ? -1f : 1f) * wetTurnMultiplier);
                    }
                }
                if (independentInteractionCursor)
                {
                    ArenaGameplayPresentationGeometryV01 presentation = GameplayPresentation();
                    ArenaViewportRectangleV01 worldView = presentation.WorldRect;
                    // The virtual pointer's client position has y measured from the top, so it is
                    // flipped into Input.mousePosition's bottom-up form. The world-view test below
                    // flips it back.
                    Vector2 cursor = vanilla != null && vanilla.VirtualPointerActive && vanilla.TryVirtualPointerClientPosition(presentation, out Vector2 virtualCursor)
                        ? new Vector2(virtualCursor.x, Screen.height - virtualCursor.y)
                        : Input.mousePosition;
                    if (!menuBrowse && new Rect(worldView.X, worldView.Y, worldView.Width, worldView.Height)
                        .Contains(new Vector2(cursor.x, Screen.height - cursor.y)))
                    {
                        bool interactPressed = IntentDown(ArenaInputIntentV01.Interact);
                        bool inspectPressed = IntentDown(ArenaInputIntentV01.Inspect);
                        // A mouse click counts as interact (left) or inspect (right) only when
                        // classicInput accepts the pointer-down. Key-bound intents still work on
                        // their own.
                        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
                        {
                            if (classicInput.TryConsumePointerDown())
                            {
                                interactPressed |= Input.GetMouseButtonDown(0);
                                inspectPressed |= Input.GetMouseButtonDown(1);
                            }
                        }
                        if (interactPressed) TryProductInteraction(cursor);
                        else if (inspectPressed) TryProductInspection(cursor);
                    }
                }
                else
                {
                    // While over the HUD with a mouse-bound attack held, the hybrid attack is
                    // skipped so that clicking HUD buttons does not swing the weapon.
                    bool configuredModernMouseAttack = menuBrowse
                        && settings.Rebindings.BindingsFor(settings.ControlProfile, ArenaInputIntentV01.Attack).Values.Any(binding =>
                            binding.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase) && BindingHeld(binding));
                    if (!configuredModernMouseAttack)
                        TryBeginHybridAttack(strafe, forward);
                    if (IntentDown(ArenaInputIntentV01.Cast)) CastSelectedSpell();
                    if (IntentDown(ArenaInputIntentV01.Interact)) TryProductInteraction();
                    if (IntentDown(ArenaInputIntentV01.Inspect)) TryProductInspection();
                }
                if (IntentDown(ArenaInputIntentV01.ReadyOrPrimarySpeech))
                    ToggleReadyOrDismissSpell();
            }
            else if (settings.ControlProfile == ArenaControlProfileV01.Classic)
            {
                ArenaGameplayPresentationGeometryV01 presentation = GameplayPresentation();
                // The weapon counts as ready in every state but sheathed, and that choice decides
                // whether the left button steers or attacks.
                bool weaponReady = PlayableController is null || PlayableController.State.Player.WeaponState != ArenaWeaponState.Sheathed;
                int attackMouseButton = ArenaInputIntentRuntimeV01.ClassicAttackMouseButton(
                    settings.Rebindings.BindingsFor(ArenaControlProfileV01.Classic, ArenaInputIntentV01.Attack).Values);
                bool mousePressed = Input.GetMouseButtonDown(attackMouseButton);
                bool mouseHeld = Input.GetMouseButton(attackMouseButton);
                // The pointer y is flipped to a top-down origin. The flag passes a held left
                // button as steering input when the weapon is sheathed or the attack is bound to
                // another button.
                ArenaClassicDirectionalInputV01 directional = ArenaClassicDirectionalInputRuntimeV01.Resolve(
                    presentation, Input.mousePosition.x, Screen.height - Input.mousePosition.y,
                    Input.GetMouseButton(0) && (!weaponReady || attackMouseButton != 0));
                classicDirectionalArrowFrame = directional.ArrowFrame;
                // Arrow frame 4 with a fresh left click, outside the HUD, triggers an interaction.
                if (!menuBrowse && directional.ArrowFrame == 4
                    && Input.GetMouseButtonDown(0))
                {
                    TryProductInteraction();
                }
                bool strafeModifier = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                // Pointer steering overrides the keys. Turning is 1.5 per 60 fps frame, scaled by
                // frame time and by the water turn factor.
                if (directional.PointerHasPriority)
                {
                    strafe = directional.Horizontal;
                    forward = directional.Vertical;
                    float continuousTurn = directional.Turn;
                    if (Mathf.Abs(continuousTurn) > 0.0001f)
                    {
                        float turnFrameScale = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0f, 3f);
                        OperatorController.ApplyMouseLook(continuousTurn * 1.5f * turnFrameScale * wetClassicTurnMultiplier, 0f);
                    }
                }
                else
                {
                forward = (IntentHeld(ArenaInputIntentV01.MoveForward) ? 1f : 0f) - (IntentHeld(ArenaInputIntentV01.MoveBackward) ? 1f : 0f);
                // Holding Alt or a strafe key makes the side keys strafe. Without them the turn
                // keys rotate the view.
                if (strafeModifier || IntentHeld(ArenaInputIntentV01.StrafeLeft) || IntentHeld(ArenaInputIntentV01.StrafeRight))
                {
                    strafe = (IntentHeld(ArenaInputIntentV01.StrafeRight) ? 1f : 0f) - (IntentHeld(ArenaInputIntentV01.StrafeLeft) ? 1f : 0f);
                }
                else
                {
                    float continuousTurn = (IntentHeld(ArenaInputIntentV01.TurnRight) ? 1f : 0f) - (IntentHeld(ArenaInputIntentV01.TurnLeft) ? 1f : 0f);
                    if (Mathf.Abs(continuousTurn) > 0.0001f)
                    {
                        float turnFrameScale = Mathf.Clamp(Time.unscaledDeltaTime * 60f, 0f, 3f);
                        OperatorController.ApplyMouseLook(continuousTurn * 1.5f * turnFrameScale * wetClassicTurnMultiplier, 0f);
                    }
                }
                }
                bool classicInspectPressed = IntentDown(ArenaInputIntentV01.Inspect);
                // A gesture starts on a fresh attack-button press with the weapon ready. While the
                // button stays held, each frame's mouse movement is tested for an attack
                // direction.
                if (!menuBrowse && mousePressed && weaponReady)
                {
                    classicGestureActive = true;
                    classicGestureLastPosition = Input.mousePosition;
                }
                if (classicGestureActive && mouseHeld)
                {
                    Vector2 now = Input.mousePosition;
                    Vector2 frameDelta = now - classicGestureLastPosition;
                    classicGestureLastPosition = now;
                    if (ArenaInputIntentRuntimeV01.TryClassicAttackFamilyFromFrameDelta(
                        frameDelta.x, frameDelta.y, Screen.width, Screen.height, out ArenaAttackFamilyV02 family))
                    {
                        BeginExplicitPlayerAttack(family);
                    }
                }
                // A key-bound attack fires only on frames without a mouse attack press, so one
                // press cannot start two attacks.
                if (!menuBrowse && !mousePressed && IntentDown(ArenaInputIntentV01.Attack))
                    TryBeginPlayerAttack(0f, 0f);
                if (!mouseHeld)
                    classicGestureActive = false;
                // Classic inspect works only with the weapon sheathed.
                if (classicInspectPressed && !weaponReady)
                    TryProductInspection();
                if (IntentDown(ArenaInputIntentV01.Interact)) TryProductInteraction();
                if (IntentDown(ArenaInputIntentV01.ReadyOrPrimarySpeech)) ToggleReadyOrDismissSpell();
                if (IntentDown(ArenaInputIntentV01.Cast)) CastSelectedSpell();
            }
            // Movement uses scaled Time.deltaTime, while look scaling above uses unscaled time, so
            // pausing stops movement but not the frame-scale factor.
            gameplayAdapter.Move(
                strafe,
                forward,
                false,
                Time.deltaTime,
                IntentDown(ArenaInputIntentV01.Jump),
                settings.SelectedMovementSpeedTier,
                walkOverride);
        }
        /// <summary>
        /// The status line shows the mode returned by the toggle, not a value computed here.
        /// </summary>
        private void ToggleStealMode()
        {
            if (game is null) return;
            var mode = game.Universal.Engines.InteractionMode.ToggleSteal();
            Status = mode == ArenaInteractionModeV01.Steal ? "STEAL MODE ACTIVE" : "STEAL MODE INACTIVE";
        }
    }
}
