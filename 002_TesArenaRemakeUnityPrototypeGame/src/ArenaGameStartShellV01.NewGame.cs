namespace TesArenaRemake.UnityPrototype.GameStart;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using ArenaCharacterStateV01 = TesArenaRemake.Foundation.RpgSystems.ArenaCharacterStateV01;
#endif

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour
    , IArenaMapTransitionActivationSinkV01
    , IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Maps the questionnaire's current index to the question to draw. An index in range is drawn
    /// as is. While the dialog is closing, the index may already sit one past the end; with 40
    /// questions, index 40 then draws question 39. Any other index, or a count of zero or less,
    /// throws.
    /// </summary>
    public static int QuestionnaireRenderIndex(int questionCount, int currentIndex, bool dialogClosing)
    {
        if (questionCount <= 0)
        {
            throw new InvalidOperationException("QUESTIONNAIRE_RENDER_QUESTION_COUNT_REQUIRED");
        }

        if (currentIndex >= 0 && currentIndex < questionCount)
        {
            return currentIndex;
        }

        if (dialogClosing && currentIndex == questionCount)
        {
            return questionCount - 1;
        }

        throw new InvalidOperationException("QUESTIONNAIRE_RENDER_INDEX_INVALID");
    }

    private void OpenMainMenu()
    {
        CancelEarlyDirectBootstrapV01("RETURNED_TO_MAIN_MENU");
        CancelDirectCinematicV07();
        PlayableController?.Viewmodel?.Hide();
        modernAttackSelection.Reset();
        modernAttackWeaponId = "";
        SetClassicState(ArenaGameStartScreenV01.MainMenu, "VANILLA MAIN MENU");
        OperatorController?.SetUiInputMode(true);
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = false;
    }

    private void BeginNewGame()
    {
        if (registry == null || questions.Count != 40 || classVectors.Count != 66)
        {
            Status = "NEW GAME UNAVAILABLE: " + loadoutBlocker;
            return;
        }

        // Must be read before ResetTransientForNewSession. That reset clears loadedWorldMapId and,
        // for a new character, sets game to null, so any later check would always see a cold
        // start.
        bool hotRequest = IsHotNewGameRequest();
        BeginLifecycleTrace(hotRequest);    // CONTROL ARCHITECTURE AUDIT CORRECTION
        if (hotRequest)
        {
            EmitLifecycleTrace("HOT_NEW_GAME_REQUESTED");
        }

        ResetTransientForNewSession(false);
        // Created only after the reset, because the reset sets characterCreationSessionRng to
        // null. A factory that returns null aborts the new game here, after the old session has
        // already been torn down.
        characterCreationSessionRng = characterCreationSessionRngFactory()
            ?? throw new InvalidOperationException("CHARACTER_CREATION_SESSION_RNG_REQUIRED");
        draft = ArenaCharacterCreationRuntimeV01.New(characterCreationSessionRng);
        draft.Choice.RaceId = -1;
        draft.Choice.PortraitId = ArenaCharacterCreationRuntimeV01.PortraitId(0, false, 0);
        raceHoverId = -1;
        raceDialogFrozenId = -1;
        raceFlow.Reset();
        // ARENA START NEW GAME
        BeginDirectCinematicSequenceV07(ArenaDirectCinematicSequenceOwnerV07.NewGameStory, "SCROLL", "NEW GAME CINEMATIC PREPARING");
    }

    private ArenaGlobalRpgStateV01 GenerateCharacterCreationCandidate(bool reroll, string sourceMethod)
    {
        if (draft == null)
        {
            throw new InvalidOperationException("Character creation draft is unavailable.");
        }

        ArenaGlobalRpgStateV01 candidate =
            ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry!, draft);
        EmitAttributeTrace(
            reroll ? "CHARACTER_CREATION_REROLLED" : "CHARACTER_CREATION_INITIAL_GENERATED",
            sourceMethod,
            "CREATION:" + activeCharacterId + ":" + ++attributeTraceTransactionSequence);
        return candidate;
    }

    private bool ApplyCharacterCreationAttribute(
        ArenaAttributeIdV01 attributeId, int delta, string sourceMethod)
    {
        if (draft == null
            || !ArenaAttributeAllocationTransactionV02.Apply(registry!, draft, attributeId, delta))
        {
            return false;
        }

        EmitAttributeTrace("CHARACTER_CREATION_ALLOCATION_CHANGED", sourceMethod,
            "CREATION-ALLOCATION:" + activeCharacterId + ":" + ++attributeTraceTransactionSequence);
        return true;
    }

    private ArenaNewGameStateV01 CommitCharacterCreation(string sourceMethod)
    {
        if (draft == null)
        {
            throw new InvalidOperationException("Character creation draft is unavailable.");
        }

        string identity = "CREATION-ACCEPT:" + activeCharacterId + ":" + ++attributeTraceTransactionSequence;
        EmitAttributeTrace("CHARACTER_CREATION_ACCEPT_REQUESTED", sourceMethod, identity);
        ArenaNewGameStateV01 committed = ArenaNewGameLoadoutResolverV01.Commit(
            draft, registry!, loadouts!, settings);
        game = committed;
        questNarrative?.Bind(committed);
        RefreshQuestDungeonNames(committed);
        EmitAttributeTrace("CHARACTER_CREATION_COMMITTED", sourceMethod, identity);
        return committed;
    }

    // CHARACTER SHEET REAL-DATA AUTHORITY
    private void EmitAttributeTrace(string eventId, string sourceMethod,
        string transactionIdentity, ArenaLevelUpAllocationStateV01 pendingOverride = null,
        ArenaGlobalRpgStateV01 rendererViewModelSource = null)
    {
        // Non-data diagnostics must not retain or expose mutable player/world state.
    }

    private bool IsHotNewGameRequest()
    {
        return game != null || ScreenState == ArenaGameStartScreenV01.Playing
            || !string.IsNullOrWhiteSpace(loadedWorldMapId)
            || (MapLoader != null && !string.IsNullOrWhiteSpace(MapLoader.CurrentMapId));
    }

    private void BeginLifecycleTrace(bool hotSession)
    {
        // Diagnostic lifecycle facts are not simulation/rendering state.
    }

    private void EmitLifecycleTrace(string eventId, Exception error = null)
    {
        // Diagnostic lifecycle facts are best-effort, avoid renderer/Console side effects,
        // and never retain or order the behavior being observed.
    }

    private void CompleteLifecycleTrace()
    {
        EmitLifecycleTrace("GAMEPLAY_ENTERED");
    }

    private void ResetTransientForNewSession(bool loadExistingCharacter)
    {
        // Order matters here. The adapter, voice, bootstrap and coroutines are stopped before the
        // map is unloaded. The unload reads game.Universal.WorldRuntime, so it must run before
        // game is set to null further down.
        EmitLifecycleTrace("WORLD_UNLOAD_STARTED");
        gameplayAdapter?.ResetForSessionBoundary();
        StopRiaVoice();
        CancelEarlyDirectBootstrapV01("SESSION_REPLACED");
        // Also stops any running ActivateDungeon coroutine from the replaced session.
        StopAllCoroutines();
        ResetWildernessWindowPreparationForSession();
        if (game != null && MapLoader != null)
        {
            MapLoader.UnloadCurrent(game.Universal.WorldRuntime, true);
        }
        EmitLifecycleTrace("WORLD_UNLOAD_COMPLETED");
        // CONTROL ARCHITECTURE AUDIT CORRECTION
        loadedWorldMapId = "";
        deferredQuestTravelLocationId = "";
        activeQuestSpeechSequenceIndex = -1;
        characterCreationSessionRng = null;
        // The new session id and character id both come from the session object. activeCharacterId
        // must be read after the Begin call so it matches the new session.
        activeSessionId = loadExistingCharacter ? session.BeginLoadedGameSession() : session.BeginNewCharacterSession();
        activeCharacterId = session.CharacterGenerationId;
        mapLoadGeneration = 0L;
        transitionInProgress = false;
        loadingOperationMessage = "";
        pendingTravelArrivalMessages = null;
        acceptedTransitionSequence = 0L;
        gameplayAdapter = null;
        gameplayInputState = ArenaGameplayInputStateV03.Menu;  // CONTROL ARCHITECTURE AUDIT CORRECTION
        atlasReviewInterfaceOpen = false;
        atlasReview?.CloseForSessionBoundary();
        activePanel = ""; scroll = Vector2.zero; directClassFirstVisible = 0;
        directClassSelected = -1; activeAttributeIndex = 0;
        overwritePending = false; ResetDeleteSaveConfirmation(); mainMenuLoadVisible = false;
        settingsReturnToGameplay = false; rebindingIntent = null; deathStarted = 0f;
        deathReturningToMenu = false; classicGestureActive = false;
        // CONTROL REAL USER GESTURE AUTHORITY
        classicGestureLastPosition = Vector2.zero;
        classicDialogClosing = false; classicDialogCloseStarted = 0f;
        pendingClassicState = ArenaGameStartScreenV01.Menu; pendingClassicStatus = "";
        raceConfirmationPending = false; raceDescriptionPending = false;
        attributePressedIndex = -1; attributePressedUntil = 0f; pausePressedUntil = 0f;
        selectedInventoryRow = 0; selectedItemInformation = "";
        pendingServicePurchaseEntry = null; pendingServicePurchaseNegotiationId = ""; pendingServicePurchasePrice = null;
        pendingServicePurchaseAccept = true;
        ResetSourceSpellmaker();
        restHours = 8; selectedRestOption = 0;
        restDurationEntryActive = false;
        restDurationEntry = "";
        restElapsedMessage = ""; restElapsedMessageExpiresAt = 0f;
        activeRestSequence = null; restPresentationCycle = 0; restNextPresentationAt = 0f; journalPageIndex = 0;
        // CONTROL ARCHITECTURE AUDIT CORRECTION
        messages.Clear(); messageExpiry.Clear();
        messageEvents.ResetForSession(); hudMessageScrollOffset = 0;
        modernAttackSelection.Reset();
        modernAttackWeaponId = "";
        messageEventSequence = 0L; statusTransactionSequence = 0L; lastPlayableStatus = "";
        // HUD DATA AUTHORITY
        hudTooltip = "";
        currentAutomapPackage = null; currentAutomapProjection = null; currentAutomapPackageMapId = "";
        automapUnsupportedWarningLatch = new TesArenaRemake.Foundation.ArenaAutomapUnsupportedWarningLatchV02();
        automapAnnotationEntryActive = false; automapAnnotationEntry = "";
        automapAnnotationCell = new Vector2Int(-1, -1); selectedAutomapAnnotationId = "";
        descriptiveTextQueue.Clear(); descriptiveTextPageQueue.Clear(); activeDescriptiveTextBlock = "";
        activeDescriptiveText = ""; activeDescriptiveTextExpiresAt = 0f; lastDescriptiveTextCell = "";
        ResetDescriptiveRiddle();
        // PHASE 5D-7 correction C4: narrative is session-scoped data, not renderer UI.
        questNarrative?.Unbind();
        originalAudio?.ResetTransient();
        originalPregameAudioCueIdentity = ""; originalAudioDiagnosticLatches.Clear();
        originalAudioActorStates.Clear(); originalAudioActorUpdateSequences.Clear();
        originalAudioActiveActorIds.Clear(); originalAudioStaleActorIds.Clear();
        originalAudioActorMapIdentity = ""; originalAudioSoundTableMapId = "";
        originalAudioSoundTableLevelId = ""; originalAudioContextMapId = "";
        originalAudioContextMapFamily = ""; originalAudioContextDisplayName = "";
        originalAudioContextLocationId = ""; originalAudioContextWorldMinutes = long.MinValue;
        originalAudioContextWeather = int.MinValue; originalAudioContextHostile = false;
        originalAudioContextPanel = ""; originalAudioClockProjection = null;
        originalAudioClockLocationId = ""; originalAudioClockWorldMinutes = long.MinValue;
        originalAudioCellMapId = ""; originalAudioCellLevelId = "";
        originalAudioCellX = int.MinValue; originalAudioCellY = int.MinValue;
        originalAudioPlayerWasWet = false; originalAudioWetStateInitialized = false;
        originalAudioConfirmFrame = -1; originalAudioCancelFrame = -1;
        // Loading an existing character keeps game and draft. Only a new character clears them.
        if (!loadExistingCharacter) { game = null; draft = null; }
        if (PlayableController != null)
        {
            PlayableController.SetSimulationFrozen(true);
            PlayableController.enabled = false;
            // CONTROL ARCHITECTURE AUDIT CORRECTION: native sheathed fists are no longer
            // inferred from a hidden hydrated viewmodel.
            PlayableController.SelectedAttackFamily = ArenaAttackFamilyV02.None;
            PlayableController.Viewmodel?.Hide();
        }

        DisableProductionDevelopmentObjects();
        // NATIVE PAUSE REAL OWNERSHIP
        ApplyProductSimulationPause(true);
        // CONTROL ARCHITECTURE AUDIT CORRECTION
        classicInput.EnterState(Input.GetMouseButton(0));
        attackInputEdge.EnterBoundary(AttackInputHeld());
    }

    private void TogglePanel(string panel)
    {
        // These flags are true if the panel is open now or is being requested, so its sub-state is
        // reset on both opening and closing. Going from REST to JOURNAL sets both wasRest and
        // wasJournal.
        bool wasRest = string.Equals(activePanel, "REST", StringComparison.Ordinal)
            || string.Equals(panel, "REST", StringComparison.Ordinal);
        bool wasJournal = string.Equals(activePanel, "JOURNAL", StringComparison.Ordinal)
            || string.Equals(panel, "JOURNAL", StringComparison.Ordinal);
        bool wasAutomap = string.Equals(activePanel, "AUTOMAP", StringComparison.Ordinal)
            || string.Equals(panel, "AUTOMAP", StringComparison.Ordinal);
        // Requesting the open panel closes it, and any other request replaces it. Only one panel
        // is ever open.
        activePanel = activePanel == panel ? "" : panel;
        selectedInventoryRow = 0; ResetSourceDialoguePresentation();
        if (wasRest)
        {
            // CONTROL ARCHITECTURE AUDIT CORRECTION
            selectedRestOption = 0;
            restDurationEntryActive = false;
            restDurationEntry = "";
        }
        if (wasJournal) journalPageIndex = 0;
        if (wasAutomap) CancelAutomapAnnotation(true);
        // AUTOMAP VISUAL PARITY CORRECTION
        if (activePanel == "AUTOMAP") currentAutomapProjection = null;
        // CONTROL ARCHITECTURE AUDIT CORRECTION
        classicInput.EnterState(Input.GetMouseButton(0));
        attackInputEdge.EnterBoundary(AttackInputHeld());
        // Any open panel pauses the simulation, and closing the last one resumes it.
        bool paused = activePanel.Length != 0;
        ApplyProductSimulationPause(paused);
    }

    /// NATIVE PAUSE REAL OWNERSHIP
    public void ApplyProductSimulationPause(bool paused)
    {
        // The interaction cursor is switched off when game has changed since the last call, or
        // when the profile is neither Native nor LegacyInteraction. Recording game afterwards
        // makes the first check fire once per game instance.
        if (!ReferenceEquals(interactionCursorGame, game)
            || (settings.ControlProfile != ArenaControlProfileV01.Native
            && settings.ControlProfile != ArenaControlProfileV01.LegacyInteraction))
        {
            interactionCursorEnabled = false;
        }

        interactionCursorGame = game;
        if (PlayableController != null) PlayableController.SetSimulationFrozen(paused);
        // Paused always wins. Otherwise the NativeMouseMovement profile or an enabled interaction
        // cursor gives mouse-movement mode, and everything else gives world movement.
        gameplayInputState = paused
            ? ArenaGameplayInputStateV03.SimulationPause
            : settings.ControlProfile == ArenaControlProfileV01.NativeMouseMovement
                || interactionCursorEnabled
                    ? ArenaGameplayInputStateV03.MouseMovementMode
                    : ArenaGameplayInputStateV03.WorldMovement;
        bool releaseCursor = !ArenaGameplayInputStateMachineV03.Policy(gameplayInputState).CursorCaptured;
        if (OperatorController != null) OperatorController.SetUiInputMode(releaseCursor);  // AUTHORITY NATIVES KEEP CURSOR FREE
        else Cursor.lockState = releaseCursor ? CursorLockMode.None : CursorLockMode.Locked;
        // This method always hides the cursor. Callers that need it shown set Cursor.visible after
        // calling it, as the atlas review does.
        Cursor.visible = false;
        // CONTROL ARCHITECTURE AUDIT CORRECTION
        attackInputEdge.EnterBoundary(AttackInputHeld());
    }

    public void SetAtlasReviewInterfaceOpen(bool open)
    {
        // Development only: the editor or a debug build. Anywhere else both opening and closing
        // throw.
        if (!Application.isEditor && !Debug.isDebugBuild)
        {
            throw new InvalidOperationException("ATLAS_REVIEW_DEVELOPMENT_BUILD_REQUIRED");
        }

        // Opening needs an active game in Playing state with a map loader and no transition
        // running. Closing has no such check.
        if (open
            && (ScreenState != ArenaGameStartScreenV01.Playing || game == null
                || MapLoader == null || transitionInProgress))
        {
            throw new InvalidOperationException("ATLAS_REVIEW_GAMEPLAY_STATE_REQUIRED");
        }

        atlasReviewInterfaceOpen = open;
        classicInput.EnterState(Input.GetMouseButton(0));
        attackInputEdge.EnterBoundary(AttackInputHeld());
        ApplyProductSimulationPause(open);
        Cursor.visible = open;
        Status = open ? "DEVELOPMENT ATLAS REVIEW OPEN" : "DEVELOPMENT ATLAS REVIEW CLOSED";
    }

    public bool TryLoadAtlasReviewMap(string mapId, string levelId, string arrivalId,
        ArenaMapPositionV01? explicitArrivalPoint, out string result)
    {
        if (!Application.isEditor && !Debug.isDebugBuild)
        {
            result = "ATLAS LOAD DENIED — DEVELOPMENT BUILD REQUIRED";
            return false;
        }

        if (!atlasReviewInterfaceOpen || game == null || MapLoader == null
            || ScreenState != ArenaGameStartScreenV01.Playing || transitionInProgress)
        {
            result = "ATLAS LOAD DENIED — REVIEW INTERFACE NOT ACTIVE";
            return false;
        }

        try
        {
            ArenaWorldRuntimeStateV01 worldState = game.Universal.WorldRuntime;
            // The current map is captured into worldState before the load. hasMapState is read
            // after the capture, so it sees any entry the capture adds.
            MapLoader.CaptureCurrentState(worldState);
            bool hasMapState = worldState.Maps.ContainsKey(mapId);
            ArenaProductionMapLoadResultUnityV01 load = MapLoader.LoadRegisteredMap(
                worldState, mapId, levelId, arrivalId, explicitArrivalPoint,
                activeSessionId, session.WorldInstanceGenerationId, NextMapGenerationId(),
                hasMapState, true, true, null, null);
            // The load counts only if it reports PASS, for the same map id, with no unload
            // residue. Otherwise the throw sends it to the catch block, and session fields stay
            // unchanged.
            if (load.Result != "PASS"
                || !string.Equals(load.MapId, mapId, StringComparison.Ordinal)
                || load.UnloadResidueCount != 0)
            {
                throw new InvalidOperationException("ATLAS_REVIEW_PRODUCT_LOAD_POSTCONDITION_FAILED");
            }

            // Session map fields and the automap cache are updated only after the postcondition
            // holds. The cache is cleared so the automap is not drawn from the previous map.
            loadedWorldMapId = mapId;
            game.Universal.WorldMap.CurrentLocationId = load.LocationId;
            currentAutomapPackage = null;
            currentAutomapProjection = null;
            currentAutomapPackageMapId = "";
            RefreshCitizenDialogueContext();
            PlayableController?.SynchronizePlayerTransformProjection();
            SynchronizeCanonicalPlayerState();
            ApplyClassicWorldViewport(true);
            // Inspection does not advance simulation or create persistent mutation.
            ApplyProductSimulationPause(true);
            Cursor.visible = true;
            result = "ATLAS LOAD PASS — " + load.MapId + " / " + load.LevelId + " / " + load.ArrivalAnchorId;
            Status = result;
            return true;
        }
        catch (Exception exception)
        {
            result = "ATLAS LOAD FAILED — " + exception.Message;
            Status = result;
            // Failure leaves the game paused with a visible cursor, the same as success, so the
            // review interface stays usable.
            ApplyProductSimulationPause(true);
            Cursor.visible = true;
            return false;
        }
    }

    private void EnterGameplay()
    {
        // Returns silently if the draft, game or player controller is missing. No state is changed
        // in that case.
        if (draft == null || game == null || PlayableController == null) { return; }
        // ARENA START NEW GAME
        CancelDirectCinematicV07();
        EmitLifecycleTrace("ACTIVATE_DUNGEON_STARTED");
        // Set before the coroutine starts. While it is true, atlas review cannot open or load.
        transitionInProgress = true;
        ScreenState = ArenaGameStartScreenV01.EnteringDungeon;
        Status = "ENTERING THE IMPERIAL DUNGEONS";
        TryStartEarlyDirectBootstrapAfterResidentVisionFrameV01();
        // The coroutine receives the session and character ids as they are at this point.
        StartCoroutine(ActivateDungeon(activeSessionId, activeCharacterId));
    }

    private void BeginPrisonVision()
    {
        session.BindCinematic(ArenaGameStartCinematicActionV01.EnterImperialDungeons, "RIA_INTRODUCTION", "FINAL_CHARACTER_COMMIT");
        EmitLifecycleTrace("RIA_CINEMATIC_BOUND");
        SetClassicStateImmediate(ArenaGameStartScreenV01.EnteringDungeon, "RIA VISION PREPARING");
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = false;
        BeginDirectCinematicSequenceV07(
            ArenaDirectCinematicSequenceOwnerV07.GameStartPrisonVision,
            "VISION",
            "RIA VISION PREPARING");
    }

    private void EnterPrisonVisionAfterFirstVoiceScheduled(long generation)
    {
        // Ignores a callback from a superseded voice sequence, or one arriving after the sequence
        // has stopped playing.
        if (generation != Interlocked.Read(ref riaVoiceGeneration)
            || riaVoicePhase != SourceVoicePhase.Playing)
        {
            return;
        }

        SetClassicState(ArenaGameStartScreenV01.PrisonVision, "RIA SILMANE'S VISION");
    }

    private void ScheduleRiaVoice(Action<long> firstScheduled)
    {
        if (questNarrative == null)
        {
            // With no narrative bound, the fixed clip lists are used. Otherwise the clips come
            // from the speech registry section.
            ScheduleSourceVoice(RiaVoiceClipNames, RiaVoiceClipDurations,
                "RIA", firstScheduled);
            return;
        }

        ScheduleSpeechSection(questNarrative.SpeechRegistry.Section("1400"),
            "RIA", firstScheduled);
    }

    private void ScheduleEarlyDungeonDeathVoice()
    {
        // RIA COMPACT ATOMIC SOURCE VOICE
        if (questNarrative == null)
        {
            ScheduleSourceVoice(EarlyDungeonDeathVoiceClipNames,
                EarlyDungeonDeathVoiceClipDurations, "EARLY DEATH");
            return;
        }

        // D8C direct loading already resolved the outcome-specific speech section.
        ScheduleSpeechSection(questNarrative.SpeechRegistry.Section(deathSpeechSectionId),
            deathSpeechSectionId == "1402" ? "EARLY DEATH" : "JAGAR DEATH");
    }

    private void ScheduleSpeechSection(
        ArenaOriginalSpeechSectionDefinitionV01 section, string statusPrefix,
        Action<long> firstScheduled = null)
    {
        ScheduleSourceVoice(section.Clips.Select(value => value.ClipName).ToArray(),
            section.Clips.Select(value => value.DecodedDurationSeconds).ToArray(),
            statusPrefix, firstScheduled);
    }

    private void ScheduleSourceVoice(
        IReadOnlyList<string> clipNames, IReadOnlyList<double> clipDurations,
        string statusPrefix, Action<long> firstScheduled = null)
    {
        // The previous sequence is stopped before any sequence field is replaced.
        StopRiaVoice();
        // Needs at least one clip, one duration per clip, no blank names, and durations that are
        // finite and above zero. The error id starts with the status prefix.
        if (clipNames.Count == 0 || clipNames.Count != clipDurations.Count
            || string.IsNullOrWhiteSpace(statusPrefix)
            || clipNames.Any(string.IsNullOrWhiteSpace)
            || clipDurations.Any(value => value <= 0d || double.IsNaN(value) || double.IsInfinity(value)))
        {
            throw new InvalidOperationException(statusPrefix + "_SOURCE_AUDIO_SEQUENCE_INVALID");
        }

        // Copied, so later changes to the caller's lists do not affect the running sequence.
        riaVoiceSequenceNames = clipNames.ToArray();
        riaVoiceSequenceDurations = clipDurations.ToArray();
        riaVoiceStatusPrefix = statusPrefix;
        riaVoiceFirstScheduled = firstScheduled;
        riaVoiceCancellation = new CancellationTokenSource();
        riaVoicePhase = SourceVoicePhase.PreparingFirst;
        // Index 0 is requested just below, so the next request starts at 1.
        riaVoiceNextRequestIndex = 1;
        riaVoiceNextScheduleIndex = 0;
        riaVoiceActiveIndex = -1;
        riaVoiceTerminalFailureIndex = -1;
        riaVoiceCompletedDuration = 0d;
        riaVoiceScheduledStartDsp = 0d;
        long generation = Interlocked.Read(ref riaVoiceGeneration);
        StartSourceVoiceRequest(0, generation);
    }

    private void StartSourceVoiceRequest(int index, long generation)
    {
        // Returns without recording anything if there is no active sequence, the index is out of
        // range, or the application is paused.
        if (riaVoiceCancellation == null || index < 0
            || index >= riaVoiceSequenceNames.Length || riaVoiceApplicationPaused) { return; }
        string clipName = riaVoiceSequenceNames[index];
        double expectedDuration = riaVoiceSequenceDurations[index];
        CancellationToken cancellationToken = riaVoiceCancellation.Token;
        Func<string, CancellationToken, Task<ArenaNarrativeSpeechClipProductV01>> request =
            sourceVoiceRequestOverride;
        string expectedSourceIdentity = "";
        // A test override takes precedence. The direct-source provider is used only without an
        // override, and only then is the product's source session identity checked.
        if (request == null && ArenaDirectSourceRuntimeV01.Active)
        {
            request = ArenaNarrativeContentProviderV01.RequireSpeechClipAsync;
            expectedSourceIdentity = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        }
        // Asynchronous path: the task is stored in riaVoicePending, and the frame pump takes it
        // out once done. The synchronous path below fills riaVoiceReady or riaVoiceFailures instead.
        if (request != null)
        {
            riaVoicePending[index] = PrepareSourceVoiceAsync(index, clipName, expectedDuration,
                expectedSourceIdentity, generation, request, cancellationToken);
            return;
        }

        // RIA FINAL COMPACT SOURCE VOICE
        try
        {
            AudioClip loadedClip = ArenaHydratedGameStartAssetsV01.LoadAudioClip("ArenaClassicAudio/" + clipName);
            // RIA WINDOWS SOURCE VOICE SCHEDULING CORRECTION
            if (loadedClip == null || loadedClip.samples <= 0 || loadedClip.frequency <= 0)
            {
                throw new InvalidDataException("SOURCE_AUDIO_CLIP_MISSING_OR_EMPTY");
            }

            // Duration in seconds is samples divided by frequency; 220500 samples at 22050 Hz give
            // 10.0 s. More than 0.05 s away from the expected duration is rejected.
            double actualDuration = loadedClip.samples / (double)loadedClip.frequency;
            if (Math.Abs(actualDuration - expectedDuration) > 0.05d)
            {
                throw new InvalidDataException("SOURCE_AUDIO_DURATION_MISMATCH:"
                    + actualDuration.ToString("R", CultureInfo.InvariantCulture));
            }

            riaVoiceReady[index] = new SourceVoicePreparedClip(
                index, clipName, expectedDuration, null, null, loadedClip);
        }
        catch (Exception exception) { riaVoiceFailures[index] = exception; }
    }

    private async Task<SourceVoicePreparedClip> PrepareSourceVoiceAsync(
        int index, string clipName, double expectedDuration,
        string expectedSourceIdentity, long generation,
        Func<string, CancellationToken, Task<ArenaNarrativeSpeechClipProductV01>> request,
        CancellationToken cancellationToken)
    {
        ArenaNarrativeSpeechClipProductV01 product = await request(clipName, cancellationToken)
            .ConfigureAwait(true);
        ValidateSourceVoiceProduct(
            product, clipName, expectedDuration, expectedSourceIdentity);
        // A cancellation that arrives while validating still prevents the clip from being
        // created.
        cancellationToken.ThrowIfCancellationRequested();
        // A generation change means a newer sequence has started, so this clip is dropped as
        // cancelled. The length check keeps the frame count within int range for each channel
        // count.
        // Source speech clips are mono: the duration check counts one sample per frame.
        const int channelCount = 1;
        if (generation != Interlocked.Read(ref riaVoiceGeneration)
            || product.SampleRate <= 0
            || product.Samples.Length >= int.MaxValue / channelCount)
        {
            throw new OperationCanceledException("SOURCE_AUDIO_SUPERSEDED");
        }

        AudioClip clip = AudioClip.Create(
            clipName, product.Samples.Length / channelCount, channelCount,
            product.SampleRate, false);
        // The product holds 16-bit PCM; Unity clips take samples as floats in -1..1.
        float[] samples = Array.ConvertAll(product.Samples, sample => sample / 32768f);
        if (!clip.SetData(samples, 0)) { throw new IOException("SOURCE_AUDIO_UNITY_INSTALL_FAILED"); }
        return new SourceVoicePreparedClip(
            index, clipName, expectedDuration, product, samples, clip);
    }

    private static void ValidateSourceVoiceProduct(
        ArenaNarrativeSpeechClipProductV01 product, string expectedName, double expectedDuration,
        string expectedSourceIdentity)
    {
        // Requires a matching clip name, a positive sample rate, samples present, four hashes in
        // the expected form, and the expected source session identity when one is given.
        if (!string.Equals(product.ClipName, expectedName, StringComparison.Ordinal)
            || product.SampleRate <= 0 || product.Samples == null || product.Samples.Length == 0
            || (!string.IsNullOrEmpty(expectedSourceIdentity)
                && !string.Equals(
                    product.SourceSessionIdentity, expectedSourceIdentity, StringComparison.Ordinal))
            || !IsSourceVoiceSha256(product.RouteSha256)
            || !IsSourceVoiceSha256(product.SourceSha256)
            || !IsSourceVoiceSha256(product.AcceptedDecodedSha256)
            || !IsSourceVoiceSha256(product.MaterializedSha256))
        {
            throw new InvalidDataException("SOURCE_AUDIO_AUTHENTICATED_PRODUCT_INVALID:"
                + expectedName);
        }

        // Uses the same 0.05 s tolerance as the synchronous path. For example, 44100 samples at
        // 22050 Hz give 2.0 s.
        double actualDuration = product.Samples.Length / (double)product.SampleRate;
        if (Math.Abs(actualDuration - expectedDuration) > 0.05d)
        {
            throw new InvalidDataException("SOURCE_AUDIO_DURATION_MISMATCH:"
                + expectedName + ":" + actualDuration.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters of lowercase hexadecimal only, so uppercase digits are
    /// rejected.
    /// </summary>
    private static bool IsSourceVoiceSha256(string value)
        => value.Length == 64 && value.All(character =>
            (character >= '0' && character <= '9')
            || (character >= 'a' && character <= 'f'));
}
