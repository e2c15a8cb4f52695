using System;
using System.Collections;
using System.IO;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using FirstPersonEquipment = TesArenaRemake.Foundation.GameStart.ArenaFirstPersonEquipmentResolverV01;
using FirstPersonFamily = TesArenaRemake.Foundation.GameStart.ArenaFirstPersonFamilyV01;
using LauncherResolution = TesArenaRemake.Foundation.GameStart.ArenaLauncherResolutionRegistryV01;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        private void UpdateOriginalPregameAudioRuntime()
        {
            if (originalAudio == null || !originalAudio.RegistryBound) return;
            // && binds tighter than ||, so the pause overlay silences pregame audio only when
            // settings return to gameplay. Clearing the identity makes the cue project again on
            // the next pregame screen.
            if (ScreenState == ArenaGameStartScreenV01.PlayableRuntime ||
                ScreenState == ArenaGameStartScreenV01.GameplayPauseOverlay && settingsReturnToGameplay)
            {
                originalPregameAudioCueIdentity = "";
                return;
            }

            var cue = ArenaOriginalPregameAudioAuthorityV01.CueFor(ScreenState);
            string cueId = cue.IsSilent ? "PREGAME:SILENT" : "PREGAME:" + cue.OwnerId;
            // The cue is projected only when its identity changes, so repeated calls on the same
            // screen do not restart music.
            if (cueId == originalPregameAudioCueIdentity) return;
            originalPregameAudioCueIdentity = cueId;

            // A silent cue stops the music. Otherwise a context id wins over the owner and
            // source-name pair.
            if (cue.IsSilent) originalAudio.StopStateOwnedMusic();
            else if (cue.ContextId.Length != 0) originalAudio.ProjectMusicContext(cue.ContextId);
            else originalAudio.ProjectSourceMusic(cue.OwnerId, cue.SourceName);
        }

        private void ProjectOriginalCreatureAudioTransitions(string mapId, string levelId)
        {
            if (originalAudio == null || PlayableController == null) return;
            // Null ids count as empty. For example, map "A" with a null level gives "A|".
            string identity = (mapId ?? "") + "|" + (levelId ?? "");
            var actors = PlayableController.ActiveActorRuntimes;

            // On a map or level change the current actor states are only recorded as a baseline.
            // No removal or idle sounds fire on that frame for states seen before arriving.
            if (!string.Equals(originalAudioActorMapIdentity, identity, StringComparison.Ordinal))
            {
                originalAudio.ClearCreatureVocalizations();
                originalAudioActorStates.Clear();
                originalAudioActorUpdateSequences.Clear();
                foreach (var actor in actors)
                    if (actor != null &&
                        actor.isActiveAndEnabled &&
                        !string.IsNullOrWhiteSpace(actor.StableInstanceId))
                    {
                        originalAudio.PrepareCreatureVocalization(actor.ActorTemplateId);
                        originalAudioActorStates[actor.StableInstanceId] =
                            actor.FoundationState.State;
                        originalAudioActorUpdateSequences[actor.StableInstanceId] =
                            actor.SourceSimulationUpdateSequence;
                    }
                originalAudioActorMapIdentity = identity;
                return;
            }

            originalAudioActiveActorIds.Clear();
            foreach (var actor in actors)
                if (actor != null &&
                    actor.isActiveAndEnabled &&
                    !string.IsNullOrWhiteSpace(actor.StableInstanceId))
                    originalAudioActiveActorIds.Add(actor.StableInstanceId);

            // Collection mutation is kept outside the enumeration that observed it.
            originalAudioStaleActorIds.Clear();
            // Stale ids are collected first and removed afterwards, because removing from the
            // dictionary while enumerating its keys would throw.
            foreach (string observed in originalAudioActorStates.Keys)
                if (!originalAudioActiveActorIds.Contains(observed))
                    originalAudioStaleActorIds.Add(observed);
            foreach (string stale in originalAudioStaleActorIds)
            {
                originalAudio.StopCreatureVocalization(stale);
                originalAudioActorStates.Remove(stale);
                originalAudioActorUpdateSequences.Remove(stale);
            }

            ArenaPopulationActorRuntime nearestEligible = null;
            bool nearestEligibleTransitioned = false;
            bool sourceAudioCanIdle =
                ScreenState == ArenaGameStartScreenV01.PlayableRuntime &&
                activePanel.Length == 0 &&
                !PlayableController.SimulationFrozen;
            var player = PlayableController.PlayerPoint();
            originalAudio.RefreshCreatureVoices(player);
            foreach (var actor in actors)
            {
                if (actor == null ||
                    !actor.isActiveAndEnabled ||
                    string.IsNullOrWhiteSpace(actor.StableInstanceId))
                    continue;

                var after = actor.FoundationState.State;
                // An actor without a recorded sequence counts as not updated, so its first
                // observed frame can never trigger an idle vocalization.
                bool actorUpdated =
                    originalAudioActorUpdateSequences.TryGetValue(
                        actor.StableInstanceId,
                        out long previousActorUpdateSequence) &&
                    actor.SourceSimulationUpdateSequence > previousActorUpdateSequence;
                originalAudioActorUpdateSequences[actor.StableInstanceId] =
                    actor.SourceSimulationUpdateSequence;
                // Idle audio needs the playable screen, no open panel, an unfrozen simulation and
                // an unfrozen living actor with a creature source, within distance 800 of the
                // player. Each later qualifying actor in list order replaces the candidate.
                if (sourceAudioCanIdle &&
                    actor.FoundationState.Alive &&
                    !actor.FoundationState.SimulationFrozen &&
                    ArenaOriginalCreatureAudioAuthorityV01.TrySourceFor(
                        actor.ActorTemplateId,
                        out _) &&
                    ArenaOriginalAiMath.ApproximateDistance(
                        actor.FoundationState.Position,
                        player) < 800)
                {
                    nearestEligible = actor;
                    nearestEligibleTransitioned = actorUpdated;
                    originalAudio.PrepareCreatureVocalization(actor.ActorTemplateId);
                }
                // Only actors with a recorded previous state can emit removal sounds. The wail
                // plays only when the template has a source, and the body fall always follows it.
                if (originalAudioActorStates.TryGetValue(actor.StableInstanceId, out var before) &&
                    ArenaOriginalCreatureAudioAuthorityV01.EmitsOnSourceRemovalTransition(
                        before,
                        after))
                {
                    // Preserve ordered wail→body-fall semantics for any feasible transition.
                    if (ArenaOriginalCreatureAudioAuthorityV01.TrySourceFor(
                        actor.ActorTemplateId,
                        out _))
                        originalAudio.PlayCreatureVocalization(actor, player, true);
                    originalAudio.PlaySemanticEvent("ACTOR_BODY_FALL");
                }
                originalAudioActorStates[actor.StableInstanceId] = after;
            }

            // Random.Range with ints excludes the upper bound, so the roll is 0 to 65535. It
            // happens only when a candidate exists and that candidate advanced its sequence this
            // frame.
            if (nearestEligible != null && nearestEligibleTransitioned &&
                ArenaOriginalCreatureAudioAuthorityV01.EmitsOnSourceActorUpdate(
                    UnityEngine.Random.Range(0, 65536)))
                originalAudio.PlayCreatureVocalization(
                    nearestEligible,
                    player,
                    false);
        }

        private void ProjectOriginalAudioForStatus(string status)
        {
            if (originalAudio == null || !originalAudio.RegistryBound || string.IsNullOrWhiteSpace(status)) return;
            // The door checks come first, so door statuses never fall through to the event table.
            // Closing reuses the word of the last opened door, and an empty word plays nothing.
            if (status.Contains("DOOR OPEN", StringComparison.Ordinal) ||
                status == "OPEN_SPELL_DOOR_OPEN")
            {
                try
                {
                    string doorWord = PlayableController?.LastOpenedDoorSourceWord ?? "";
                    if (doorWord.Length != 0) originalAudio.PlayDoorOpen(doorWord);
                }
                catch (Exception ex)
                {
                    string doorLatch = "DOOR_OPEN:" + ex.Message;
                    // The latch set holds event plus message, so each distinct failure is logged
                    // once. This set is shared with PlaySemanticAudioEvent.
                    if (originalAudioDiagnosticLatches.Add(doorLatch))
                        Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + doorLatch);
                }
                return;
            }
            if (status == "DOOR CLOSED")
            {
                try
                {
                    string doorWord = PlayableController?.LastOpenedDoorSourceWord ?? "";
                    if (doorWord.Length != 0) originalAudio.PlayDoorClose(doorWord);
                }
                catch (Exception ex)
                {
                    string doorLatch = "DOOR_CLOSE:" + ex.Message;
                    if (originalAudioDiagnosticLatches.Add(doorLatch))
                        Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + doorLatch);
                }
                return;
            }
            // Order matters. A bow attack is tested before the generic swing, and a ranged impact
            // before a weapon or armor impact before a plain hit. A status that matches nothing
            // yields "" and plays no sound.
            string eventId = status == "WIZARD_LOCK_APPLIED"
                ? "INVALID_OR_LOCKED"
                : status.StartsWith("ATTACK ", StringComparison.Ordinal) &&
                    PlayableController?.State?.Player.EquippedWeaponId is string weaponId &&
                    FirstPersonEquipment.Resolve(weaponId)
                    == FirstPersonFamily.Bow
                    ? "PLAYER_ARROW_RELEASE"
                : status.StartsWith("ATTACK ", StringComparison.Ordinal)
                    ? "PLAYER_WEAPON_SWING"
                : status.StartsWith("PLAYER IMPACT", StringComparison.Ordinal) &&
                    (PlayableController?.LastPlayerImpactWasRanged ?? false)
                    ? "ARROW_IMPACT"
                : status.StartsWith("PLAYER IMPACT", StringComparison.Ordinal) &&
                    (PlayableController?.LastPlayerImpactUsesWeaponOrArmorSound ?? false)
                    ? "WEAPON_OR_ARMOR_IMPACT"
                : status.StartsWith("PLAYER IMPACT", StringComparison.Ordinal)
                    ? "ENEMY_HIT"
                : status.StartsWith("ENEMY IMPACT", StringComparison.Ordinal) &&
                    (PlayableController?.LastEnemyImpactUsesWeaponOrArmorSound ?? false)
                    ? "WEAPON_OR_ARMOR_IMPACT"
                : status.StartsWith("ENEMY IMPACT", StringComparison.Ordinal)
                    ? "PLAYER_HIT"
                : status.StartsWith("PLAYER DEAD", StringComparison.Ordinal)
                    ? (game?.SexVariant == true ? "PLAYER_DEATH_FEMALE" : "PLAYER_DEATH_MALE")
                : status.Contains("DEFEATED", StringComparison.Ordinal)
                    ? "ACTOR_BODY_FALL"
                : status.StartsWith("LOCKED", StringComparison.Ordinal)
                    ? "INVALID_OR_LOCKED"
                : status.Contains("NOTICED", StringComparison.Ordinal)
                    ? "THEFT_NOTICED"
                : status.StartsWith("WEAPON BROKEN", StringComparison.Ordinal)
                    ? "WEAPON_OR_ARMOR_IMPACT"
                    : "";
            if (eventId.Length == 0) return;
            try { originalAudio.PlaySemanticEvent(eventId); }
            catch (Exception ex)
            {
                string latch = eventId + ":" + ex.Message;
                if (originalAudioDiagnosticLatches.Add(latch)) Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + latch);
            }
        }

        private void PlaySemanticAudioEvent(string eventId)
        {
            if (originalAudio == null || !originalAudio.RegistryBound) return;
            try { originalAudio.PlaySemanticEvent(eventId); }
            catch (Exception ex)
            {
                string latch = eventId + ":" + ex.Message;
                if (originalAudioDiagnosticLatches.Add(latch)) Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + latch);
            }
        }
    
        private void LoadPersistentAudioSettings()
        {
            // Current values are the defaults when no preference exists. Stored values are
            // clamped, so 1.4 loads as 1 and -0.2 as 0.
            settings.MusicVolume = Mathf.Clamp01(
                PlayerPrefs.GetFloat(MusicVolumePreference, settings.MusicVolume));
            settings.EffectsVolume = Mathf.Clamp01(
                PlayerPrefs.GetFloat(EffectsVolumePreference, settings.EffectsVolume));
            settings.FootstepsVolume = Mathf.Clamp01(
                PlayerPrefs.GetFloat(FootstepsVolumePreference, settings.FootstepsVolume));
            settings.Validate();
        }

        private void LoadPersistentLauncherSettings()
        {
            string textToLoad = null;
            // The validator parses each candidate only to test it. Text is adopted only if it
            // validates, and null text makes LoadOrDefaults return defaults.
            if (ArenaNativeFileRecoveryV01.TryReadValidated(
                launcherSettingsPath,
                value =>
                {
                    ArenaLauncherSettingsPersistenceV01.LoadOrDefaults(
                        value,
                        out string validationResult);
                    return string.Equals(
                        validationResult,
                        "LOADED",
                        StringComparison.Ordinal);
                },
                out string candidateText,
                out string recoveryResult))
                textToLoad = candidateText;
            var loaded = ArenaLauncherSettingsPersistenceV01.LoadOrDefaults(
                textToLoad,
                out string result);
            // UNRECOVERABLE overrides whatever the load reported, so the corrupt-file warning wins
            // over the backup warning.
            if (string.Equals(
                recoveryResult,
                "UNRECOVERABLE",
                StringComparison.Ordinal))
                result = "DEFAULTS_CORRUPT_FILE";
            // On any result other than LOADED, the in-memory profile, volume and control values
            // are carried into the loaded object, so the Apply below does not reset them to
            // defaults.
            if (!string.Equals(result, "LOADED", StringComparison.Ordinal))
            {
                loaded.HudProfile = settings.HudProfile;
                loaded.ControlProfile = settings.ControlProfile;
                loaded.SkipIntro = settings.SkipIntro;
                loaded.UiScale = settings.UiScale;
                loaded.ModernTextScale = settings.ModernTextScale;
                loaded.ControllerSensitivity = settings.ControllerSensitivity;
                loaded.MasterVolume = settings.MasterVolume;
                loaded.MusicVolume = settings.MusicVolume;
                loaded.EffectsVolume = settings.EffectsVolume;
                loaded.FootstepsVolume = settings.FootstepsVolume;
                loaded.Controls =
                    ArenaUserControlSettingsV01.Capture(settings);
            }
            loaded.Apply(settings);
            launcherOriginalArenaPath = loaded.OriginalArenaPath;
            launcherDisplayMode = loaded.DisplayMode;
            launcherVSync = loaded.VSync;
            launcherFrameRateLimit = loaded.FrameRateLimit;
            launcherInstallValidation =
                ArenaPublicLauncherContentAuthorityV01.Validate(
                    launcherOriginalArenaPath);
            // The configured path is replaced by the resolved one only when the install can play
            // and is not a verified hydrated store.
            if (launcherInstallValidation.CanPlay &&
                !ArenaPublicLauncherContentAuthorityV01
                    .IsVerifiedHydratedStore(
                        launcherInstallValidation))
                launcherOriginalArenaPath =
                    launcherInstallValidation.ResolvedPath;
            if (string.Equals(
                result,
                "DEFAULTS_CORRUPT_FILE",
                StringComparison.Ordinal))
                Debug.LogWarning(
                    "LAUNCHER_SETTINGS_CORRUPT_DEFAULTS_RESTORED");
            else if (string.Equals(
                    recoveryResult,
                    "BACKUP_RECOVERED",
                    StringComparison.Ordinal) ||
                string.Equals(
                    recoveryResult,
                    "BACKUP_LOADED_PRIMARY_RESTORE_FAILED",
                    StringComparison.Ordinal))
                Debug.LogWarning(
                    "LAUNCHER_SETTINGS_BACKUP_RECOVERED:" + recoveryResult);
        }

        private void PersistLauncherSettings()
        {
            // A blank path skips saving silently. Only IO and access errors become a status, and
            // any other exception propagates.
            if (string.IsNullOrWhiteSpace(launcherSettingsPath)) return;
            string text = ArenaLauncherSettingsPersistenceV01.Save(
                ArenaLauncherSettingsV01.Capture(
                    settings,
                    launcherOriginalArenaPath,
                    launcherDisplayMode,
                    launcherVSync,
                    launcherFrameRateLimit));
            try
            {
                ArenaNativeFileRecoveryV01.WriteAtomic(
                    launcherSettingsPath,
                    text);
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException)
            {
                Status = "LAUNCHER SETTINGS SAVE FAILED: " + ex.Message;
                Debug.LogError(Status);
            }
        }

        private void ApplyLauncherDisplaySettings()
        {
            // Resolution is looked up and Fullscreen, vsync and frame limit are set even in batch
            // mode. Only the actual window change is skipped there.
            var resolution = LauncherResolution.Require(
                settings.Width,
                settings.Height);
            settings.Fullscreen =
                launcherDisplayMode != ArenaLauncherDisplayModeV01.Windowed;
            QualitySettings.vSyncCount = launcherVSync ? 1 : 0;
            Application.targetFrameRate = launcherFrameRateLimit;
            if (Application.isBatchMode) return;
            FullScreenMode mode = launcherDisplayMode switch
            {
                ArenaLauncherDisplayModeV01.BorderlessFullscreen =>
                    FullScreenMode.FullScreenWindow,
                ArenaLauncherDisplayModeV01.ExclusiveFullscreen =>
                    FullScreenMode.FullScreenWindow,
                ArenaLauncherDisplayModeV01.Windowed =>
                    FullScreenMode.Windowed,
                _ => throw new InvalidOperationException(
                    "LAUNCHER_DISPLAY_MODE_INVALID")
            };
            int outputWidth = resolution.OutputWidth;
            int outputHeight = resolution.OutputHeight;
            if (UsesPointScaledBorderlessOutput)
            {
                var displayInfo = Screen.mainWindowDisplayInfo;
                // A zero display size falls back to the system size. If both are zero, the
                // resolution's output size is kept.
                int pointWidth = displayInfo.width > 0
                    ? displayInfo.width
                    : Display.main.systemWidth;
                int pointHeight = displayInfo.height > 0
                    ? displayInfo.height
                    : Display.main.systemHeight;
                if (pointWidth > 0 && pointHeight > 0)
                {
                    outputWidth = pointWidth;
                    outputHeight = pointHeight;
                }
            }
            Screen.SetResolution(outputWidth, outputHeight, mode);
        }

        private void LoadPersistentControlSettings()
        {
            string textToLoad = null;
            if (ArenaNativeFileRecoveryV01.TryReadValidated(
                controlSettingsPath,
                value =>
                {
                    ArenaUserControlSettingsPersistenceV01.LoadOrDefaults(
                        value,
                        out string validationResult);
                    return string.Equals(
                        validationResult,
                        "LOADED",
                        StringComparison.Ordinal);
                },
                out string candidateText,
                out string recoveryResult))
                textToLoad = candidateText;
            var loaded =
                ArenaUserControlSettingsPersistenceV01.LoadOrDefaults(
                    textToLoad,
                    out string result);
            // As with launcher settings, UNRECOVERABLE forces the corrupt-defaults result.
            if (string.Equals(
                recoveryResult,
                "UNRECOVERABLE",
                StringComparison.Ordinal))
                result = "DEFAULTS_CORRUPT_FILE";
            loaded.Apply(settings);
            if (string.Equals(
                result,
                "DEFAULTS_CORRUPT_FILE",
                StringComparison.Ordinal))
                Debug.LogWarning(
                    "CONTROL_SETTINGS_CORRUPT_DEFAULTS_RESTORED");
            else if (string.Equals(
                    recoveryResult,
                    "BACKUP_RECOVERED",
                    StringComparison.Ordinal) ||
                string.Equals(
                    recoveryResult,
                    "BACKUP_LOADED_PRIMARY_RESTORE_FAILED",
                    StringComparison.Ordinal))
                Debug.LogWarning(
                    "CONTROL_SETTINGS_BACKUP_RECOVERED:" + recoveryResult);
        }

        private void SavePersistentControlSettings()
        {
            var controls = ArenaUserControlSettingsV01.Capture(settings);
            string text =
                ArenaUserControlSettingsPersistenceV01.Save(controls);
            // The control file is written before the game settings change and the launcher file is
            // written, so a write failure leaves both unchanged.
            ArenaNativeFileRecoveryV01.WriteAtomic(controlSettingsPath, text);
            if (game != null) controls.Apply(game.Settings);
            PersistLauncherSettings();
        }

        private bool CinematicSkipPressed()
        {
            // Escape always skips. The menu bindings skip only under the Morrowind control
            // profile.
            return Input.GetKeyDown(KeyCode.Escape) ||
                settings.ControlProfile == ArenaControlProfileV01.Morrowind &&
                    (BindingDown("East.Menu") || BindingDown("Menu"));
        }

        // built copy: PrepareDirectBootstrapForSession in ArenaGameStartShellV01.PlayableWorldEntry.cs
