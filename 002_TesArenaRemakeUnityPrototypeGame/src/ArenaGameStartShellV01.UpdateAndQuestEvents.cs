/*
 * Runs the shell's per-frame work and its quest event handling. Update checks, in a fixed order,
 * for loading, persistence errors, the launcher, dialog closing and the cinematic screens before
 * any classic world logic runs. In the world it then handles shortcuts, attack input edges,
 * status-driven audio and messages, message expiry, the gameplay clock and gameplay input. The
 * quest narrative is pumped each world frame, and it can start a coroutine that moves the player
 * from the ending palace map back to the city map. DispatchQuestEvent copies the quest, journal
 * and item state before it dispatches an event, and it restores those copies if the product
 * mutations fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour
        , IArenaMapTransitionActivationSinkV01
        , IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Each early return below skips everything after it, including the
        /// UpdateOriginalAudioRuntime call at the end, unless a branch calls it itself just before
        /// returning.
        /// </summary>
        private void Update()
        {
            // Runs before the loading check, so descriptive text still expires while a loading
            // message is shown.
            if (ScreenState == ArenaGameStartScreenV01.ClassicWorldV01)
            {
                ExpireDescriptiveText();
            }

            // The cinematic main-thread pump and the source voice queue run every frame, even when
            // loading or a persistence error stops the rest of the frame.
            directCinematic.PumpMainThread();
            PumpSourceVoiceQueue();
            // While a loading message is non-empty, no input, dialog, cinematic or world logic
            // runs this frame.
            if (loadingOperationMessage.Length != 0)
            {
                return;
            }

            RefreshAnalogBindingEdges();
            // While waiting for release, the rebinding UI block is pushed to the next frame on
            // every frame. Once no key is held the wait ends, so the block lasts at least one
            // frame past the release of the last key.
            if (rebindingFinishWaitForRelease)
            {
                rebindingUiBlockedUntilFrame = Time.frameCount + 1;
                if (!Input.anyKey)
                {
                    rebindingFinishWaitForRelease = false;
                }
            }

            UpdateControllerVirtualPointer();
            // The pointer counts as held on either mouse button. For non-mouse control profiles,
            // holding the RightHand intent also counts, because && binds tighter than || here.
            classicInput.ObservePointer(
                Input.GetMouseButton(0)
                || Input.GetMouseButton(1)
                || settings.ControlProfile != ArenaControlProfileV01.Mouse
                    && IntentHeld(ArenaInputIntentV01.RightHand));

            // A persistence error stops the frame after input observation, so the pointer and
            // bindings stay current while nothing else runs.
            if (persistenceError.Length != 0)
            {
                return;
            }

            // While the launcher is visible, the only work is capturing a pending rebind, and only
            // on the Controls page.
            if (LauncherVisible)
            {
                if (launcherPage == ArenaLauncherPageV01.Controls
                    && rebindingIntent.HasValue)
                {
                    CaptureRebindingInput();
                }
                return;
            }

            // A closing dialog completes at once when pixelation is off. Otherwise it completes
            // once 0.65 s of real time has passed since the close started, and the frame ends
            // either way.
            if (classicDialogClosing)
            {
                if (!settings.PixelationEnabled
                    || Time.realtimeSinceStartup - classicDialogCloseStarted
                        >= 0.65f)
                {
                    CompleteClassicDialogClose();
                }
                return;
            }

            // Skipping is offered before the first voice clip plays: the first clip must be
            // scheduled and the phase must be PreparingFirst, or Paused with PreparingFirst as the
            // phase before the pause.
            var samplingRiaSkip =
                riaVoiceFirstScheduled != null
                && (riaVoicePhase == SourceVoicePhase.PreparingFirst
                    || riaVoicePhase == SourceVoicePhase.Paused
                        && riaVoicePhaseBeforePause
                            == SourceVoicePhase.PreparingFirst);
            if (samplingRiaSkip && CinematicSkipPressed())
            {
                StopRiaVoice();
                SetClassicState(ArenaGameStartScreenV01.RiaFadeToBlackDelayV01,
                    "RIA FADE TO BLACK");
                return;
            }

            UpdateVanillaSequence();
            UpdateOriginalPregameAudioRuntime();
            // A rest sequence in progress owns the world frame: audio is still updated, but
            // nothing below runs.
            if (ScreenState == ArenaGameStartScreenV01.ClassicWorldV01
                && UpdateSourceRestSequence())
            {
                UpdateOriginalAudioRuntime();
                return;
            }
            if (ScreenState == ArenaGameStartScreenV01.ClassicWorldV01)
            {
                UpdateRestElapsedMessage();
            }
            // Returns true while a quest cinematic plays or the ending return is under way, which
            // ends the frame here.
            if (ScreenState == ArenaGameStartScreenV01.ClassicWorldV01
                && PumpQuestNarrativePresentation())
            {
                return;
            }
            if (ScreenState == ArenaGameStartScreenV01.ClassicWorldV01
                && TryOpenSourceHolidayNotice())
            {
                return;
            }
            // Without a direct cinematic owner, the new game story closes on skip or after a fixed
            // 57.06 s of real time in that state. This does not return, so the checks below still
            // run this frame.
            if (directCinematicOwner != ArenaDirectCinematicSequenceOwnerV07.NewGameStory
                && ScreenState == ArenaGameStartScreenV01.NewGameStoryV01
                && (CinematicSkipPressed()
                    || Time.realtimeSinceStartup - stateEntered
                        > 57.06f))
            {
                SetClassicState(ArenaGameStartScreenV01.NewGameCloseV01,
                    "NEW GAME SCROLL CLOSE");
            }
            var elapsedRia = RiaPresentationElapsedSeconds();
            // The expected length is the sum of the known voice sequence durations, for example 10
            // + 20.5 = 30.5 s, with a fixed fallback when no durations are known.
            var expectedRia =
                riaVoiceSequenceDurations.Length == 0
                    ? 133.2746124267578
                    : riaVoiceSequenceDurations.Sum();
            // The Ria presentation ends on skip, or once the elapsed time reaches the expected
            // length. If the voice phase has failed, only a skip ends it. The direct cinematic
            // owner and clock are reset as well.
            if (ScreenState == ArenaGameStartScreenV01.RiaPresentationV01
                && (CinematicSkipPressed()
                    || riaVoicePhase != SourceVoicePhase.Failed
                        && elapsedRia >= expectedRia))
            {
                StopRiaVoice();
                directCinematicOwner = ArenaDirectCinematicSequenceOwnerV07.None;
                directCinematicClock.Reset();
                SetClassicState(ArenaGameStartScreenV01.RiaFadeToBlackDelayV01,
                    "RIA FADE TO BLACK");
            }

            if (ScreenState == ArenaGameStartScreenV01.ClassicCharacterCreationV01
                && rebindingIntent.HasValue)
            {
                CaptureRebindingInput();
            }
            // Everything below runs only in the classic world screen.
            if (ScreenState != ArenaGameStartScreenV01.ClassicWorldV01)
            {
                return;
            }

            HandleOriginalOptionHotkeys();
            ApplyClassicWorldViewport(false);
            AdvanceWildernessPresentationPrewarm();
            AdvanceWildernessContinuousStreaming();
            QueueWildernessPrewarmCandidates();
            AdvanceWildernessPrewarm();
            AdvanceWildernessRuntimePreparation();
            AdvancePendingSettlementGateActivation();
            // While the atlas review interface is open, only the player state is synchronized;
            // shortcuts, gameplay and the audio update are skipped.
            if (atlasReviewInterfaceOpen)
            {
                SynchronizeCanonicalPlayerState();
                return;
            }

            HandlePanelShortcuts();
            // True for any panel value except the three level-up and Oghma panels, including no
            // panel at all. Gameplay shortcuts also require that the panel does not claim them.
            var ordinaryPanelIsOpen = activePanel is not ("LEVELUPNOTICE"
                or "LEVELUP"
                or "OGHMA");
            var gameplayShortcutsOpen =
                ordinaryPanelIsOpen
                && !SourcePanelOwnsGameplayShortcuts(activePanel);
            // ClassicSave and QuickSave both call SaveGame, and ClassicRestore and QuickLoad both
            // call RequestLoadGame, each on the frame the intent goes down.
            if (gameplayShortcutsOpen
                && IntentDown(ArenaInputIntentV01.ClassicSave))
            {
                SaveGame();
            }

            if (gameplayShortcutsOpen
                && IntentDown(ArenaInputIntentV01.ClassicRestore))
            {
                RequestLoadGame();
            }
            if (gameplayShortcutsOpen
                && IntentDown(ArenaInputIntentV01.QuickSave))
            {
                SaveGame();
            }

            if (gameplayShortcutsOpen
                && IntentDown(ArenaInputIntentV01.QuickLoad))
            {
                RequestLoadGame();
            }
            // The F1 guide toggle works outside the production profile, or when the review guide
            // is available.
            if (!ProductionProfile || ReviewGuideAvailable)
            {
                if (Input.GetKeyDown(KeyCode.F1))
                {
                    DevelopmentGuideVisible = !DevelopmentGuideVisible;
                }
            }

            // Combat and status handling needs a game and an enabled playable controller that has
            // state.
            if (game != null
                && PlayableController != null
                && PlayableController.enabled
                && PlayableController.State != null)
            {
                // Fed the held state and frame number every frame, so ActiveTransaction reflects
                // the current press or release.
                attackInputEdge.Observe(AttackInputHeld(), Time.frameCount);
                var attack = attackInputEdge.ActiveTransaction;
                // An attack that has been released, but is neither completed nor cancelled, is
                // completed with false once the weapon is no longer attacking or recoiling.
                if (attack != null
                    && attack.ReleaseTick > 0
                    && !attack.Completed
                    && !attack.Cancelled
                    && PlayableController.State.Player.WeaponState
                        is not ArenaWeaponState.Attacking
                        and not ArenaWeaponState.Recoiling)
                {
                    attackInputEdge.Complete(false);
                }
                SynchronizeCanonicalPlayerState();
                ObserveOriginalDamagePresentation();
                // A status is handled once per change of value. Repeating the same status string
                // does not replay its audio or its message.
                if (!string.Equals(
                    lastPlayableStatus,
                    PlayableController.Status,
                    StringComparison.Ordinal))
                {
                    lastPlayableStatus = PlayableController.Status;
                    // Attack, impact and door statuses are left out of audio projection; every
                    // other new status is projected.
                    if (!lastPlayableStatus.StartsWith(
                            "ATTACK ",
                            StringComparison.Ordinal)
                        && !lastPlayableStatus.StartsWith(
                            "PLAYER IMPACT",
                            StringComparison.Ordinal)
                        && !lastPlayableStatus.StartsWith(
                            "ENEMY IMPACT",
                            StringComparison.Ordinal)
                        && !lastPlayableStatus.Contains(
                            "DOOR OPEN",
                            StringComparison.Ordinal)
                        && lastPlayableStatus
                            != "OPEN_SPELL_DOOR_OPEN"
                        && lastPlayableStatus
                            != "DOOR CLOSED")
                    {
                        ProjectOriginalAudioForStatus(lastPlayableStatus);
                    }
                    var hasSourceMessage = TrySourceGameplayMessage(
                        lastPlayableStatus,
                        out var messageType,
                        out var messageText,
                        out var messageSpeaker,
                        out var portraitRace);
                    if (hasSourceMessage)
                    {
                        // Combat result, interaction and notification messages take the adapter's
                        // interaction transaction count when an adapter exists. Every other
                        // message increments the local counter, so that counter only moves in the
                        // second branch.
                        var transactionId = gameplayAdapter != null
                            && messageType
                                is ArenaPlayerMessageTypeV03.CombatResult
                                or ArenaPlayerMessageTypeV03.Interaction
                                or ArenaPlayerMessageTypeV03.Notification
                            ? gameplayAdapter.InteractionTransactionCount
                            : ++statusTransactionSequence;
                        // Only the exact text "Critical strike..." passes 15 as the final
                        // argument; all other messages pass null.
                        var criticalHit = string.Equals(
                            messageText,
                            "Critical strike...",
                            StringComparison.Ordinal);
                        AddMessage(
                            messageText,
                            messageType,
                            transactionId,
                            messageSpeaker,
                            portraitRace,
                            criticalHit ? 15 : null);
                    }
                }

                // A dead player opens the death sequence once, because the DEATH panel then blocks
                // this branch. Otherwise a pending level-up is checked with false.
                if (!game.Dungeon.Player.Alive && activePanel != "DEATH")
                {
                    BeginEarlyDungeonDeath();
                }
                else
                {
                    TryOpenPendingLevelUp(false);
                }
            }

            // messageExpiry and messages are parallel lists removed from the front together. This
            // relies on the expiry times being in ascending order and on both lists staying the
            // same length.
            while (messageExpiry.Count > 0
                   && messageExpiry[0] <= Time.realtimeSinceStartup)
            {
                messageExpiry.RemoveAt(0);
                messages.RemoveAt(0);
            }

            // The gameplay clock and input advance only when no panel is open, so any panel pauses
            // world time.
            if (activePanel.Length == 0)
            {
                var desiredMinute = AdvanceActiveGameplayClock(Time.deltaTime);
                // When a minute passes, a pending level-up is checked with true. If it opens a
                // panel, the frame ends before gameplay input is driven.
                if (desiredMinute?.MinuteAdvanced == true)
                {
                    TryOpenPendingLevelUp(true);
                    if (activePanel.Length != 0)
                    {
                        SynchronizeCanonicalPlayerState();
                        UpdateOriginalAudioRuntime();
                        return;
                    }
                }
                DriveGameplayInput();
                // A wilderness window shift that has begun ends the frame after the audio update,
                // before the player state sync.
                if (TryBeginWildernessWindowShift())
                {
                    UpdateOriginalAudioRuntime();
                    return;
                }
                SynchronizeCanonicalPlayerState();
                UpdateDescriptiveTextRuntime();
            }
            UpdateOriginalAudioRuntime();
        }

        /// <summary>
        /// Clears the rest message after it expires, but never while a rest sequence is active.
        /// </summary>
        private void UpdateRestElapsedMessage()
        {
            if (activeRestSequence != null
                || restElapsedMessage.Length == 0
                || Time.realtimeSinceStartup < restElapsedMessageExpiresAt)
            {
                return;
            }

            restElapsedMessage = "";
            restElapsedMessageExpiresAt = 0f;
        }

        /// <summary>
        /// True only when the campaign is complete, both the map loader and the world runtime are
        /// on the palace map, and the palace map state lacks the return transition id. A successful
        /// return writes that id, so the return happens once.
        /// </summary>
        private bool MainQuestEndingReturnRequired()
        {
            if (game == null
                || MapLoader == null
                || PlayableController == null
                || !game.Universal.Engines.QuestRuntime.MainCampaign.CampaignComplete
                || !string.Equals(MapLoader.CurrentMapId,
                    "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                    StringComparison.Ordinal)
                || !string.Equals(game.Universal.WorldRuntime.CurrentMapId,
                    "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                    StringComparison.Ordinal))
            {
                return false;
            }
            return game.Universal.WorldRuntime.Maps.TryGetValue(
                       "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01",
                       out var state)
                   && !state.TransitionStateById.ContainsKey(
                       MainQuestEndingReturnTransitionId);
        }

        /// <summary>
        /// Returns true for as long as the return is required, even while the coroutine is running,
        /// so the caller keeps yielding the frame. A failure is recorded per game object, which
        /// stops retries for that game; a different game object can try again.
        /// </summary>
        private bool TryBeginMainQuestEndingReturn()
        {
            if (!MainQuestEndingReturnRequired()
                || ReferenceEquals(failedMainQuestEndingReturn, game))
            {
                return false;
            }
            if (!transitionInProgress)
            {
                // Pauses the simulation and blocks input before the coroutine starts, so no
                // gameplay runs during the one-frame wait.
                transitionInProgress = true;
                ApplyProductSimulationPause(true);
                gameplayInputState =
                    ArenaGameplayInputStateV03.MapTransitionBlocked;
                ScreenState = ArenaGameStartScreenV01.MapTransitionBlockedV01;
                Status = "RETURNING TO IMPERIAL CITY";
                StartCoroutine(ReturnFromMainQuestEnding(game));
            }
            return true;
        }

        private IEnumerator ReturnFromMainQuestEnding(
            ArenaNewGameStateV01 expectedGame)
        {
            // Waits one frame, then stops if the game object was replaced in the meantime.
            yield return null;
            if (!ReferenceEquals(game, expectedGame))
            {
                yield break;
            }
            try
            {
                // The conditions are checked again after the wait, and a failure is thrown into
                // the catch below.
                if (!MainQuestEndingReturnRequired()
                    || MapLoader == null
                    || PlayableController == null)
                {
                    throw new InvalidOperationException(
                        "MAIN_QUEST_ENDING_RETURN_STATE_REQUIRED");
                }
                var transitionWorld = expectedGame.Universal.WorldRuntime;
                // The current palace state is captured before the load. transitionState therefore
                // refers to the palace map state and not to the city.
                MapLoader.CaptureCurrentState(transitionWorld);
                var transitionState = transitionWorld.RequireCurrent();
                // Loads the city map with the current session and world generation ids and a new
                // map generation id. The boolean after the ids says whether the world already
                // holds state for the city map.
                var load = MapLoader.LoadRegisteredMap(
                    transitionWorld,
                    "ARENA-MAP-LOCATION-P08-S00",
                    null,
                    null,
                    null,
                    transitionState.GameSessionGenerationId,
                    transitionState.WorldGenerationId,
                    NextMapGenerationId(),
                    transitionWorld.Maps.ContainsKey("ARENA-MAP-LOCATION-P08-S00"),
                    true,
                    true,
                    null,
                    null);
                // Success needs a PASS result, the expected map id and zero unload residue.
                // Anything else is thrown as a load failure.
                if (!string.Equals(load.Result, "PASS", StringComparison.Ordinal)
                    || !string.Equals(load.MapId,
                        "ARENA-MAP-LOCATION-P08-S00",
                        StringComparison.Ordinal)
                    || load.UnloadResidueCount != 0)
                {
                    throw new InvalidOperationException(
                        "MAIN_QUEST_ENDING_CITY_LOAD_FAILED");
                }

                ClearTransientAudioAfterDestinationLoad();

                // The automap package and projection are cleared so they are built again for the
                // new map instead of showing the palace.
                expectedGame.Universal.WorldMap.CurrentLocationId = load.LocationId;
                expectedGame.Universal.WorldMap.State =
                    ArenaWorldMapStateV01.OpenMap;
                loadedWorldMapId = load.MapId;
                currentAutomapPackage = null;
                currentAutomapProjection = null;
                currentAutomapPackageMapId = "";
                ClearDepartedMapDescriptiveText();
                transitionWorld.ReturnContextByDestinationMapId.Remove(
                    "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01");
                // Writing this id into the palace map state makes MainQuestEndingReturnRequired
                // false from now on. The mutation sequence is then bumped and the world validated.
                transitionState.TransitionStateById[
                    MainQuestEndingReturnTransitionId] =
                    "LAST_COMMITTED:" + load.MapId;
                transitionState.MutationSequence++;
                transitionWorld.Validate();
                RefreshCitizenDialogueContext();
                PlayableController.SynchronizePlayerTransformProjection();
                SynchronizeCanonicalPlayerState();
                CommitCurrentMapTransitionBoundary();
                DispatchQuestLocationArrival(load);
                acceptedTransitionSequence++;
                Status = "RETURNED TO IMPERIAL CITY";
                // Leaving the try still runs the finally block, which restores the world screen.
                yield break;
            }
            catch (Exception error)
            {
                // Recording the failed game stops TryBeginMainQuestEndingReturn from retrying it
                // every frame; the player is told to reload.
                failedMainQuestEndingReturn = expectedGame;
                Debug.LogError("MAIN_QUEST_ENDING_RETURN_FAILED:" + error);
                Status = "ENDING RETURN FAILED: " + error.Message;
                AddMessage(
                    "Returning to Imperial City could not be completed. "
                    + "Please reload your save.",
                    ArenaPlayerMessageTypeV03.SystemError,
                    0,
                    "SYSTEM",
                    "PLAYER");
            }
            finally
            {
                // Runs on success and on failure. It restores the world screen, clears the panel,
                // reapplies the viewport and unpauses, but only if the game was not replaced.
                if (ReferenceEquals(game, expectedGame))
                {
                    transitionInProgress = false;
                    ScreenState = ArenaGameStartScreenV01.ClassicWorldV01;
                    activePanel = "";
                    ApplyClassicWorldViewport(true);
                    ApplyProductSimulationPause(false);
                }
            }
        }

        /// <summary>
        /// Returns true when the narrative owns the frame. The order is: the ending return,
        /// creating the narrative lazily when any quest output is pending, finishing an active
        /// cinematic, then starting a new one, then viewport text and standalone audio.
        /// </summary>
        private bool PumpQuestNarrativePresentation()
        {
            if (game == null)
            {
                return false;
            }
            if (TryBeginMainQuestEndingReturn())
            {
                return true;
            }
            if (questNarrative == null)
            {
                var quests = game.Universal.Engines.QuestRuntime;
                if (quests.Cinematics.Pending.Count == 0
                    && quests.PendingTextRequests.Count == 0
                    && quests.PendingAudioRequests.Count == 0)
                {
                    return false;
                }
                if (!TryEnsureQuestNarrative())
                {
                    return false;
                }
            }
            var narrative = questNarrative;
            if (!narrative.Bound)
            {
                return false;
            }
            var now = Time.realtimeSinceStartup;
            if (narrative.CinematicActive)
            {
                // False means the cinematic is still playing, so its media is projected again and
                // the frame stays owned.
                if (!narrative.TryCompleteActiveCinematic(
                        now,
                        CinematicSkipPressed(),
                        game.Universal.WorldMap.WorldMinutes,
                        game.Rpg.DisplayLevel,
                        out var cinematicCompletion))
                {
                    ProjectActiveQuestCinematicMedia();
                    return true;
                }
                StopRiaVoice();
                activeQuestSpeechSequenceIndex = -1;
                // Finishing a cinematic can complete the campaign, so the ending return is checked
                // before the simulation unpauses.
                if (TryBeginMainQuestEndingReturn())
                {
                    return true;
                }
                ApplyProductSimulationPause(false);
                UpdateOriginalAudioRuntime();
                Status = "QUEST CINEMATIC COMPLETE";
                // After the forced Jagar travel cinematic, the deferred destination is cleared
                // before traveling, so the travel runs only once.
                if (ArenaQuestNarrativeProductRuntimeV01
                        .IsForcedJagarTravelCompleted(cinematicCompletion)
                    && deferredQuestTravelLocationId.Length != 0)
                {
                    var destination = deferredQuestTravelLocationId;
                    deferredQuestTravelLocationId = "";
                    ExecuteWorldTravel(
                        travelLocations.Require(destination),
                        false);
                    return true;
                }
            }

            // A new cinematic does not start while a panel is open or the rest message is showing.
            if (activePanel.Length != 0)
            {
                return false;
            }
            if (restElapsedMessage.Length != 0)
            {
                return false;
            }
            if (narrative.TryBeginNextCinematic(now, out var request))
            {
                ApplyProductSimulationPause(true);
                // The cursor is unlocked and hidden while the cinematic plays.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = false;
                ProjectActiveQuestCinematicMedia();
                Status = "QUEST CINEMATIC — " + narrative.ActiveSourceName;
                return true;
            }
            // Viewport text is taken only when none is shown. It lasts 5 s plus 0.045 s per
            // character, clamped to 8–24 s: 100 characters gives 9.5 s, 20 characters gives 8 s,
            // and 500 characters gives 24 s.
            if (activeDescriptiveText.Length == 0
                && narrative.TryTakeViewportText(out var text)
                && text != null)
            {
                activeDescriptiveText = text.Text;
                activeDescriptiveTextExpiresAt = Time.realtimeSinceStartup
                    + Mathf.Clamp(5f + activeDescriptiveText.Length * 0.045f, 8f, 24f);
            }
            // Audio errors are logged and swallowed. Because the method returns false, the rest of
            // Update still runs this frame.
            if (narrative.TryTakeStandaloneAudio(out var audio)
                && audio != null
                && originalAudio != null)
            {
                try
                {
                    originalAudio.PlayCinematicMusic(
                        audio.EventId,
                        ArenaQuestNarrativeProductRuntimeV01.OriginalAudioSourceFor(
                            audio.AudioEventId));
                }
                catch (Exception error)
                {
                    Debug.LogError("QUEST_AUDIO_FAILED:" + error.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no game or no bound narrative; otherwise it returns the
        /// transaction, rolled back if needed.
        /// </summary>
        private ArenaQuestTransactionResultV01 DispatchQuestEvent(
            ArenaQuestEventKindV01 kind,
            Action<ArenaQuestEventV01> configure = null)
        {
            if (game == null || !TryEnsureQuestNarrative())
            {
                return null;
            }
            var narrative = questNarrative;
            if (!narrative.Bound)
            {
                return null;
            }
            // JSON round trips make deep copies of the quest and journal state as a preimage, and
            // a null result throws. The item runtime is cloned only when controller state exists.
            var questBeforeDispatch =
                JsonSerializer.Deserialize<ArenaQuestRuntimeStateV01>(
                    JsonSerializer.Serialize(
                        game.Universal.Engines.QuestRuntime))
                ?? throw new InvalidOperationException(
                    "QUEST_PRODUCT_PREIMAGE_REQUIRED");
            var journalBeforeDispatch =
                JsonSerializer.Deserialize<ArenaJournalStateV01>(
                    JsonSerializer.Serialize(game.Journal))
                ?? throw new InvalidOperationException(
                    "QUEST_JOURNAL_PREIMAGE_REQUIRED");
            var playerItemsBeforeDispatch =
                PlayableController?.State?.ItemRuntime.Clone();
            // World minutes and display level are clamped to zero or more. configure runs
            // afterwards and can overwrite any field.
            var questEvent = new ArenaQuestEventV01
            {
                Kind = kind,
                WorldMinutes = Math.Max(0, game.Universal.WorldMap.WorldMinutes),
                DisplayLevel = Math.Max(0, game.Rpg.DisplayLevel)
            };
            configure?.Invoke(questEvent);
            // Travel requests carry the gold amount, taken from the controller inventory when
            // possible. It is clamped to 0..int.MaxValue, so 3,000,000,000 becomes 2147483647 and
            // -5 becomes 0, and the checked cast cannot overflow. This replaces any IntegerValue
            // set by configure.
            if (kind == ArenaQuestEventKindV01.NpcLocationTravelRequested)
            {
                var gold = PlayableController?.State != null
                    ? (long)PlayableController.State.ItemRuntime.Inventory.Gold
                    : game.Rpg.Gold;
                questEvent.IntegerValue = checked((int)Math.Min(int.MaxValue,
                    Math.Max(0L, gold)));
            }
            // This matches an accepted travel request, or any dungeon entry. Context is attached
            // only for artifact retrieval quests with allocation version 1 or higher: for travel
            // the quest id must match, and for a committed quest the item and destination must
            // match.
            if (kind == ArenaQuestEventKindV01.NpcLocationTravelRequested
                && questEvent.DialogueChoice == ArenaQuestDialogueChoiceV01.Accept
                || kind == ArenaQuestEventKindV01.DungeonEntered)
            {
                if (game.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(
                        quest => quest.Family
                                     == ArenaQuestFamilyV01.ArtifactRetrieval
                                 && quest.ArtifactDungeonAllocationVersion >= 1
                                 && (kind == ArenaQuestEventKindV01.NpcLocationTravelRequested
                                     && quest.QuestInstanceId == questEvent.QuestId
                                     || quest.Lifecycle
                                            == ArenaQuestLifecycleV01.Committed
                                     && quest.ArtifactMapItemId
                                            == questEvent.ItemId
                                     && quest.DestinationLocationId
                                            == questEvent.LocationId)))
                {
                    questEvent.ArtifactDungeonContext =
                        new ArenaArtifactDungeonContextV01
                        {
                            Locations = travelLocations,
                            RevealedLocationIds =
                                game.Universal.WorldMap.RevealedLocationIds,
                            OriginalNameChunks =
                                LoadGeneratedQuestCitizenDialogueCatalog()
                                    .NameChunks
                        };
                }
            }
            var transaction = narrative.Dispatch(questEvent);
            // When a committed transaction's product mutations fail, the quest, journal and item
            // preimages are restored and the narrative is rebound. The transaction is then marked
            // uncommitted, with the failure in its code.
            if (transaction.Committed
                && !TryApplyQuestProductMutations(
                    transaction,
                    out var mutationFailure))
            {
                game.Universal.Engines.QuestRuntime = questBeforeDispatch;
                game.Journal = journalBeforeDispatch;
                if (playerItemsBeforeDispatch != null
                    && PlayableController?.State != null)
                {
                    PlayableController.State.ItemRuntime.CopyFrom(
                        playerItemsBeforeDispatch);
                }
                narrative.Bind(game);
                RefreshQuestDungeonNames(game, narrative.Registry);
                transaction.Committed = false;
                transaction.Code =
                    "QUEST_PRODUCT_TRANSACTION_ROLLED_BACK:" + mutationFailure;
            }
            // Only committed transactions project the lasting world map reveals and the assigned
            // dungeon names.
            if (transaction.Committed)
            {
                ArenaQuestNarrativeProductRuntimeV01.ProjectDurableWorldMapReveals(
                    game.Universal.Engines.QuestRuntime,
                    game.Universal.WorldMap,
                    narrative.Registry);
                ArenaQuestDungeonNameRuntimeV01.ProjectAssignedNames(
                    travelLocations,
                    game.Universal.Engines.QuestRuntime);
            }
            if (transaction.Committed)
            {
                Status = "QUEST EVENT — " + transaction.Code;
            }
            // Only the first dialogue request opens a dialogue.
            if (transaction.DialogueRequests.Count != 0)
            {
                OpenQuestDialogue(transaction.DialogueRequests[0]);
            }
            return transaction;
        }
    }
}
