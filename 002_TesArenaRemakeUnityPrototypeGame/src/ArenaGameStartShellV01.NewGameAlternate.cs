/*
 * Runs the game-start shell's new-game lifecycle: it returns to the main menu, tears down the
 * previous session, builds a character-creation draft, commits the draft into a game state and
 * starts the prison-vision cinematic. ResetTransientForNewSession is the shared session boundary.
 * It unloads the current map with the outgoing game's world runtime, opens a new session and
 * character id, clears per-session UI, rest, automap and audio fields, and leaves simulation
 * paused. Panel toggles and the development atlas review both go through
 * ApplyProductSimulationPause, which turns a pause flag into an input state and a cursor policy.
 * Voice sequences are validated and stored in shared riaVoice fields, then each clip is prepared
 * either by an asynchronous provider or by a synchronous resource load, with a ready clip, a
 * pending task or a failure recorded for its index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Stops any pending early bootstrap and the direct cinematic before switching screens,
        /// hides the viewmodel and clears the modern attack choice. It then enters the main-menu
        /// state with UI input on and an unlocked, hidden cursor.
        /// </summary>
        private void OpenMainMenu()
        {
            CancelEarlyDirectBootstrapV01("RETURNED_TO_MAIN_MENU");
            CancelDirectCinematicV07();
            if (PlayableController != null && PlayableController.Viewmodel != null)
            {
                PlayableController.Viewmodel.Hide();
            }
            modernAttackSelection.Reset();
            modernAttackWeaponId = "";
            SetClassicState(ArenaGameStartScreenV01.MainMenu, "VANILLA MAIN MENU");
            if (OperatorController != null)
            {
                OperatorController.SetUiInputMode(true);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
        }
        /// <summary>
        /// Starts a fresh character-creation session. Nothing changes unless the registry is loaded
        /// and exactly 40 questions and 66 class vectors are present; otherwise only Status reports
        /// loadoutBlocker. When a game or map is already live, the request is traced as a hot
        /// replacement before the old session is torn down.
        /// </summary>
        private void BeginNewGame()
        {
            if (registry == null || questions.Count != 40 || classVectors.Count != 66)
            {
                Status = "NEW GAME UNAVAILABLE: " + loadoutBlocker;
                return;
            }
            // True if any game, active dungeon screen, loaded world map id or loader map id
            // exists; see IsHotNewGameRequest.
            bool hotReplacement = IsHotNewGameRequest();
            BeginLifecycleTrace(hotReplacement);
            if (hotReplacement)
            {
                EmitLifecycleTrace("HOT_NEW_GAME_REQUESTED");
            }
            // Passing false clears game and draft. This also nulls characterCreationSessionRng, so
            // the factory call must come after this reset, not before.
            ResetTransientForNewSession(false);
            characterCreationSessionRng = characterCreationSessionRngFactory();
            if (characterCreationSessionRng == null)
            {
                // A null generator from the factory is a hard error rather than a silent fallback,
                // because the draft is built from it.
                throw new InvalidOperationException("CHARACTER_CREATION_SESSION_RNG_REQUIRED");
            }
            draft = ArenaCharacterCreationRuntimeV01.New(characterCreationSessionRng);
            // -1 means no race chosen yet. raceHoverId and raceDialogFrozenId below use the same
            // sentinel so no race is highlighted or frozen when creation opens.
            draft.Choice.RaceId = -1;
            draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(
                0,
                false,
                0);
            raceHoverId = -1;
            raceDialogFrozenId = -1;
            raceFlow.Reset();
            // Creation continues behind the NewGameStory cinematic owner instead of opening a
            // creation screen directly here.
            BeginDirectCinematicSequenceV07(
                ArenaDirectCinematicSequenceOwnerV07.NewGameStory,
                "SCROLL",
                "NEW GAME CINEMATIC PREPARING");
        }
        /// <summary>
        /// Builds a candidate RPG state from the current draft through the runtime generator and
        /// throws if no draft exists. The reroll flag only picks the trace event name. The
        /// transaction id has the form CREATION:&lt;activeCharacterId&gt;:&lt;n&gt;; for example,
        /// with the sequence at 4 and the id C1, the id is CREATION:C1:5. The increment is
        /// unchecked, so it wraps instead of throwing when the counter overflows.
        /// </summary>
        private ArenaGlobalRpgStateV01 GenerateCharacterCreationCandidate(
            bool reroll,
            string sourceMethod)
        {
            if (draft == null)
            {
                throw new InvalidOperationException(
                    "Character creation draft is unavailable.");
            }
            ArenaGlobalRpgStateV01 state =
                ArenaCharacterCreationRuntimeV01.GenerateCandidate(
                    registry,
                    draft);
            EmitAttributeTrace(
                reroll
                    ? "CHARACTER_CREATION_REROLLED"
                    : "CHARACTER_CREATION_INITIAL_GENERATED",
                sourceMethod,
                "CREATION:" + activeCharacterId + ":" + unchecked(
                    ++attributeTraceTransactionSequence));
            return state;
        }
        /// <summary>
        /// Applies one attribute delta to the draft through the allocation transaction. It returns
        /// false, with no trace, when there is no draft or the transaction rejects the change.
        /// Rejected deltas therefore use no sequence number; only applied changes emit
        /// CHARACTER_CREATION_ALLOCATION_CHANGED.
        /// </summary>
        private bool ApplyCharacterCreationAttribute(
            ArenaAttributeIdV01 attributeId,
            int delta,
            string sourceMethod)
        {
            if (draft == null)
            {
                return false;
            }
            bool applied = ArenaAttributeAllocationTransactionV02.Apply(
                registry,
                draft,
                attributeId,
                delta);
            if (applied)
            {
                EmitAttributeTrace(
                    "CHARACTER_CREATION_ALLOCATION_CHANGED",
                    sourceMethod,
                    "CREATION-ALLOCATION:" + activeCharacterId + ":" +
                    unchecked(++attributeTraceTransactionSequence));
            }
            return applied;
        }
        /// <summary>
        /// Turns the draft into the new game state using the registry, loadouts and settings. The
        /// accept-requested and committed traces share one transaction id. If Commit throws, the
        /// request trace has already been emitted, but game is unchanged and the quest narrative is
        /// not rebound.
        /// </summary>
        private ArenaNewGameStateV01 CommitCharacterCreation(string sourceMethod)
        {
            if (draft == null)
            {
                throw new InvalidOperationException(
                    "Character creation draft is unavailable.");
            }
            string transaction = "CREATION-ACCEPT:" + activeCharacterId +
                ":" + unchecked(++attributeTraceTransactionSequence);
            EmitAttributeTrace(
                "CHARACTER_CREATION_ACCEPT_REQUESTED",
                sourceMethod,
                transaction);
            ArenaNewGameStateV01 committed =
                ArenaNewGameLoadoutResolverV01.Commit(
                    draft,
                    registry,
                    loadouts,
                    settings);
            // game is assigned before the narrative binds, so the narrative receives the same
            // committed instance the shell now holds.
            game = committed;
            if (questNarrative != null)
            {
                questNarrative.Bind(committed);
            }
            EmitAttributeTrace(
                "CHARACTER_CREATION_COMMITTED",
                sourceMethod,
                transaction);
            return committed;
        }
        private void EmitAttributeTrace(
            string eventId,
            string sourceMethod,
            string transactionIdentity,
            ArenaLevelUpAllocationStateV01 pendingOverride = null,
            ArenaGlobalRpgStateV01 rendererViewModelSource = null)
        {
        }
        /// <summary>
        /// Any one of four signals counts as a running session: a game object, the dungeon screen,
        /// a loaded world map id, or a current map id reported by the loader.
        /// </summary>
        private bool IsHotNewGameRequest()
        {
            return game != null ||
                ScreenState == ArenaGameStartScreenV01.ImperialDungeonsActive ||
                !string.IsNullOrWhiteSpace(loadedWorldMapId) ||
                (MapLoader != null && !string.IsNullOrWhiteSpace(
                    MapLoader.CurrentMapId));
        }
        private void BeginLifecycleTrace(bool hotSession)
        {
        }
        private void EmitLifecycleTrace(string eventId, Exception error = null)
        {
        }
        private void CompleteLifecycleTrace()
        {
            EmitLifecycleTrace("GAMEPLAY_ENTERED");
        }
        /// <summary>
        /// Ends the current session and opens a new one. Order matters. The adapter is reset, voice
        /// stopped, bootstrap cancelled and coroutines stopped first. The map is then unloaded
        /// using the outgoing game's world runtime, which is why game is cleared only near the end.
        /// Finally the session is reopened and per-session fields return to defaults. With
        /// loadExistingCharacter true, game and draft survive for the loaded-game path.
        /// </summary>
        private void ResetTransientForNewSession(bool loadExistingCharacter)
        {
            EmitLifecycleTrace("WORLD_UNLOAD_STARTED");
            if (gameplayAdapter != null)
            {
                gameplayAdapter.ResetForSessionBoundary();
            }
            StopRiaVoice();
            CancelEarlyDirectBootstrapV01("SESSION_REPLACED");
            // Stops every coroutine on this MonoBehaviour, including an ActivateDungeon run
            // started by EnterGameplay for the old session.
            StopAllCoroutines();
            ResetWildernessWindowPreparationForSession();
            if (game != null && MapLoader != null)
            {
                MapLoader.UnloadCurrent(game.Universal.WorldRuntime, true);
            }
            EmitLifecycleTrace("WORLD_UNLOAD_COMPLETED");
            loadedWorldMapId = "";
            deferredQuestTravelLocationId = "";
            activeQuestSpeechSequenceIndex = -1;
            characterCreationSessionRng = null;
            // The session object issues the new session id, and the character id is read from it
            // right afterwards, so both refer to the same session boundary.
            activeSessionId = loadExistingCharacter
                ? session.BeginLoadedGameSession()
                : session.BeginNewCharacterSession();
            activeCharacterId = session.CharacterGenerationId;
            mapLoadGeneration = 0L;
            transitionInProgress = false;
            loadingOperationMessage = "";
            pendingTravelArrivalMessages = null;
            acceptedTransitionSequence = 0L;
            // The adapter was reset at the top of this method; here the reference is dropped so
            // the next session creates or binds its own.
            gameplayAdapter = null;
            gameplayInputState = ArenaGameplayInputStateV03.Loading;
              atlasReviewInterfaceOpen = false;
              if (atlasReview != null) { atlasReview.CloseForSessionBoundary(); }
            activePanel = "";
            scroll = Vector2.zero;
            directClassFirstVisible = 0;
            directClassSelected = -1;
            activeAttributeIndex = 0;
            overwritePending = false;
            mainMenuLoadVisible = false;
            settingsReturnToGameplay = false;
            rebindingIntent = null;
            deathStarted = 0f;
            deathReturningToMenu = false;
            classicGestureActive = false;
            classicGestureLastPosition = Vector2.zero;
            classicDialogClosing = false;
            classicDialogCloseStarted = 0f;
            // DebugOpening serves as the neutral pending state, with an empty status, so no
            // classic transition from the old session is left queued.
            pendingClassicState = ArenaGameStartScreenV01.DebugOpening;
            pendingClassicStatus = "";
            raceConfirmationPending = false;
            raceDescriptionPending = false;
            attributePressedIndex = -1;
            attributePressedUntil = 0f;
            pausePressedUntil = 0f;
            selectedInventoryRow = 0;
            selectedItemInformation = "";
            pendingServicePurchaseEntry = null;
            pendingServicePurchaseNegotiationId = "";
            pendingServicePurchasePrice = null;
            pendingServicePurchaseAccept = true;
            ResetSourceSpellmaker();
            // Rest defaults go back to 8 hours on the first option, with no typed duration and no
            // running rest sequence.
            restHours = 8;
            selectedRestOption = 0;
            restDurationEntryActive = false;
            restDurationEntry = "";
            restElapsedMessage = "";
            restElapsedMessageExpiresAt = 0f;
            activeRestSequence = null;
            restPresentationCycle = 0;
            restNextPresentationAt = 0f;
            journalPageIndex = 0;
            messages.Clear();
            messageExpiry.Clear();
            messageEvents.ResetForSession();
            hudMessageScrollOffset = 0;
            modernAttackSelection.Reset();
            modernAttackWeaponId = "";
            messageEventSequence = 0L;
            statusTransactionSequence = 0L;
            lastPlayableStatus = "";
            hudTooltip = "";
            currentAutomapPackage = null;
            currentAutomapProjection = null;
            currentAutomapPackageMapId = "";
            // A new latch object, rather than a reset, so unsupported-automap warnings can fire
            // again in the new session.
            automapUnsupportedWarningLatch = new ArenaAutomapUnsupportedWarningLatchV02();
            automapAnnotationEntryActive = false;
            automapAnnotationEntry = "";
            automapAnnotationCell = new Vector2Int(-1, -1);
            selectedAutomapAnnotationId = "";
            descriptiveTextQueue.Clear();
            descriptiveTextPageQueue.Clear();
            activeDescriptiveText = "";
            activeDescriptiveTextExpiresAt = 0f;
            lastDescriptiveTextCell = "";
            ResetDescriptiveRiddle();
            if (questNarrative != null)
            {
                questNarrative.Unbind();
            }
            if (originalAudio != null) { originalAudio.ResetTransient(); }
            originalPregameAudioCueIdentity = "";
            originalAudioDiagnosticLatches.Clear();
            originalAudioActorStates.Clear();
            originalAudioActiveActorIds.Clear();
            originalAudioStaleActorIds.Clear();
            originalAudioActorMapIdentity = "";
            originalAudioSoundTableMapId = "";
            originalAudioSoundTableLevelId = "";
            originalAudioContextMapId = "";
            originalAudioContextMapFamily = "";
            originalAudioContextDisplayName = "";
            originalAudioContextLocationId = "";
            // The context, clock and cell fields use MinValue sentinels rather than zero, since
            // zero is a plausible world minute, weather value or cell coordinate.
            originalAudioContextWorldMinutes = long.MinValue;
            originalAudioContextWeather = int.MinValue;
            originalAudioContextHostile = false;
            originalAudioContextPanel = "";
            originalAudioClockProjection = null;
            originalAudioClockLocationId = "";
            originalAudioClockWorldMinutes = long.MinValue;
            originalAudioCellMapId = "";
            originalAudioCellLevelId = "";
            originalAudioCellX = int.MinValue;
            originalAudioCellY = int.MinValue;
            // Only a new-character session drops the game and draft; a loaded game keeps them
            // across this reset.
            if (!loadExistingCharacter)
            {
                game = null;
                draft = null;
            }
            // The controller is frozen, disabled, set back to unarmed and has its viewmodel
            // hidden, so no gameplay frame runs until gameplay is entered again.
            if (PlayableController != null)
            {
                PlayableController.SetSimulationFrozen(true);
                PlayableController.enabled = false;
                PlayableController.SelectedAttackFamily = TesArenaRemake.Foundation.PlayableRuntime.ArenaAttackFamilyV02.Unarmed;
                PlayableController.Viewmodel?.Hide();
            }
            DisableProductionDevelopmentObjects();
            // Pausing here also sets the MenuPaused input state and the matching cursor policy.
            ApplyProductSimulationPause(true);
            // Classic input is re-seeded with the left mouse button's current state, so a press
            // held across the session boundary is not read as a new click.
            classicInput.EnterState(Input.GetMouseButton(0));
            attackInputEdge.EnterBoundary(AttackInputHeld());
        }
        /// <summary>
        /// Opens a panel, or closes it when the same name is toggled again. Each scene flag is true
        /// if REST, JOURNAL or AUTOMAP is either the panel being left or the one being entered. For
        /// example, with JOURNAL active and REST requested, the journal page and the rest selection
        /// are both reset. Simulation is paused whenever any panel remains open.
        /// </summary>
        private void TogglePanel(string panel)
        {
            bool restScene = string.Equals(
                activePanel,
                "REST",
                StringComparison.Ordinal) || string.Equals(
                    panel,
                    "REST",
                    StringComparison.Ordinal);
            bool journalScene = string.Equals(
                activePanel,
                "JOURNAL",
                StringComparison.Ordinal) || string.Equals(
                    panel,
                    "JOURNAL",
                    StringComparison.Ordinal);
            bool automapScene = string.Equals(
                activePanel,
                "AUTOMAP",
                StringComparison.Ordinal) || string.Equals(
                    panel,
                    "AUTOMAP",
                    StringComparison.Ordinal);
            // Toggling the active panel yields an empty name, which unpauses below because the
            // length is 0.
            activePanel = activePanel == panel ? "" : panel;
            selectedInventoryRow = 0;
            ResetSourceDialoguePresentation();
            if (restScene)
            {
                selectedRestOption = 0;
                restDurationEntryActive = false;
                restDurationEntry = "";
            }
            if (journalScene)
            {
                journalPageIndex = 0;
            }
            if (automapScene)
            {
                CancelAutomapAnnotation(true);
            }
            classicInput.EnterState(Input.GetMouseButton(0));
            attackInputEdge.EnterBoundary(AttackInputHeld());
            bool paused = activePanel.Length > 0;
            ApplyProductSimulationPause(paused);
        }
        /// <summary>
        /// Maps the pause flag to an input state: MenuPaused when paused, otherwise ModernFree or
        /// ClassicWalking depending on the control profile. The state machine's policy for that
        /// state decides whether the cursor is captured. The operator controller applies that
        /// choice when present; otherwise the lock mode is set directly.
        /// </summary>
        public void ApplyProductSimulationPause(bool paused)
        {
            if (PlayableController != null)
            {
                PlayableController.SetSimulationFrozen(paused);
            }
            gameplayInputState = paused
                ? ArenaGameplayInputStateV03.MenuPaused
                : settings.ControlProfile == ArenaControlProfileV01.Modern
                    ? ArenaGameplayInputStateV03.ModernFree
                    : ArenaGameplayInputStateV03.ClassicWalking;
            var policy =
                ArenaGameplayInputStateMachineV03.Policy(gameplayInputState);
            bool unlock = !policy.CursorCaptured;
            if (OperatorController != null)
            {
                OperatorController.SetUiInputMode(unlock);
            }
            else
            {
                Cursor.lockState = unlock ? CursorLockMode.None : CursorLockMode.Locked;
            }
            // Whichever branch applies, the cursor ends up hidden.
            Cursor.visible = false;
            // A modal/input-interface transition must not consume an already
            // held physical attack; the next deliberate press is required.
            attackInputEdge.EnterBoundary(AttackInputHeld());
        }
        /// <summary>
        /// Development-only toggle, which throws outside the editor or a debug build. Opening also
        /// requires the active dungeon screen, a game, a map loader and no transition in progress;
        /// closing has no gameplay check. Opening pauses simulation and closing resumes it.
        /// </summary>
        public void SetAtlasReviewInterfaceOpen(bool open)
        {
            if (!Application.isEditor && !Debug.isDebugBuild)
            {
                throw new InvalidOperationException(
                    "ATLAS_REVIEW_DEVELOPMENT_BUILD_REQUIRED");
            }
            if (open && (
                    ScreenState != ArenaGameStartScreenV01.ImperialDungeonsActive ||
                    game == null ||
                    MapLoader == null ||
                    transitionInProgress))
            {
            throw new InvalidOperationException(
                    "ATLAS_REVIEW_GAMEPLAY_STATE_REQUIRED");
            }
            atlasReviewInterfaceOpen = open;
            // Both input edges are re-based on held buttons so the toggle press does not carry
            // into the review UI or back into gameplay.
            classicInput.EnterState(Input.GetMouseButton(0));
            attackInputEdge.EnterBoundary(AttackInputHeld());
            ApplyProductSimulationPause(open);
            // Set after ApplyProductSimulationPause, which always hides the cursor, so an open
            // review ends with a visible pointer.
            Cursor.visible = open;
            Status = open
                ? "DEVELOPMENT ATLAS REVIEW OPEN"
                : "DEVELOPMENT ATLAS REVIEW CLOSED";
        }
        /// <summary>
        /// Development-only map jump that reports through result and Status instead of throwing. It
        /// checks the same gameplay preconditions as opening the review, plus the review interface
        /// itself being open. Any exception during the load is caught, written into result, and
        /// leaves the game paused with a visible cursor.
        /// </summary>
        public bool TryLoadAtlasReviewMap(
            string mapId,
            string levelId,
            string arrivalId,
            ArenaMapPositionV01? explicitArrivalPoint,
            out string result)
        {
            if (!Application.isEditor && !Debug.isDebugBuild)
            {
                result = "ATLAS LOAD DENIED — DEVELOPMENT BUILD REQUIRED";
                return false;
            }
            if (!atlasReviewInterfaceOpen || game == null ||
                MapLoader == null ||
                ScreenState != ArenaGameStartScreenV01.ImperialDungeonsActive ||
                transitionInProgress)
            {
                result = "ATLAS LOAD DENIED — REVIEW INTERFACE NOT ACTIVE";
                return false;
            }
            try
            {
                ArenaWorldRuntimeStateV01 world = game.Universal.WorldRuntime;
                // Current map state is captured into the world before the revisit check and the
                // load.
                MapLoader.CaptureCurrentState(world);
                // A map already present in the world's map table is loaded as a revisit.
                bool revisit = world.Maps.ContainsKey(mapId);
                var load = MapLoader.LoadRegisteredMap(
                    world,
                    mapId,
                    levelId,
                    arrivalId,
                    explicitArrivalPoint,
                    activeSessionId,
                    session.WorldInstanceGenerationId,
                    NextMapGenerationId(),
                    revisit,
                    true,
                    true,
                    null);
                // The load must report PASS, land on the requested map id and leave zero unload
                // residue. Any other outcome is turned into an exception so the catch block
                // reports it.
                if (!string.Equals(load.Result, "PASS", StringComparison.Ordinal) ||
                    !string.Equals(load.MapId, mapId, StringComparison.Ordinal) ||
                    load.UnloadResidueCount != 0)
                {
                    throw new InvalidOperationException(
                        "ATLAS_REVIEW_PRODUCT_LOAD_POSTCONDITION_FAILED");
                }
                loadedWorldMapId = mapId;
                game.Universal.WorldMap.CurrentLocationId = load.LocationId;
                // Cached automap data is keyed to the previous map id, so it is cleared to force a
                // rebuild for the new map.
                currentAutomapPackage = null;
                currentAutomapProjection = null;
                currentAutomapPackageMapId = "";
                RefreshCitizenDialogueContext();
                if (PlayableController != null)
                {
                    PlayableController.SynchronizePlayerTransformProjection();
                }
                SynchronizeCanonicalPlayerState();
                ApplyClassicWorldViewport(true);
                // The review stays paused after the jump, with the cursor shown again because the
                // pause call hides it.
                ApplyProductSimulationPause(true);
                Cursor.visible = true;
                result = "ATLAS LOAD PASS — " + load.MapId + " / " +
                    load.LevelId + " / " + load.ArrivalAnchorId;
                Status = result;
                return true;
            }
            catch (Exception exception)
            {
                result = "ATLAS LOAD FAILED — " + exception.Message;
                Status = result;
                ApplyProductSimulationPause(true);
                Cursor.visible = true;
                return false;
            }
        }
        /// <summary>
        /// Does nothing unless a draft, a committed game and a playable controller all exist.
        /// Otherwise it marks a transition as in progress, which also blocks atlas review, moves to
        /// the prepared dungeon screen and starts activation. The coroutine receives the session
        /// and character ids current at this call.
        /// </summary>
        private void EnterGameplay()
        {
            if (draft == null || game == null || PlayableController == null)
            {
                return;
            }
            CancelDirectCinematicV07();
            EmitLifecycleTrace("ACTIVATE_DUNGEON_STARTED");
            transitionInProgress = true;
            ScreenState = ArenaGameStartScreenV01.ImperialDungeonsPrepared;
            Status = "ENTERING THE IMPERIAL DUNGEONS";
            TryStartEarlyDirectBootstrapAfterResidentVisionFrameV01();
            StartCoroutine(ActivateDungeon(activeSessionId, activeCharacterId));
        }
        /// <summary>
        /// Binds the cinematic action to entering the dungeons, sets the prepared screen
        /// immediately with an unlocked, hidden cursor, and starts the prison-vision cinematic
        /// sequence.
        /// </summary>
        private void BeginPrisonVision()
        {
            session.BindCinematic(
                ArenaGameStartCinematicActionV01.EnterImperialDungeons,
                "RIA_INTRODUCTION",
                "FINAL_CHARACTER_COMMIT");
            EmitLifecycleTrace("RIA_CINEMATIC_BOUND");
            SetClassicStateImmediate(
                ArenaGameStartScreenV01.ImperialDungeonsPrepared,
                "RIA VISION PREPARING");
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            BeginDirectCinematicSequenceV07(
                ArenaDirectCinematicSequenceOwnerV07.GameStartPrisonVision,
                "VISION",
                "RIA VISION PREPARING");
        }
        /// <summary>
        /// Callback for the first scheduled voice clip. It is ignored when the generation has moved
        /// on, meaning a newer voice sequence replaced this one, or when the voice is no longer
        /// playing. This keeps a stale callback from switching the screen.
        /// </summary>
        private void EnterPrisonVisionAfterFirstVoiceScheduled(long generation)
        {
            if (generation != Interlocked.Read(ref riaVoiceGeneration) ||
                riaVoicePhase != SourceVoicePhase.Playing)
            {
                return;
            }
            SetClassicState(
                ArenaGameStartScreenV01.ImperialDungeonsVision,
                "RIA SILMANE'S VISION");
        }
        /// <summary>
        /// Without a quest narrative, the built-in clip names and durations are used; otherwise
        /// speech section 1400 supplies them.
        /// </summary>
        private void ScheduleRiaVoice(Action<long> firstScheduled)
        {
            if (questNarrative == null)
            {
                ScheduleSourceVoice(
                    RiaVoiceClipNames,
                    RiaVoiceClipDurations,
                    "RIA",
                    firstScheduled);
                return;
            }
            ScheduleSpeechSection(
                questNarrative.SpeechRegistry.Section("1400"),
                "RIA",
                firstScheduled);
        }
        private void ScheduleEarlyDungeonDeathVoice()
        {
            if (questNarrative == null)
            {
                ScheduleSourceVoice(
                    EarlyDungeonDeathVoiceClipNames,
                    EarlyDungeonDeathVoiceClipDurations,
                    "EARLY DEATH");
                return;
            }
            // Section 1402 gets the EARLY DEATH status prefix; any other death section is labelled
            // JAGAR DEATH.
            ScheduleSpeechSection(
                questNarrative.SpeechRegistry.Section(deathSpeechSectionId),
                deathSpeechSectionId == "1402" ? "EARLY DEATH" : "JAGAR DEATH");
        }
        /// <summary>
        /// Projects the section's clips into parallel name and duration arrays in the same order,
        /// so index i refers to one clip in both.
        /// </summary>
        private void ScheduleSpeechSection(
            ArenaOriginalSpeechSectionDefinitionV01 section,
            string statusPrefix,
            Action<long> firstScheduled = null)
        {
            ScheduleSourceVoice(
                section.Clips.Select(value => value.ClipName).ToArray(),
                section.Clips.Select(value => value.DecodedDurationSeconds).ToArray(),
                statusPrefix,
                firstScheduled);
        }
        /// <summary>
        /// Replaces any current voice sequence with a new one. The old voice is stopped before
        /// validation, so even invalid input ends it. The list must be non-empty, names and
        /// durations must have equal counts, and each name must be non-blank with a finite positive
        /// duration. A failure throws, for example RIA_SOURCE_AUDIO_SEQUENCE_INVALID. Only clip 0
        /// is requested here; riaVoiceNextRequestIndex records 1 as the next clip to request.
        /// </summary>
        private void ScheduleSourceVoice(
            IReadOnlyList<string> clipNames,
            IReadOnlyList<double> clipDurations,
            string statusPrefix,
            Action<long> firstScheduled = null)
        {
            StopRiaVoice();
            if (clipNames.Count == 0 ||
                clipNames.Count != clipDurations.Count ||
                string.IsNullOrWhiteSpace(statusPrefix) ||
                clipNames.Any(string.IsNullOrWhiteSpace) ||
                clipDurations.Any(value => value <= 0.0 ||
                    double.IsNaN(value) || double.IsInfinity(value)))
            {
                throw new InvalidOperationException(
                    statusPrefix + "_SOURCE_AUDIO_SEQUENCE_INVALID");
            }
            riaVoiceSequenceNames = clipNames.ToArray();
            riaVoiceSequenceDurations = clipDurations.ToArray();
            riaVoiceStatusPrefix = statusPrefix;
            riaVoiceFirstScheduled = firstScheduled;
            riaVoiceCancellation = new System.Threading.CancellationTokenSource();
            riaVoicePhase = SourceVoicePhase.PreparingFirst;
            riaVoiceNextRequestIndex = 1;
            riaVoiceNextScheduleIndex = 0;
            riaVoiceActiveIndex = -1;
            riaVoiceTerminalFailureIndex = -1;
            riaVoiceCompletedDuration = 0d;
            riaVoiceScheduledStartDsp = 0d;

            // The generation is read after StopRiaVoice, and the same value is passed to the
            // request and later compared in EnterPrisonVisionAfterFirstVoiceScheduled.
            long generation = Interlocked.Read(ref riaVoiceGeneration);
            StartSourceVoiceRequest(0, generation);
        }
        /// <summary>
        /// Prepares one clip by index. It returns silently when there is no active cancellation
        /// source, the index is out of range, or the application is paused. An override request
        /// takes priority. Next, an active direct source runtime supplies the narrative provider
        /// and its session identity. Otherwise the clip is loaded synchronously from the hydrated
        /// assets.
        /// </summary>
        private void StartSourceVoiceRequest(int index, long generation)
        {
            if (riaVoiceCancellation == null || index < 0 ||
                index >= riaVoiceSequenceNames.Length || riaVoiceApplicationPaused) { return; }
            string clipName = riaVoiceSequenceNames[index];
            double expectedDuration = riaVoiceSequenceDurations[index];
            var cancellationToken = riaVoiceCancellation.Token;
            var request = sourceVoiceRequestOverride;
            string sourceIdentity = "";
            // With an override request, sourceIdentity stays empty, so the source-identity check
            // in ValidateSourceVoiceProduct is skipped.
            if (request == null && ArenaDirectSourceRuntimeV01.Active)
            {
                request = ArenaNarrativeContentProviderV01.RequireSpeechClipAsync;
                sourceIdentity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
            }
            if (request != null)
            {
                // Stores the pending task, not its result, under the clip index; the asynchronous
                // path records nothing in riaVoiceReady here.
                riaVoicePending[index] = PrepareSourceVoiceAsync(
                    index,
                    clipName,
                    expectedDuration,
                    sourceIdentity,
                    generation,
                    request,
                    cancellationToken);
                return;
            }
            try
            {
                var clip = ArenaHydratedGameStartAssetsV01.LoadAudioClip(
                    "ArenaClassicAudio/" + clipName);
                if (clip == null || clip.samples <= 0 || clip.frequency <= 0)
                {
                    throw new InvalidDataException("SOURCE_AUDIO_CLIP_MISSING_OR_EMPTY");
                }
                // Duration is samples divided by frequency and must be within 0.05 seconds of the
                // expected value. For example, 66150 samples at 22050 Hz give 3.0 seconds, which
                // passes against 3.04 and fails against 3.06.
                double actualDuration = (double)clip.samples / clip.frequency;
                if (Math.Abs(actualDuration - expectedDuration) > 0.05)
                {
                    throw new InvalidDataException(
                        "SOURCE_AUDIO_DURATION_MISMATCH:" +
                        actualDuration.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                }
                riaVoiceReady[index] = new SourceVoicePreparedClip(
                    index,
                    clipName,
                    expectedDuration,
                    null,
                    null,
                    clip);
            }
            catch (Exception exception)
            {
                // Load or validation errors are stored per index rather than thrown, so the
                // caller's sequence state is not interrupted at this point.
                riaVoiceFailures[index] = exception;
            }
        }

        /// <summary>
        /// Awaits the provider, validates the product and returns a prepared clip carrying it. On
        /// any failure, including cancellation, a product that was already obtained has its runtime
        /// clip destroyed. A cleanup error is combined with the original failure in an
        /// AggregateException, and the result is rethrown through the returned task.
        /// </summary>
        private async Task<SourceVoicePreparedClip> PrepareSourceVoiceAsync(
            int index,
            string clipName,
            double expectedDuration,
            string expectedSourceIdentity,
            long generation,
            Func<string, System.Threading.CancellationToken,
                Task<ArenaNarrativeSpeechClipProductV01>> request,
            System.Threading.CancellationToken cancellationToken)
        {
            Exception failure = null;
            ArenaNarrativeSpeechClipProductV01 product = null;
            try
            {
                product = await request(clipName, cancellationToken).ConfigureAwait
                    (false);
                ValidateSourceVoiceProduct(
                    product,
                    clipName,
                    expectedDuration,
                    expectedSourceIdentity);
                return new SourceVoicePreparedClip(
                    index,
                    clipName,
                    expectedDuration,
                    product,
                    null,
                    null);
        }
        catch(Exception exception)
        {
            failure = exception;
        }
        finally
        {
            if (failure != null && product != null && product.DestroyRuntimeClip != null)
            {
                try
                {
                    await product.DestroyRuntimeClip();
                }
                catch (Exception cleanupException)
                {
                    failure = new AggregateException(failure, cleanupException);
                }
            }
        }
            // Reached only after the catch has set failure, so a non-null exception is always
            // thrown here.
            throw failure;
        }

        /// <summary>
        /// Rejects a product unless the clip name matches exactly, the sample rate is positive and
        /// samples are non-empty. The source session identity must match when one is expected, and
        /// all four hashes must be well-formed. Duration then uses the same 0.05-second tolerance
        /// as the synchronous path.
        /// </summary>
        private static void ValidateSourceVoiceProduct(
            ArenaNarrativeSpeechClipProductV01 product,
            string expectedName,
            double expectedDuration,
            string expectedSourceIdentity)
        {
            if (!string.Equals(product.ClipName, expectedName, StringComparison.Ordinal) ||
                product.SampleRate <= 0 || product.Samples == null ||
                product.Samples.Length == 0 ||
                (!string.IsNullOrEmpty(expectedSourceIdentity) &&
                    !string.Equals(product.SourceSessionIdentity,
                        expectedSourceIdentity, StringComparison.Ordinal)) ||
                !IsSourceVoiceSha256(product.RouteSha256) ||
                !IsSourceVoiceSha256(product.SourceSha256) ||
                !IsSourceVoiceSha256(product.AcceptedDecodedSha256) ||
                !IsSourceVoiceSha256(product.MaterializedSha256))
            {
                throw new InvalidDataException(
                    "SOURCE_AUDIO_AUTHENTICATED_PRODUCT_INVALID:" + expectedName);
            }
            double actualDuration = (double)product.Samples.Length /
                product.SampleRate;
            if (Math.Abs(actualDuration - expectedDuration) > 0.05)
            {
                throw new InvalidDataException(
                    "SOURCE_AUDIO_DURATION_MISMATCH:" + expectedName + ":" +
                    actualDuration.ToString("R",
                        System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Checks format only: exactly 64 characters, each a hex digit in either case; the digest
        /// value itself is not compared.
        /// </summary>
        private static bool IsSourceVoiceSha256(string value)
        {
            return value.Length == 64 && value.All(Uri.IsHexDigit);
        }
    }
}