#if ARENA_REBUILT_DUPLICATE_COPY
        private IEnumerator PrepareDirectBootstrapForSession(
            long expectedSession,
            long expectedCharacter)
        {
            while (!session.IsCurrent(expectedSession, expectedCharacter))
                yield return null;

            string refusal = null;
            if (MapLoader == null ||
                !MapLoader.TryBeginDirectBootstrapPreparation(out refusal))
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(refusal)
                        ? "NEW_GAME_DIRECT_BOOTSTRAP_PREPARATION_NOT_AVAILABLE"
                        : refusal);

            MapLoader.GenerateLevels(1);
            while (MapLoader.GenerationPending)
            {
                if (!session.IsCurrent(expectedSession, expectedCharacter)) yield break;
                // Generation and dungeon load each advance by a budget of 512 per frame and stop
                // without error as soon as the session stops being current.
                MapLoader.UpdateLevelGeneration(512);
                yield return null;
            }
            while (!session.IsCurrent(expectedSession, expectedCharacter)) yield break;
            MapLoader.SaveLevel(0);
            MapLoader.LoadLevel(0);
            while (MapLoader.DungeonLoadPending)
            {
                if (!session.IsCurrent(expectedSession, expectedCharacter)) yield break;
                MapLoader.UpdateDungeonLoad(512);
                yield return null;
            }
            if (!session.IsCurrent(expectedSession, expectedCharacter)) yield break;

            ActivateListedFoundation();
            // A missing spawn, or one within 0.01 of the origin, refuses the bootstrap rather than
            // placing the player at the origin.
            if (playerSpawn == null || playerSpawn.sqrMagnitude < 0.0001f)
                throw new InvalidOperationException(
                    "NEW_GAME_DIRECT_BOOTSTRAP_SPAWN_REQUIRED");

            var firstViewport = ArenaCameraViewportReceipt(targetCamera);
            // Both residency ticks must report Pass before the commit is attempted. The angle is
            // Atan2(-x, -z) in degrees; for example, forward (1, 0, 0) gives -90.
            var firstReceipt = MapLoader.TickDirectBootstrapNearestResidency(
                game.Settings,
                playerSpawn,
                firstViewport,
                draw3D: true,
                cameraAngleDegrees: Mathf.Atan2(-playerForward.x,
                    -playerForward.z) * Mathf.Rad2Deg);
            var secondReceipt = MapLoader.TickDirectBootstrapNearestResidency(
                game.Settings,
                playerSpawn,
                firstViewport,
                draw3D: true,
                cameraAngleDegrees: Mathf.Atan2(-playerForward.x,
                    -playerForward.z) * Mathf.Rad2Deg);
            if (!session.IsCurrent(expectedSession, expectedCharacter)) yield break;
            var classification = MapLoader.ClassifyDirectBootstrapNearestResidency();
            // Once both receipts pass, the commit consumes one character-creation random value.
            if (!firstReceipt.Pass || !secondReceipt.Pass ||
                !MapLoader.TryCommitDirectBootstrapPreparation(
                    expectedSession,
                    expectedCharacter, ArenaCharacterCreationRandomV01.Next()))
            {
                Debug.LogError(
                    "DIRECT_BOOTSTRAP_PREPARATION_COMMIT_REFUSED " +
                    MapLoader.LastDirectBootstrapPreparation?.CompactReceipt);
                yield break;
            }
        }
