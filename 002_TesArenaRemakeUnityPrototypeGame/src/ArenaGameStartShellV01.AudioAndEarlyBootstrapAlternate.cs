/*
 * Turns gameplay changes into sound cues, loads and saves the audio, launcher and control
 * settings, and runs the early direct-bootstrap transaction that prepares the dungeon map and its
 * population. Sounds come from two sources: actor state snapshots taken per map, and status
 * strings mapped to semantic event ids. Repeated audio failures are logged once each through
 * `originalAudioDiagnosticLatches`. Settings files are read through `ArenaNativeFileRecoveryV01`,
 * which can fall back to a backup copy, and are written with `WriteAtomic`. The bootstrap keeps
 * its shared state in `earlyDirectBootstrap.Current`: the transaction records its owner coroutine
 * and the loader enumerator it steps. Every start, join, fail, retire and cancel path first checks
 * that the session, character, source identity and loader still match the transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using TesArenaRemake.Foundation.Compatibility;
using TesArenaRemake.Foundation.DevRoom;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Rendering;
using TesArenaRemake.Foundation.StatusEffects;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.UI;
using TesArenaRemake.UnityPrototype.App;
using TesArenaRemake.UnityPrototype.Compatibility;
using TesArenaRemake.UnityPrototype.DevRoom.Interaction;
using TesArenaRemake.UnityPrototype.DevRoom.Projection;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Keeps one state snapshot per actor for the current map and level, keyed by
    /// `StableInstanceId`. A sound plays only when a snapshot actor moves between two states that
    /// `EmitsOnSourceRemovalTransition` accepts. Actors seen for the first time are only recorded
    /// and make no sound.
    /// </summary>
    private void ProjectOriginalCreatureAudioTransitions(string mapId, string levelId)
    {
        if (originalAudio == null || PlayableController == null) return;
        // For example, map "A" and level "B" give "A|B"; any change to either part counts as a new
        // map.
        var identity = mapId + "|" + levelId;
        var actors = PlayableController.ActiveActorRuntimes;
        // On a new map the old snapshots are dropped and the current states recorded, with no
        // sound. Without this, actors loaded with the map would be compared against another map's
        // states.
        if (!string.Equals(originalAudioActorMapIdentity, identity, StringComparison.Ordinal))
        {
            originalAudioActorStates.Clear();
            foreach (var actor in actors)
            {
                if (actor != null && actor.isActiveAndEnabled && !string.IsNullOrWhiteSpace(actor.StableInstanceId))
                    originalAudioActorStates[actor.StableInstanceId] = actor.FoundationState.State;
            }
            originalAudioActorMapIdentity = identity;
            return;
        }
        // Inactive, disabled and unnamed actors are left out, so their snapshots are pruned below.
        originalAudioActiveActorIds.Clear();
        foreach (var actor in actors)
            if (actor != null && actor.isActiveAndEnabled && !string.IsNullOrWhiteSpace(actor.StableInstanceId)) originalAudioActiveActorIds.Add(actor.StableInstanceId);
        // Stale ids are gathered into a separate list first, because removing keys from the
        // dictionary while enumerating `Keys` would throw.
        originalAudioStaleActorIds.Clear();
        foreach (var id in originalAudioActorStates.Keys)
            if (!originalAudioActiveActorIds.Contains(id)) originalAudioStaleActorIds.Add(id);
        foreach (var id in originalAudioStaleActorIds) originalAudioActorStates.Remove(id);
        foreach (var actor in actors)
        {
            if (actor == null || !actor.isActiveAndEnabled || string.IsNullOrWhiteSpace(actor.StableInstanceId)) continue;
            var current = actor.FoundationState.State;
            // `TryGetValue` fails for actors with no snapshot, so actors that just appeared stay
            // silent until their next transition.
            if (originalAudioActorStates.TryGetValue(actor.StableInstanceId, out var previous)
                && ArenaOriginalCreatureAudioAuthorityV01.EmitsOnSourceRemovalTransition(previous, current))
            {
                // The vocalization needs an audio source for the template; the body-fall cue plays
                // whether or not one exists.
                if (ArenaOriginalCreatureAudioAuthorityV01.TrySourceFor(actor.ActorTemplateId, out _))
                    originalAudio.PlayCreatureVocalization(actor.ActorTemplateId);
                originalAudio.PlaySemanticEvent("ACTOR_BODY_FALL");
            }
            // Storing the current state every pass means each transition fires once, not on every
            // later call.
            originalAudioActorStates[actor.StableInstanceId] = current;
        }
    }

    /// <summary>
    /// Maps a status string to a semantic sound event. Door openings play the sound of the last
    /// opened door's source word, and an empty word plays nothing. A failure is logged once for
    /// each distinct event and message pair.
    /// </summary>
    private void ProjectOriginalAudioForStatus(string status)
    {
        if (originalAudio == null || !originalAudio.RegistryBound || string.IsNullOrWhiteSpace(status)) return;
        string eventId;
        if (status.Contains("DOOR OPEN", StringComparison.Ordinal) || status == "OPEN_SPELL_DOOR_OPEN")
        {
            try
            {
                var source = PlayableController?.LastOpenedDoorSourceWord ?? "";
                if (source.Length != 0) originalAudio.PlayDoorOpen(source);
            }
            catch (Exception exception)
            {
                // The latch key includes the exception message, so a different failure on the same
                // event is logged again.
                var latch = "DOOR_OPEN:" + exception.Message;
                if (originalAudioDiagnosticLatches.Add(latch)) Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + latch);
            }
            return;
        }
        // The arms are tested in order and the first match wins. For example, "ATTACK ..." with a
        // bow-family weapon equipped gives PLAYER_ARROW_RELEASE, and any other "ATTACK ..." gives
        // PLAYER_WEAPON_SWING. A ranged player impact is checked before weapon or armor sound. A
        // missing `game` selects the male death cue. "DEFEATED" is matched with `Contains` only
        // after the `StartsWith` arms, so a status starting "PLAYER DEAD" keeps the death cue.
        eventId = status switch
        {
            _ when status == "WIZARD_LOCK_APPLIED" => "INVALID_OR_LOCKED",
            _ when status.StartsWith("ATTACK ", StringComparison.Ordinal)
                && PlayableController?.State?.Player.EquippedWeaponId is { } weaponId
                && ArenaFirstPersonEquipmentResolverV01.Resolve(weaponId)
                    == ArenaFirstPersonFamilyV01.BowFamily => "PLAYER_ARROW_RELEASE",
            _ when status.StartsWith("ATTACK ", StringComparison.Ordinal) => "PLAYER_WEAPON_SWING",
            _ when status.StartsWith("PLAYER IMPACT", StringComparison.Ordinal)
                && PlayableController?.LastPlayerImpactWasRanged == true => "ARROW_IMPACT",
            _ when status.StartsWith("PLAYER IMPACT", StringComparison.Ordinal)
                && PlayableController?.LastPlayerImpactUsesWeaponOrArmorSound == true => "WEAPON_OR_ARMOR_IMPACT",
            _ when status.StartsWith("PLAYER IMPACT", StringComparison.Ordinal) => "ENEMY_HIT",
            _ when status.StartsWith("ENEMY IMPACT", StringComparison.Ordinal)
                && PlayableController?.LastEnemyImpactUsesWeaponOrArmorSound == true => "WEAPON_OR_ARMOR_IMPACT",
            _ when status.StartsWith("ENEMY IMPACT", StringComparison.Ordinal) => "PLAYER_HIT",
            _ when status.StartsWith("PLAYER DEAD", StringComparison.Ordinal) => game?.SexVariant == true ? "PLAYER_DEATH_FEMALE" : "PLAYER_DEATH_MALE",
            _ when status.Contains("DEFEATED", StringComparison.Ordinal) => "ACTOR_BODY_FALL",
            _ when status.StartsWith("LOCKED", StringComparison.Ordinal) => "INVALID_OR_LOCKED",
            _ when status.Contains("NOTICED", StringComparison.Ordinal) => "THEFT_NOTICED",
            _ when status.StartsWith("WEAPON BROKEN", StringComparison.Ordinal) => "WEAPON_OR_ARMOR_IMPACT",
            _ => "",
        };
        // An empty id means the status has no mapped sound.
        if (eventId.Length == 0) return;
        try { originalAudio.PlaySemanticEvent(eventId); }
        catch (Exception exception)
        {
            var latch = eventId + ":" + exception.Message;
            // `HashSet.Add` returns false for a key already present, so each event and message
            // pair is logged only once.
            if (originalAudioDiagnosticLatches.Add(latch)) Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + latch);
        }
    }

    /// <summary>
    /// Plays a known event id directly, with the same registry guard and once-per-failure logging
    /// as the status mapping.
    /// </summary>
    private void PlaySemanticAudioEvent(string eventId)
    {
        if (originalAudio == null || !originalAudio.RegistryBound) return;
        try { originalAudio.PlaySemanticEvent(eventId); }
        catch (Exception exception)
        {
            var latch = eventId + ":" + exception.Message;
            if (originalAudioDiagnosticLatches.Add(latch)) Debug.LogError("ORIGINAL_AUDIO_EVENT_FAILED:" + latch);
        }
    }

    private void LoadPersistentAudioSettings()
    {
        // The current value is the fallback when no preference is stored. Stored values are
        // clamped, so 1.4 becomes 1 and -0.2 becomes 0.
        settings.MusicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(MusicVolumePreference, settings.MusicVolume));
        settings.EffectsVolume = Mathf.Clamp01(PlayerPrefs.GetFloat(EffectsVolumePreference, settings.EffectsVolume));
        settings.Validate();
    }

    /// <summary>
    /// Reads launcher settings, accepting a file only if it parses with outcome "LOADED"; otherwise
    /// `candidate` stays null and the loader returns defaults. Afterwards it copies the
    /// launcher-only fields out, and checks the game data path against the content authority.
    /// </summary>
    private void LoadPersistentLauncherSettings()
    {
        string candidate = ArenaNativeFileRecoveryV01.TryReadValidated(
            launcherSettingsPath,
            value =>
            {
                // The parsed value is discarded here; the validator only tells the recovery reader
                // whether the primary or backup text is usable.
                ArenaLauncherSettingsPersistenceV01.LoadOrDefaults(value, out var outcome);
                return outcome == "LOADED";
            },
            out var text,
            out var fileIntegrity) ? text : null;
        // The accepted text is parsed again to get the value; null text gives the defaults.
        var value = ArenaLauncherSettingsPersistenceV01.LoadOrDefaults(
            candidate,
            out var result);
        // A file that neither the primary nor the backup could restore is reported as corrupt,
        // whatever the parse outcome was.
        if (fileIntegrity == "UNRECOVERABLE") result = "DEFAULTS_CORRUPT_FILE";
        // When nothing loaded, the shared fields are copied from the current in-memory settings,
        // so `Apply` keeps them. Only the path, display mode, VSync and frame limit then come from
        // defaults.
        if (result != "LOADED")
        {
            value.HudProfile = settings.HudProfile;
            value.ControlProfile = settings.ControlProfile;
            value.SkipIntro = settings.SkipIntro;
            value.UiScale = settings.UiScale;
            value.ModernTextScale = settings.ModernTextScale;
            value.ControllerSensitivity = settings.ControllerSensitivity;
            value.MasterVolume = settings.MasterVolume;
            value.MusicVolume = settings.MusicVolume;
            value.EffectsVolume = settings.EffectsVolume;
            value.Controls = ArenaUserControlSettingsV01.Capture(settings);
        }
        value.Apply(settings);
        launcherOriginalArenaPath = value.OriginalArenaPath;
        launcherDisplayMode = value.DisplayMode;
        launcherVSync = value.VSync;
        launcherFrameRateLimit = value.FrameRateLimit;

        launcherInstallValidation = ArenaPublicLauncherContentAuthorityV01.Validate(
            launcherOriginalArenaPath);
        // A playable install that is not a verified hydrated store is replaced by the path the
        // validator resolved. A verified store keeps the stored path.
        if (launcherInstallValidation.CanPlay
            && !ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(
                launcherInstallValidation))
            launcherOriginalArenaPath = launcherInstallValidation.ResolvedPath;

        // The corrupt-file warning takes precedence over the backup warning; a clean load logs
        // nothing.
        if (result == "DEFAULTS_CORRUPT_FILE")
            Debug.LogWarning("LAUNCHER_SETTINGS_CORRUPT_DEFAULTS_RESTORED");
        else if (fileIntegrity == "BACKUP_RECOVERED"
                 || fileIntegrity == "BACKUP_LOADED_PRIMARY_RESTORE_FAILED")
            Debug.LogWarning("LAUNCHER_SETTINGS_BACKUP_RECOVERED:" + fileIntegrity);
    }

    /// <summary>
    /// Saves the current settings together with the launcher-only fields. A blank path skips the
    /// save. Only I/O and access errors are caught and shown in `Status`; any other exception
    /// reaches the caller.
    /// </summary>
    private void PersistLauncherSettings()
    {
        if (string.IsNullOrWhiteSpace(launcherSettingsPath)) return;
        var text = ArenaLauncherSettingsPersistenceV01.Save(
            ArenaLauncherSettingsV01.Capture(
                settings,
                launcherOriginalArenaPath,
                launcherDisplayMode,
                launcherVSync,
                launcherFrameRateLimit));
        try { ArenaNativeFileRecoveryV01.WriteAtomic(launcherSettingsPath, text); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Status = "LAUNCHER SETTINGS SAVE FAILED: " + exception.Message;
            Debug.LogError(Status);
        }
    }

    /// <summary>
    /// Derives the fullscreen flag, VSync count and frame cap from the launcher fields. Borderless
    /// counts as fullscreen for `settings.Fullscreen`. In batch mode the flags are still set but
    /// the screen is not resized.
    /// </summary>
    private void ApplyLauncherDisplaySettings()
    {
        ArenaLauncherResolutionRegistryV01.Require(settings.Width, settings.Height);
        settings.Fullscreen = launcherDisplayMode != ArenaLauncherDisplayModeV01.Windowed;
        QualitySettings.vSyncCount = launcherVSync ? 1 : 0;
        Application.targetFrameRate = launcherFrameRateLimit;
        if (Application.isBatchMode) return;
        // A display mode value outside the three handled cases throws instead of picking a screen
        // mode.
        var mode = launcherDisplayMode switch
        {
            ArenaLauncherDisplayModeV01.Fullscreen => FullScreenMode.ExclusiveFullScreen,
            ArenaLauncherDisplayModeV01.Borderless => FullScreenMode.FullScreenWindow,
            ArenaLauncherDisplayModeV01.Windowed => FullScreenMode.Windowed,
            _ => throw new InvalidOperationException("LAUNCHER_DISPLAY_MODE_INVALID"),
        };
        Screen.SetResolution(settings.Width, settings.Height, mode);
    }

    /// <summary>
    /// Same recovery pattern as the launcher load, but with no copy-back step. When loading fails,
    /// the default controls overwrite the current ones.
    /// </summary>
    private void LoadPersistentControlSettings()
    {
        string candidate = ArenaNativeFileRecoveryV01.TryReadValidated(
            controlSettingsPath,
            value =>
            {
                ArenaUserControlSettingsPersistenceV01.LoadOrDefaults(value, out var outcome);
                return outcome == "LOADED";
            },
            out var text,
            out var fileIntegrity) ? text : null;
        var value = ArenaUserControlSettingsPersistenceV01.LoadOrDefaults(
            candidate,
            out var result);
        if (fileIntegrity == "UNRECOVERABLE") result = "DEFAULTS_CORRUPT_FILE";
        value.Apply(settings);
        if (result == "DEFAULTS_CORRUPT_FILE")
            Debug.LogWarning("CONTROL_SETTINGS_CORRUPT_DEFAULTS_RESTORED");
        else if (fileIntegrity == "BACKUP_RECOVERED"
                 || fileIntegrity == "BACKUP_LOADED_PRIMARY_RESTORE_FAILED")
            Debug.LogWarning("CONTROL_SETTINGS_BACKUP_RECOVERED:" + fileIntegrity);
    }

    /// <summary>
    /// Writes the control file, mirrors the values into the running game's settings, then saves the
    /// launcher file, which also captures the controls. A failed control write throws here, so
    /// neither later step runs.
    /// </summary>
    private void SavePersistentControlSettings()
    {
        var value = ArenaUserControlSettingsV01.Capture(settings);
        var text = ArenaUserControlSettingsPersistenceV01.Save(value);
        ArenaNativeFileRecoveryV01.WriteAtomic(controlSettingsPath, text);
        if (game != null) value.Apply(game.Settings);
        PersistLauncherSettings();
    }

    /// <summary>
    /// True only on the frame Escape goes down, so holding the key does not skip again.
    /// </summary>
    private static bool CinematicSkipPressed() => Input.GetKeyDown(KeyCode.Escape);

    /// <summary>
    /// The fixed inactive string makes a transaction begun while the direct source is off stop
    /// matching once a source session becomes active.
    /// </summary>
    private static string CurrentDirectBootstrapSourceIdentityV01()
    {
        return ArenaDirectSourceRuntimeV01.Active
            ? ArenaDirectSourceRuntimeV01.SourceSessionIdentity
            : "DIRECT_SOURCE_INACTIVE";
    }

    /// <summary>
    /// Starts or reuses the early bootstrap for the current session and character. A current
    /// transaction whose identity no longer matches is cancelled first. `Begin` reports whether
    /// this call owns the runner, so repeated calls share one transaction and start only one
    /// coroutine.
    /// </summary>
    private void TryStartEarlyDirectBootstrapAfterResidentVisionFrameV01()
    {
        if (!ArenaDirectSourceRuntimeV01.Active
            || game == null
            || MapLoader == null
            || !session.IsCurrent(activeSessionId, activeCharacterId))
            return;
        var sourceIdentity = CurrentDirectBootstrapSourceIdentityV01();
        var existing = earlyDirectBootstrap.Current;
        if (existing != null
            && !existing.Matches(
                activeSessionId,
                activeCharacterId,
                sourceIdentity,
                MapLoader))
            CancelEarlyDirectBootstrapV01("IDENTITY_REPLACED");
        var transaction = earlyDirectBootstrap.Begin(
            activeSessionId,
            activeCharacterId,
            sourceIdentity,
            MapLoader,
            out var ownsCoroutine);
        if (!ownsCoroutine) return;
        // `StartCoroutine` runs the iterator up to its first `yield`, and `OwnerCoroutine` is
        // assigned only after it returns.
        try { transaction.OwnerCoroutine = StartCoroutine(RunEarlyDirectBootstrapV01(transaction)); }
        catch (Exception error) { FailEarlyDirectBootstrapV01(transaction, error); }
    }

    /// <summary>
    /// Steps the preparation enumerator by hand so identity can be checked before each step. Any
    /// drift stops it between yields. On completion it requires a loader receipt of "PASS" for the
    /// transaction's map before marking the transaction passed.
    /// </summary>
    private IEnumerator RunEarlyDirectBootstrapV01(
        ArenaEarlyDirectBootstrapTransactionV01 transaction)
    {
        // Waiting one frame lets the caller finish storing `OwnerCoroutine` before any check or
        // failure path reads it.
        yield return null;
        if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
        {
            // `stopOwner` is false because this coroutine is the owner and simply ends with `yield
            // break`.
            FailClosedRetireEarlyDirectBootstrapV01(
                transaction,
                "RUNNER_BEFORE_START",
                new InvalidOperationException("EARLY_DIRECT_BOOTSTRAP_IDENTITY_CHANGED_BEFORE_START"),
                stopOwner: false);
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
        catch (Exception error)
        {
            FailEarlyDirectBootstrapV01(transaction, error);
            yield break;
        }

        Exception failure = null;
        string cancellationReason = "";
        try
        {
            while (true)
            {
                if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
                {
                    cancellationReason = "SOURCE_OR_SESSION_IDENTITY_CHANGED";
                    break;
                }
                bool moved;
                object current;
                // C# forbids `yield return` inside a try block that has a catch clause, so only
                // `MoveNext` and `Current` are guarded and the yield happens outside.
                try
                {
                    moved = preparation.MoveNext();
                    current = moved ? preparation.Current : null;
                }
                catch (Exception error)
                {
                    failure = error;
                    break;
                }
                if (!moved) break;
                yield return current;
            }
        }
        finally
        {
            // Runs on normal end, on drift and on a captured failure, so the loader enumerator is
            // always disposed and detached from the transaction.
            if (preparation is IDisposable disposable) disposable.Dispose();
            transaction.LoaderEnumerator = null;
            transaction.OwnerCoroutine = null;
        }

        // Drift while running retires the transaction fail-closed. An exception from the loader
        // goes through the ordinary failure path.
        if (!string.IsNullOrEmpty(cancellationReason))
        {
            FailClosedRetireEarlyDirectBootstrapV01(
                transaction,
                "RUNNER_SOURCE_DRIFT",
                new InvalidOperationException(cancellationReason),
                stopOwner: false);
        }
        else if (failure != null)
        {
            FailEarlyDirectBootstrapV01(transaction, failure);
        }
        else if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
        {
            FailClosedRetireEarlyDirectBootstrapV01(
                transaction,
                "RUNNER_COMPLETION",
                new InvalidOperationException(
                    "SOURCE_OR_SESSION_IDENTITY_CHANGED_AT_COMPLETION"),
                stopOwner: false);
        }
        else
        {
            try
            {
                // A missing receipt, a loader that is not ready, a result other than "PASS" or a
                // different map id all end in `FailEarlyDirectBootstrapV01` instead of a pass.
                var receipt = MapLoader?.LastDirectBootstrapPreparation
                    ?? throw new InvalidOperationException(
                        "EARLY_DIRECT_BOOTSTRAP_PROGRESS_REQUIRED");
                if (MapLoader == null
                    || !MapLoader.DirectBootstrapReady
                    || !string.Equals(
                        receipt.Result,
                        "PASS",
                        StringComparison.Ordinal)
                    || !string.Equals(
                        receipt.MapId,
                        transaction.MapId,
                        StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "EARLY_DIRECT_BOOTSTRAP_COMPLETE_IDENTITY_MISMATCH");
                earlyDirectBootstrap.Pass(transaction);
            }
            catch (Exception error)
            {
                FailEarlyDirectBootstrapV01(transaction, error);
            }
        }
    }

    /// <summary>
    /// Waits for the matching transaction to finish, then requires a terminal pass or throws.
    /// `JoinRequested` also turns the progress status back on.
    /// </summary>
    private IEnumerator JoinEarlyDirectBootstrapV01(
        long expectedSession,
        long expectedCharacter)
    {
        if (!ArenaDirectSourceRuntimeV01.Active) yield break;
        var sourceIdentity = CurrentDirectBootstrapSourceIdentityV01();
        var transaction = earlyDirectBootstrap.Require(
            expectedSession,
            expectedCharacter,
            sourceIdentity,
            MapLoader ?? throw new InvalidOperationException(
                "EARLY_DIRECT_BOOTSTRAP_JOIN_LOADER_REQUIRED"));
        transaction.JoinRequested = true;
        while (string.Equals(transaction.Result, "RUNNING", StringComparison.Ordinal))
        {
            // While the result is still "RUNNING", the terminal check always finds a mismatch, so
            // this call retires the transaction and throws.
            if (!EarlyDirectBootstrapIdentityCurrentV01(transaction))
                RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
                    transaction,
                    expectedSession,
                    expectedCharacter,
                    "JOIN_RUNNING");
            yield return null;
        }
        RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
            transaction,
            expectedSession,
            expectedCharacter,
            "JOIN_TERMINAL");
    }

    /// <summary>
    /// Requires all five conditions: the transaction is current, a game exists, the session is
    /// current, the source identity is unchanged, and the same loader instance is in use.
    /// </summary>
    private bool EarlyDirectBootstrapIdentityCurrentV01(
        ArenaEarlyDirectBootstrapTransactionV01 transaction)
    {
        return ReferenceEquals(earlyDirectBootstrap.Current, transaction)
            && game != null
            && session.IsCurrent(transaction.SessionId, transaction.CharacterId)
            && string.Equals(
                CurrentDirectBootstrapSourceIdentityV01(),
                transaction.SourceSessionIdentity,
                StringComparison.Ordinal)
            && ReferenceEquals(transaction.LoaderIdentity, MapLoader);
    }

    /// <summary>
    /// Takes all state as parameters and returns the first failing check in a fixed order, or ""
    /// when everything passes. For example, a current, matching transaction whose result is "FAIL"
    /// returns TRANSACTION_RESULT_NOT_PASS before the loader is looked at.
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
        if (!string.Equals(transaction.Result, "PASS", StringComparison.Ordinal))
            return "TRANSACTION_RESULT_NOT_PASS";
        if (!loaderReady)
            return "COMPLETE_MAP_POPULATION_NOT_READY";
        if (!string.Equals(loaderResult, "PASS", StringComparison.Ordinal))
            return "LOADER_PASS_RECEIPT_REQUIRED";
        return "";
    }

    /// <summary>
    /// On a mismatch, builds the cause from the phase and code. For example, "JOIN_TERMINAL" and
    /// "LOADER_PASS_RECEIPT_REQUIRED" give
    /// "EARLY_DIRECT_BOOTSTRAP_JOIN_TERMINAL_LOADER_PASS_RECEIPT_REQUIRED". It then retires the
    /// transaction, stopping its coroutine, and throws with the retire result as the inner
    /// exception.
    /// </summary>
    private void RequireEarlyDirectBootstrapTerminalPassOrRetireV01(
        ArenaEarlyDirectBootstrapTransactionV01 transaction,
        long expectedSession,
        long expectedCharacter,
        string phase)
    {
        var loader = MapLoader;
        var mismatch = EarlyDirectBootstrapTerminalMismatchV01(
            transaction,
            ReferenceEquals(earlyDirectBootstrap.Current, transaction),
            expectedSession,
            expectedCharacter,
            CurrentDirectBootstrapSourceIdentityV01(),
            loader,
            session.IsCurrent(expectedSession, expectedCharacter),
            game != null,
            loader?.DirectBootstrapReady == true,
            loader?.LastDirectBootstrapPreparation?.Result);
        if (string.IsNullOrEmpty(mismatch)) return;
        Exception cause = new InvalidOperationException(
            "EARLY_DIRECT_BOOTSTRAP_" + phase + "_" + mismatch);
        // An earlier durable failure is kept alongside the new cause, so neither is lost.
        if (transaction.DurableException != null)
            cause = new AggregateException(transaction.DurableException, cause);
        var rejection = FailClosedRetireEarlyDirectBootstrapV01(
            transaction,
            phase,
            cause,
            stopOwner: true);
        throw new InvalidOperationException(
            "NEW_GAME_EARLY_DIRECT_BOOTSTRAP_FAIL_CLOSED:" + phase,
            rejection);
    }

    /// <summary>
    /// Retires a transaction as failed, even if it is no longer current, and returns the final
    /// exception for the caller to rethrow or drop. The owner handle is cleared before the stop.
    /// The transaction's own loader is asked to retire, not whatever `MapLoader` now holds. A
    /// failure while retiring is combined with the cause.
    /// </summary>
    private Exception FailClosedRetireEarlyDirectBootstrapV01(
        ArenaEarlyDirectBootstrapTransactionV01 transaction,
        string phase,
        Exception cause,
        bool stopOwner)
    {
        var owner = transaction.OwnerCoroutine;
        transaction.OwnerCoroutine = null;
        if (stopOwner && owner != null) StopCoroutine(owner);
        if (transaction.LoaderEnumerator is IDisposable disposable) disposable.Dispose();
        transaction.LoaderEnumerator = null;
        Exception final = cause;
        try
        {
            transaction.LoaderIdentity.FailClosedRetireDirectBootstrapPreparation(phase, cause);
        }
        catch (Exception retireFailure)
        {
            final = new AggregateException(cause, retireFailure);
        }
        earlyDirectBootstrap.RetireFailed(transaction, final);
        Status = "DUNGEON PREPARATION FAILED: " + final.Message;
        EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", final);
        return final;
    }

    /// <summary>
    /// Updates the stage of a transaction that matches the ids. A failed step always shows in
    /// `Status`. For example, 40%, stage "BUILD_MAP", 3 map batches and 1 population batch show as
    /// "PREPARING DUNGEON 40% — BUILD MAP — MAP 3 / POP 1". Invariant culture keeps the number
    /// format fixed.
    /// </summary>
    private void PublishDirectBootstrapStatusV01(
        long expectedSession,
        long expectedCharacter,
        ArenaDirectBootstrapPreparationProgressV01 progress)
    {
        var transaction = earlyDirectBootstrap.Current;
        if (transaction != null
            && transaction.SessionId == expectedSession
            && transaction.CharacterId == expectedCharacter)
            transaction.Stage = progress.Stage;
        if (string.Equals(progress.Result, "FAIL", StringComparison.Ordinal))
            Status = "DUNGEON PREPARATION FAILED: " + progress.Error;
        else if (transaction != null
                 && ShouldSuppressHealthyEarlyBootstrapProgressV01(
                     ScreenState,
                     transaction.JoinRequested,
                     transaction.Result))
            return;
        else
        Status = string.Format(
                CultureInfo.InvariantCulture,
                "PREPARING DUNGEON {0}% — {1} — MAP {2} / POP {3}",
                progress.CompletedPercent,
                progress.Stage.Replace('_', ' '),
                progress.MapBatchCount,
                progress.PopulationBatchCount);
    }

    /// <summary>
    /// Healthy progress stays hidden only while no join has been requested, the result is not
    /// "FAIL", and the screen is one of the three boot or transition screens.
    /// </summary>
    internal static bool ShouldSuppressHealthyEarlyBootstrapProgressV01(
        ArenaGameStartScreenV01 screen,
        bool joinRequested,
        string result)
    {
        return !joinRequested
            && !string.Equals(
                result,
                "FAIL",
                StringComparison.Ordinal)
            && (screen == ArenaGameStartScreenV01.FirstPersonBoot
                || screen == ArenaGameStartScreenV01.SceneInitializing
                || screen == ArenaGameStartScreenV01.PromotionTransition);
    }

    /// <summary>
    /// Does nothing for a transaction that is no longer current. It cancels preparation on the
    /// current `MapLoader`, and a cancel failure is combined with the original error.
    /// </summary>
    private void FailEarlyDirectBootstrapV01(
        ArenaEarlyDirectBootstrapTransactionV01 transaction,
        Exception error)
    {
        if (!ReferenceEquals(earlyDirectBootstrap.Current, transaction)) return;
        Exception finalFailure = error;
        try { MapLoader?.CancelDirectBootstrapPreparation("EARLY_PREPARATION_FAILED"); }
        catch (Exception cleanupFailure)
        {
            finalFailure = new AggregateException(error, cleanupFailure);
        }
        earlyDirectBootstrap.Fail(transaction, finalFailure);
        Status = "DUNGEON PREPARATION FAILED: " + finalFailure.Message;
        EmitLifecycleTrace("BOOTSTRAP_ADOPT_FAILED", finalFailure);
    }

    /// <summary>
    /// Unlike `CancelEarlyDirectBootstrapV01`, it neither stops a coroutine nor disposes the
    /// enumerator. A failed cancel marks the transaction failed instead of cancelled.
    /// </summary>
    private void CompleteEarlyDirectBootstrapCancellationFromOwnerV01(
        ArenaEarlyDirectBootstrapTransactionV01 transaction,
        string reason)
    {
        if (!ReferenceEquals(earlyDirectBootstrap.Current, transaction)) return;
        try
        {
            transaction.LoaderIdentity.CancelDirectBootstrapPreparation(reason);
            earlyDirectBootstrap.CancelCurrent(reason);
        }
        catch (Exception failure)
        {
            earlyDirectBootstrap.Fail(transaction, failure);
            Status = "DUNGEON PREPARATION FAILED: " + failure.Message;
        }
    }

    /// <summary>
    /// Stops the owner coroutine and disposes the loader enumerator before the loader is told to
    /// cancel, so no further step runs. The handle is cleared before the stop. A cancel that throws
    /// records the transaction as failed and shows the message in `Status`.
    /// </summary>
    private void CancelEarlyDirectBootstrapV01(string reason)
    {
        var transaction = earlyDirectBootstrap.Current;
        if (transaction == null) return;
        var owner = transaction.OwnerCoroutine;
        transaction.OwnerCoroutine = null;
        if (owner != null) StopCoroutine(owner);
        if (transaction.LoaderEnumerator is IDisposable disposable) disposable.Dispose();
        transaction.LoaderEnumerator = null;
        try
        {
            transaction.LoaderIdentity.CancelDirectBootstrapPreparation(reason);
            earlyDirectBootstrap.CancelCurrent(reason);
        }
        catch (Exception failure)
        {
            earlyDirectBootstrap.Fail(transaction, failure);
            Status = "DUNGEON PREPARATION FAILED: " + failure.Message;
        }
    }
}