#endif

        private static string CurrentDirectBootstrapSourceIdentityV01()
        {
            return ArenaDirectSourceRuntimeV01.Active
                ? ArenaDirectSourceRuntimeV01.SourceSessionIdentity
                : "DIRECT_SOURCE_INACTIVE";
        }

        private void TryStartEarlyDirectBootstrapAfterResidentVisionFrameV01()
        {
            if (!ArenaDirectSourceRuntimeV01.Active ||
                game == null ||
                MapLoader == null ||
                !session.IsCurrent(activeSessionId, activeCharacterId))
                return;

            string sourceIdentity = CurrentDirectBootstrapSourceIdentityV01();
            var existing = earlyDirectBootstrap.Current;
            // A current transaction for a different session, character, source or loader is
            // cancelled before a new one begins. A matching one is left for Begin to report as not
            // started.
            if (existing != null &&
                !existing.Matches(activeSessionId, activeCharacterId,
                    sourceIdentity, MapLoader))
                CancelEarlyDirectBootstrapV01("IDENTITY_REPLACED");
            var transaction = earlyDirectBootstrap.Begin(
                activeSessionId,
                activeCharacterId,
                sourceIdentity,
                MapLoader,
                out bool started);
            if (!started) return;
            // If StartCoroutine throws, the transaction that was just begun is failed rather than
            // left as RUNNING with no owner.
            try
            {
                transaction.OwnerCoroutine = StartCoroutine(
                    RunEarlyDirectBootstrapV01(transaction));
            }
            catch (Exception ex)
            {
                FailEarlyDirectBootstrapV01(transaction, ex);
            }
        }

        private IEnumerator RunEarlyDirectBootstrapV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction)
        {
            // Strictly after the current host frame, never same-frame.
            yield return null;
            // The identity may have changed during the skipped frame, so the transaction is
            // retired without ever creating the loader enumerator.
            if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
            {
                FailClosedRetireEarlyDirectBootstrapV01(
                    transaction,
                    "RUNNER_BEFORE_START",
                    new InvalidOperationException(
                        "EARLY_DIRECT_BOOTSTRAP_IDENTITY_CHANGED_BEFORE_START"),
                    false);
                yield break;
            }
            transaction.Stage = "STARTING_FULL_MAP_AND_POPULATION";
            IEnumerator preparation;
            try
            {
                preparation = PrepareDirectBootstrapForSession(
                    transaction.SessionId,
                    transaction.CharacterId);
                transaction.LoaderEnumerator = preparation;
                transaction.LoaderInvocationCount++;
            }
            catch (Exception ex)
            {
                FailEarlyDirectBootstrapV01(transaction, ex);
                yield break;
            }
            Exception failure = null;
            string cancellationReason = "";
            // MoveNext is driven by hand so that identity is checked again before every step of
            // the preparation. C# does not allow yield return inside a try that has a catch, so
            // only MoveNext and Current sit in the inner try/catch. The yield sits outside it,
            // under a try/finally.
            try
            {
                while (true)
                {
                    bool current =
                        EarlyDirectBootstrapIdentityCurrentV01(transaction);
                    if (!current)
                    {
                        cancellationReason =
                            "SOURCE_OR_SESSION_IDENTITY_CHANGED";
                        break;
                    }
                    bool hasNext;
                    object current2;
                    try
                    {
                        hasNext = preparation.MoveNext();
                        current2 = hasNext ? preparation.Current : null;
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        break;
                    }
                    if (!hasNext) break;
                    yield return current2;
                }
            }
            finally
            {
                (preparation as IDisposable)?.Dispose();
                transaction.LoaderEnumerator = null;
                transaction.OwnerCoroutine = null;
            }
            // The branches are exclusive. A cancellation breaks before MoveNext can fail, and a
            // failure breaks before the next identity check. Completion checks identity once more,
            // because it may have drifted since the last yield.
            if (!string.IsNullOrEmpty(cancellationReason))
                FailClosedRetireEarlyDirectBootstrapV01(
                    transaction,
                    "RUNNER_SOURCE_DRIFT",
                    new InvalidOperationException(cancellationReason),
                    false);
            else if (failure != null)
                FailEarlyDirectBootstrapV01(transaction, failure);
            else if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
                FailClosedRetireEarlyDirectBootstrapV01(
                    transaction,
                    "RUNNER_COMPLETION",
                    new InvalidOperationException(
                        "SOURCE_OR_SESSION_IDENTITY_CHANGED_AT_COMPLETION"),
                    false);
            else
            {
                try
                {
                    var preparationProgress =
                        MapLoader?.LastDirectBootstrapPreparation;
                    if (preparationProgress == null)
                        throw new InvalidOperationException(
                            "EARLY_DIRECT_BOOTSTRAP_PROGRESS_REQUIRED");
                    var preparationValue = preparationProgress;
                    // Pass requires three things: the loader reports DirectBootstrapReady, the
                    // preparation result is exactly "PASS", and its MapId matches the
                    // transaction's MapId. Anything else retires the transaction as failed instead
                    // of marking it passed.
                    if (MapLoader == null ||
                        !MapLoader.DirectBootstrapReady ||
                        !string.Equals(
                            preparationValue.Result,
                            "PASS",
                            StringComparison.Ordinal) ||
                        !string.Equals(
                            preparationValue.MapId,
                            transaction.MapId,
                            StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "EARLY_DIRECT_BOOTSTRAP_COMPLETE_IDENTITY_MISMATCH");
                    earlyDirectBootstrap.Pass(transaction);
                }
                catch (Exception ex)
                {
                    FailEarlyDirectBootstrapV01(transaction, ex);
                }
            }
        }

        private IEnumerator JoinEarlyDirectBootstrapV01(
            long expectedSession,
            long expectedCharacter)
        {
            // When the direct source is inactive nothing is required, and the join succeeds
            // immediately.
            if (!ArenaDirectSourceRuntimeV01.Active) yield break;
            string sourceIdentity = CurrentDirectBootstrapSourceIdentityV01();
            var transaction = earlyDirectBootstrap.Require(
                expectedSession,
                expectedCharacter,
                sourceIdentity,
                MapLoader ??
                    throw new InvalidOperationException(
                        "EARLY_DIRECT_BOOTSTRAP_JOIN_LOADER_REQUIRED"));
            transaction.JoinRequested = true;
            // While RUNNING, any identity drift goes through the terminal check. That check
            // throws, so a drifted join never reaches the next frame.
            while (string.Equals(
                transaction.Result,
                "RUNNING",
                StringComparison.Ordinal))
            {
                if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
                    RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
                        transaction,
                        expectedSession,
                        expectedCharacter,
                        "JOIN_RUNNING");
                yield return null;
            }
            // PASS and every owned failure are terminal. No null, partial, or
            // failed-owner object may proceed to intro handoff or commitment.
            RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
                transaction,
                expectedSession,
                expectedCharacter,
                "JOIN_TERMINAL");
        }

        private bool EarlyDirectBootstrapIdentityCurrentV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction)
        {
            // Identity means this exact transaction object is still the current one, a game
            // exists, the session and character are current, the source identity string is
            // unchanged, and the loader is the same instance by reference, not merely an equal
            // one.
            return ReferenceEquals(earlyDirectBootstrap.Current, transaction) &&
                game != null &&
                session.IsCurrent(
                    transaction.SessionId,
                    transaction.CharacterId) &&
                string.Equals(
                    CurrentDirectBootstrapSourceIdentityV01(),
                    transaction.SourceSessionIdentity,
                    StringComparison.Ordinal) &&
                ReferenceEquals(transaction.LoaderIdentity, MapLoader);
        }

        /// <summary>
        /// Pure function of its arguments, so the mismatch rules can be checked without a live
        /// shell. The order of checks decides which reason is reported: not-current comes first,
        /// loader receipt last. An empty string means every condition holds.
        /// </summary>
        internal static string EarlyDirectBootstrapTerminalMismatchV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction,
            bool transactionIsCurrent,
            long expectedSession,
            long expectedCharacter,
            string currentSourceIdentity,
            ArenaProductionMapLoaderV01 currentLoader,
            bool sessionIsCurrent,
            bool gamePresent,
            bool loaderReady,
            string loaderResult)
        {
            if (!transactionIsCurrent)
                return "TRANSACTION_NOT_CURRENT";
            if (!transaction.Matches(
                    expectedSession,
                    expectedCharacter,
                    currentSourceIdentity,
                    currentLoader))
                return "IDENTITY_MISMATCH";
            if (!sessionIsCurrent || !gamePresent)
                return "SESSION_NOT_CURRENT";
            if (!string.Equals(
                    transaction.Result,
                    "PASS",
                    StringComparison.Ordinal))
                return "TRANSACTION_RESULT_NOT_PASS";
            if (!loaderReady)
                return "COMPLETE_MAP_POPULATION_NOT_READY";
            if (!string.Equals(
                    loaderResult,
                    "PASS",
                    StringComparison.Ordinal))
                return "LOADER_PASS_RECEIPT_REQUIRED";
            return "";
        }

        private void RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction,
            long expectedSession,
            long expectedCharacter,
            string phase)
        {
            var currentLoader = MapLoader;
            string mismatch =
                EarlyDirectBootstrapTerminalMismatchV01(
                    transaction,
                    ReferenceEquals(
                        earlyDirectBootstrap.Current,
                        transaction),
                    expectedSession,
                    expectedCharacter,
                    CurrentDirectBootstrapSourceIdentityV01(),
                    currentLoader,
                    session.IsCurrent(expectedSession, expectedCharacter),
                    game != null,
                    currentLoader?.DirectBootstrapReady == true,
                    currentLoader?.LastDirectBootstrapPreparation?.Result);
            if (string.IsNullOrEmpty(mismatch)) return;
            Exception cause = new InvalidOperationException(
                "EARLY_DIRECT_BOOTSTRAP_" + phase + "_" + mismatch);
            // Any failure already recorded on the transaction is kept as the first inner
            // exception, so the earlier cause is not lost behind the terminal mismatch.
            if (transaction.DurableException != null)
                cause = new AggregateException(
                    transaction.DurableException,
                    cause);
            Exception durable = FailClosedRetireEarlyDirectBootstrapV01(
                transaction,
                phase,
                cause,
                true);
            // The retire has already happened before this throw. The caller sees a failure whose
            // inner exception is the durable cause that was recorded on the transaction.
            throw new InvalidOperationException(
                "NEW_GAME_EARLY_DIRECT_BOOTSTRAP_FAIL_CLOSED:" + phase,
                durable);
        }

        private Exception FailClosedRetireEarlyDirectBootstrapV01(
            ArenaEarlyDirectBootstrapTransactionV01 transaction,
            string phase,
            Exception cause,
            bool stopOwner)
        {
            // OwnerCoroutine is cleared before any stop so it is never stopped twice. Callers
            // running inside the owner coroutine pass stopOwner false, and only the join path
            // passes true.
            var ownerCoroutine = transaction.OwnerCoroutine;
            transaction.OwnerCoroutine = null;
            if (stopOwner && ownerCoroutine != null) StopCoroutine(ownerCoroutine);
            var runner = transaction.LoaderEnumerator;
            transaction.LoaderEnumerator = null;
            (runner as IDisposable)?.Dispose();

            Exception durable = cause;
            // If the loader's own retire throws, both exceptions are aggregated. The transaction
            // is still retired and the status is still set.
            try
            {
                transaction.LoaderIdentity.FailClosedRetireDirectBootstrapPreparation(
                    phase,
                    cause);
            }
            catch (Exception loaderEx)
            {
                durable = new AggregateException(cause, loaderEx);
            }

            earlyDirectBootstrap.RetireFailed(transaction, durable);
            Status = "DUNGEON PREPARATION FAILED: " + durable.Message;
            EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", durable);
            return durable;
        }
    }


}
