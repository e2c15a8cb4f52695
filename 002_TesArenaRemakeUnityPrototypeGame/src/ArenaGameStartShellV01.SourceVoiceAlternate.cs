/*
 * Plays a queued sequence of voice clips without gaps on Unity's DSP clock, and keeps the game's
 * other audio in step with game state. Each PumpSourceVoiceQueue call moves finished load requests
 * into ready or failure maps, starts the first clip, and hands playback from the active
 * publication to at most one pre-scheduled successor. FillSourceVoiceLookahead keeps the loading
 * window small, and the failure, stop and pause paths share the same index, phase and generation
 * fields. UpdateOriginalAudioRuntime and UpdateOriginalPregameAudioRuntime cache what they last
 * projected and call the original-audio runtime only when a tracked value changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 :
    MonoBehaviour,
    IArenaMapTransitionActivationSinkV01,
    IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Steps run in a fixed order: collect finished requests, honour pause, handle the first clip,
    /// hand over to the successor, start a clip if none is active, schedule a successor when the
    /// active clip is close to its end, then top up the lookahead.
    /// </summary>
    private void PumpSourceVoiceQueue()
    {
        // && binds tighter than ||, so this returns when Idle, or when Failed with no active clip.
        // A Failed phase that still has an active publication keeps running so that clip can
        // finish.
        if (riaVoicePhase == SourceVoicePhase.Idle ||
            riaVoicePhase == SourceVoicePhase.Failed &&
            riaVoiceActivePublication == null)
        {
            return;
        }
        // This runs before the pause check, so finished tasks leave the pending map even while
        // paused.
        ObserveCompletedSourceVoiceRequests();
        if (riaVoiceApplicationPaused || riaVoicePhase == SourceVoicePhase.Paused)
        {
            return;
        }
        if (riaVoicePhase == SourceVoicePhase.PreparingFirst)
        {
            // A recorded failure for index 0 ends the whole sequence. Without one, the method
            // waits here until clip 0 is ready.
            if (riaVoiceFailures.TryGetValue(0, out var failure))
            {
                FailFirstSourceVoice(failure);
                return;
            }
            if (!riaVoiceReady.Remove(0, out var first)) return;
            try
            {
                // The start is set 50 ms after the current DSP time, so the scheduled start lies
                // ahead of the clock.
                riaVoiceActivePublication = PublishSourceVoice(first, AudioSettings.dspTime + 0.05);
                riaVoiceActiveIndex = 0;
                riaVoiceNextScheduleIndex = 1;
                riaVoiceScheduledStartDsp = riaVoiceActivePublication.ScheduledStartDsp;
                riaVoicePhase = SourceVoicePhase.Playing;
                // The callback is cleared before it is invoked, so it fires at most once. It
                // receives the current generation.
                var callback = riaVoiceFirstScheduled;
                riaVoiceFirstScheduled = null;
                callback?.Invoke(Interlocked.Read(ref riaVoiceGeneration));
                FillSourceVoiceLookahead();
            }
            catch (Exception exception) { FailFirstSourceVoice(exception); }
            return;
        }
        // The successor takes over once DSP time is within 2 ms of its scheduled start, or once
        // the active clip has finished, whichever comes first. Example: with the successor at
        // 12.300 and dspTime at 12.298, 12.298 + 0.002 >= 12.300, so it takes over.
        if (riaVoiceActivePublication != null &&
            riaVoiceSuccessorPublication != null &&
            (AudioSettings.dspTime + 0.002 >=
                riaVoiceSuccessorPublication.ScheduledStartDsp ||
             SourceVoicePublicationComplete(riaVoiceActivePublication)))
        {
            CompleteActiveSourceVoice(successorAvailable: true);
        }
        else if (riaVoiceActivePublication != null &&
                 SourceVoicePublicationComplete(riaVoiceActivePublication))
        {
            CompleteActiveSourceVoice(successorAvailable: false);
        }
        // Nothing is playing. A failure recorded for the next index stops here. If every clip has
        // been scheduled, the phase becomes Idle. If the next clip is ready, it is published now.
        // Otherwise the phase waits in Buffering.
        if (riaVoiceActivePublication == null &&
            (riaVoicePhase == SourceVoicePhase.Playing ||
             riaVoicePhase == SourceVoicePhase.Buffering))
        {
            if (TryFailAtNextSourceVoice()) return;
            if (riaVoiceNextScheduleIndex >= riaVoiceSequenceNames.Length)
            {
                riaVoicePhase = SourceVoicePhase.Idle;
                return;
            }
            else if (riaVoiceReady.Remove(
                         riaVoiceNextScheduleIndex,
                         out var next))
            {
                try
                {
                    riaVoiceActivePublication = PublishSourceVoice(
                        next,
                        AudioSettings.dspTime + 0.05);
                    riaVoiceActiveIndex = next.Index;
                    riaVoiceScheduledStartDsp = riaVoiceActivePublication.ScheduledStartDsp;
                    // The schedule index advances only after a successful publish. When the
                    // publish throws, the failure is recorded against next.Index instead.
                    riaVoiceNextScheduleIndex += 1;
                    riaVoicePhase = SourceVoicePhase.Playing;
                    FillSourceVoiceLookahead();
                }
                catch (Exception exception)
                {
                    FailLaterSourceVoice(next.Index, next.ClipName, exception);
                }
                return;
            }
            else
            {
                riaVoicePhase = SourceVoicePhase.Buffering;
            }
        }
        // A successor is scheduled only when none exists yet and clips remain to be scheduled.
        if (riaVoiceActivePublication != null &&
            riaVoiceSuccessorPublication == null &&
            riaVoiceNextScheduleIndex < riaVoiceSequenceNames.Length)
        {
            if (TryFailAtNextSourceVoice()) return;
            var remaining = SourceVoiceRemainingSeconds(riaVoiceActivePublication);
            // Example: the active clip started at 10.0 with an expected length of 3.0 s and has
            // played 2.6 s. Remaining is 0.4, which is at most 0.5, so the successor is scheduled
            // at max(dspTime + 0.05, 13.0), directly after the active clip.
            if (remaining <= 0.5 &&
                riaVoiceReady.Remove(
                    riaVoiceNextScheduleIndex,
                    out var prepared))
            {
                try
                {
                    // Math.Max keeps the start at least 50 ms ahead when the active clip runs past
                    // its expected end.
                    var scheduled = Math.Max(
                        AudioSettings.dspTime + 0.05,
                        riaVoiceActivePublication.ScheduledStartDsp +
                            riaVoiceActivePublication.Prepared.ExpectedDuration);
                    riaVoiceSuccessorPublication = PublishSourceVoice(
                        prepared,
                        scheduled);
                    riaVoiceNextScheduleIndex += 1;
                }
                catch (Exception exception)
                {
                    FailLaterSourceVoice(prepared.Index, prepared.ClipName, exception);
                    return;
                }
            }
        }
        // Every path that gets this far refills slots that the steps above freed.
        FillSourceVoiceLookahead();
    }

    private void ObserveCompletedSourceVoiceRequests()
    {
        // The keys are copied first because entries are removed while iterating. A cancellation
        // caused by our own token is dropped silently. Any other cancellation becomes a recorded
        // failure.
        foreach (var index in riaVoicePending.Keys.ToArray())
        {
            var task = riaVoicePending[index];
            if (!task.IsCompleted) continue;
            riaVoicePending.Remove(index);
            if (task.IsCanceled)
            {
                if (riaVoiceCancellation?.IsCancellationRequested != true)
                    riaVoiceFailures[index] = new OperationCanceledException(
                        "SOURCE_AUDIO_REQUEST_UNEXPECTEDLY_CANCELLED");
            }
            else if (task.IsFaulted)
            {
                riaVoiceFailures[index] = task.Exception?.GetBaseException() ?? new InvalidOperationException(
                    "SOURCE_AUDIO_REQUEST_FAILED_WITHOUT_ERROR");
            }
            else riaVoiceReady[index] = task.GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// No requests are made when there is no cancellation source (none created, or cancelled
    /// since), while paused, or after a later-clip failure. occupied() counts pending, ready,
    /// failed and successor entries; the active clip is not counted. Example: one pending and one
    /// ready gives 2, so nothing new is requested.
    /// </summary>
    private void FillSourceVoiceLookahead()
    {
        if (riaVoiceCancellation == null ||
            riaVoiceApplicationPaused ||
            riaVoiceTerminalFailureIndex >= 0) return;
        int occupied() =>
            riaVoicePending.Count + riaVoiceReady.Count + riaVoiceFailures.Count +
            (riaVoiceSuccessorPublication == null ? 0 : 1);
        while (riaVoiceNextRequestIndex < riaVoiceSequenceNames.Length &&
               occupied() < 2)
        {
            // The request index advances before the request starts, so each index is requested at
            // most once per sequence.
            var index = riaVoiceNextRequestIndex;
            riaVoiceNextRequestIndex += 1;
            StartSourceVoiceRequest(
                index,
                Interlocked.Read(ref riaVoiceGeneration));
        }
    }

    /// <summary>
    /// Reuses the prepared clip when it already has one. Otherwise it builds a mono clip from the
    /// decoded samples at the product's sample rate. The clip is tracked before SetData, so the
    /// catch block can remove it. Any failure undoes the new source and any clip created here, then
    /// rethrows. OwnsClip (created) limits later destruction to clips built here.
    /// </summary>
    private SourceVoicePublication PublishSourceVoice(
        SourceVoicePreparedClip prepared,
        double scheduledStartDsp)
    {
        var clip = prepared.ExistingClip;
        var created = false;
        AudioSource? source = null;
        try
        {
            if (clip == null)
            {
                if (prepared.Product == null || prepared.Samples == null)
                    throw new InvalidDataException(
                        "SOURCE_AUDIO_DECODED_PRODUCT_REQUIRED");
                // With one channel, Samples.Length equals the clip's length in sample frames.
                clip = AudioClip.Create(
                    prepared.ClipName,
                    prepared.Samples.Length,
                    1,
                    prepared.Product.SampleRate,
                    stream: false);
                if (clip == null)
                    throw new InvalidOperationException(
                        "SOURCE_AUDIO_CLIP_CREATE_FAILED");
                created = true;
                riaVoiceClips.Add(clip);
                if (!clip.SetData(prepared.Samples, 0))
                    throw new InvalidOperationException(
                        "SOURCE_AUDIO_CLIP_SETDATA_FAILED");
            }
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            // Voice sources use the master × effects gain, the same product
            // ApplyAudioSettingsToRuntime gives non-music sources.
            source.volume = settings.MasterVolume * settings.EffectsVolume;
            source.clip = clip;
            riaVoiceSources.Add(source);
            source.PlayScheduled(scheduledStartDsp);
            return new SourceVoicePublication(
                prepared,
                clip,
                source,
                created,
                scheduledStartDsp);
        }
        catch
        {
            if (source != null)
            {
                riaVoiceSources.Remove(source);
                source.Stop();
                DestroySourceVoiceObject(source);
            }
            if (created && clip != null)
            {
                riaVoiceClips.Remove(clip);
                DestroySourceVoiceObject(clip);
            }
            throw;
        }
    }

    /// <summary>
    /// A clip counts as done when its playback position reaches the last sample, or when its source
    /// has stopped and DSP time has passed start + expected length + 0.1 s. Example: start 5.0 and
    /// length 2.0 count as done after 7.1 once the source has stopped.
    /// </summary>
    private static bool SourceVoicePublicationComplete(
        SourceVoicePublication publication)
    {
        if (publication.Clip.samples > 0 &&
            publication.Source.timeSamples >=
                publication.Clip.samples - 1)
        {
            return true;
        }
        return !publication.Source.isPlaying &&
            AudioSettings.dspTime >=
                publication.ScheduledStartDsp +
                publication.Prepared.ExpectedDuration +
                0.1;
    }

    /// <summary>
    /// Before the start, the result is the wait until the start plus the full length. Example:
    /// scheduled at 20.0, now 19.8, length 1.5 gives 1.7. After the start, it is the length minus
    /// the played time, clamped to the range 0 to the length. Math.Max(1, …) avoids dividing by
    /// zero.
    /// </summary>
    private static double SourceVoiceRemainingSeconds(
        SourceVoicePublication publication)
    {
        if (AudioSettings.dspTime < publication.ScheduledStartDsp)
        {
            return publication.ScheduledStartDsp - AudioSettings.dspTime +
                publication.Prepared.ExpectedDuration;
        }
        var sampleRate = Math.Max(1, publication.Clip.frequency);
        var playedSeconds = Math.Clamp(
            publication.Source.timeSamples / (double)sampleRate,
            0,
            publication.Prepared.ExpectedDuration);
        return Math.Max(
            0,
            publication.Prepared.ExpectedDuration - playedSeconds);
    }

    /// <summary>
    /// The finished clip's expected length is added to the completed total that
    /// RiaPresentationElapsedSeconds reads. The successor is promoted if present. Otherwise the
    /// phase becomes Failed if the terminal failure sits at the next index. Otherwise it becomes
    /// Idle at the end of the sequence, or Buffering.
    /// </summary>
    private void CompleteActiveSourceVoice(bool successorAvailable)
    {
        var completed = riaVoiceActivePublication;
        if (completed == null) return;
        riaVoiceCompletedDuration +=
            completed.Prepared.ExpectedDuration;
        riaVoiceActivePublication = null;
        riaVoiceActiveIndex = -1;
        if (successorAvailable && riaVoiceSuccessorPublication != null)
        {
            riaVoiceActivePublication = riaVoiceSuccessorPublication;
            riaVoiceSuccessorPublication = null;
            riaVoiceActiveIndex =
                riaVoiceActivePublication.Prepared.Index;
            riaVoiceScheduledStartDsp =
                riaVoiceActivePublication.ScheduledStartDsp;
            riaVoicePhase = SourceVoicePhase.Playing;
        }
        else if (riaVoiceTerminalFailureIndex ==
                 riaVoiceNextScheduleIndex)
        {
            riaVoicePhase = SourceVoicePhase.Failed;
        }
        else
        {
            riaVoicePhase =
                riaVoiceNextScheduleIndex >= riaVoiceSequenceNames.Length
                    ? SourceVoicePhase.Idle
                    : SourceVoicePhase.Buffering;
        }
    }

    private bool TryFailAtNextSourceVoice()
    {
        // Only a failure at the next index to schedule is consumed. Failures at later indices stay
        // in the map until playback reaches them.
        if (!riaVoiceFailures.Remove(
                riaVoiceNextScheduleIndex,
                out var error))
        {
            return false;
        }
        var index = riaVoiceNextScheduleIndex;
        if (index == 0)
        {
            FailFirstSourceVoice(error);
        }
        else
        {
            FailLaterSourceVoice(
                index,
                riaVoiceSequenceNames[index],
                error);
        }
        return true;
    }

    private void FailFirstSourceVoice(Exception error)
    {
        // The status reads
        // <prefix>_SOURCE_AUDIO_FIRST_CLIP_FAILED:<name>:<ExceptionType>:<message>.
        var name = riaVoiceSequenceNames.Length == 0
            ? "1400_00A"
            : riaVoiceSequenceNames[0];
        var status = riaVoiceStatusPrefix == "RIA"
            ? "RIA_SOURCE_AUDIO_FIRST_CLIP_FAILED:" + name + ":" +
                SourceVoiceError(error)
            : riaVoiceStatusPrefix + "_SOURCE_AUDIO_FIRST_CLIP_FAILED:" + name + ":" +
                SourceVoiceError(error);
        // A first-clip failure tears everything down: requests are cancelled, sources and owned
        // clips destroyed, the callback dropped so it never fires, and elapsed time reset.
        CancelPendingSourceVoiceRequests();
        DestroyAllSourceVoiceObjects();
        riaVoiceFirstScheduled = null;
        riaVoiceCompletedDuration = 0;
        riaVoicePhase = SourceVoicePhase.Failed;
        Status = status;
        Debug.LogError(status);
    }

    private void FailLaterSourceVoice(
        int index,
        string clipName,
        Exception error)
    {
        // Only the first later-clip failure is recorded. The active clip and successor keep
        // playing. The phase turns Failed now only if nothing is playing; otherwise
        // CompleteActiveSourceVoice sets it when playback reaches the failed index.
        if (riaVoiceTerminalFailureIndex >= 0) return;
        var status = riaVoiceStatusPrefix == "RIA"
            ? "RIA_SOURCE_AUDIO_CLIP_FAILED:" + index + ":" + clipName + ":" +
                SourceVoiceError(error)
            : riaVoiceStatusPrefix + "_SOURCE_AUDIO_CLIP_FAILED:" + index + ":" +
                clipName + ":" + SourceVoiceError(error);
        riaVoiceTerminalFailureIndex = index;
        CancelPendingSourceVoiceRequests();
        if (riaVoiceActivePublication == null &&
            riaVoiceSuccessorPublication == null)
        {
            riaVoicePhase = SourceVoicePhase.Failed;
        }
        Status = status;
        Debug.LogError(status);
    }

    private static string SourceVoiceError(Exception error) =>
        error.GetType().Name + ":" + error.Message;

    private double RiaPresentationElapsedSeconds()
    {
        // While the first clip is being prepared, elapsed time is 0. Afterwards it is the
        // completed lengths plus the active position, clamped to the active clip's length.
        // Example: 4.0 completed, 1.2 s into a 2.0 s clip, total 9.0 gives 5.2.
        if (riaVoicePhase == SourceVoicePhase.PreparingFirst) return 0;
        var elapsed = riaVoiceCompletedDuration;
        if (riaVoiceActivePublication != null)
        {
            var sampleRate = Math.Max(
                1,
                riaVoiceActivePublication.Clip.frequency);
            elapsed += Math.Clamp(
                riaVoiceActivePublication.Source.timeSamples / (double)sampleRate,
                0,
                riaVoiceActivePublication.Prepared.ExpectedDuration);
        }
        var duration = riaVoiceSequenceDurations.Sum();
        // The result is clamped to the total sequence length only when that total is positive.
        return duration > 0 ? Math.Clamp(elapsed, 0, duration) : Math.Max(0, elapsed);
    }

    private void ProjectActiveQuestCinematicMedia()
    {
        // This acts only when a cinematic is active and its sequence index has changed since the
        // last call, so repeated calls do not restart the speech.
        if (questNarrative?.CinematicActive != true ||
            activeQuestSpeechSequenceIndex ==
            questNarrative.ActiveSequenceIndex) return;
        activeQuestSpeechSequenceIndex = questNarrative.ActiveSequenceIndex;
        StopRiaVoice();
        // A sequence with no speech clips stops the state-owned music and schedules nothing.
        if (questNarrative.ActiveSpeechClipNames.Count == 0)
        {
            originalAudio?.StopStateOwnedMusic();
            return;
        }
        ScheduleSourceVoice(
            questNarrative.ActiveSpeechClipNames,
            questNarrative.ActiveSpeechClipDurations,
            "QUEST SPEECH " + questNarrative.ActiveSpeechSectionId,
            null);
        if (originalAudio == null) return;
        // A music failure is logged rather than thrown, so the speech scheduled above continues.
        try
        {
            originalAudio.PlayCinematicMusic(
                questNarrative.ActiveCinematic.EventId + ":" +
                questNarrative.ActiveSequenceIndex,
                questNarrative.ActiveSpeechMusicSourceName);
        }
        catch (Exception exception)
        {
            Debug.LogError("QUEST_CINEMATIC_AUDIO_FAILED:" + exception.Message);
        }
    }

    private void StopRiaVoice()
    {
        // Resets to Idle. The next indices return to 0 and the terminal failure index to -1, so a
        // new sequence starts from scratch.
        CancelPendingSourceVoiceRequests();
        DestroyAllSourceVoiceObjects();
        riaVoicePending.Clear();
        riaVoiceReady.Clear();
        riaVoiceFailures.Clear();
        riaVoiceSequenceNames = Array.Empty<string>();
        riaVoiceSequenceDurations = Array.Empty<double>();
        riaVoiceStatusPrefix = "";
        riaVoiceNextRequestIndex = 0;
        riaVoiceNextScheduleIndex = 0;
        riaVoiceActiveIndex = -1;
        riaVoiceTerminalFailureIndex = -1;
        riaVoiceCompletedDuration = 0;
        riaVoiceScheduledStartDsp = 0;
        riaVoiceFirstScheduled = null;
        riaVoiceApplicationPaused = false;
        riaVoicePhaseBeforePause = SourceVoicePhase.Idle;
        riaVoicePhase = SourceVoicePhase.Idle;
    }

    private void CancelPendingSourceVoiceRequests()
    {
        // The generation is incremented first, so requests started earlier carry an older
        // generation value. With the cancellation source set to null, FillSourceVoiceLookahead
        // makes no requests until a new source exists.
        Interlocked.Increment(ref riaVoiceGeneration);
        var cancellation = riaVoiceCancellation;
        riaVoiceCancellation = null;
        if (cancellation != null)
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
        riaVoicePending.Clear();
        riaVoiceReady.Clear();
        riaVoiceFailures.Clear();
        riaVoiceFirstScheduled = null;
    }

    private void DestroyAllSourceVoiceObjects()
    {
        // Both loops iterate over copies. The null checks skip Unity objects that were already
        // destroyed. The publication references are cleared because their sources and clips are
        // gone.
        foreach (var source in riaVoiceSources.ToArray())
        {
            if (source == null) continue;
            source.Stop();
            DestroySourceVoiceObject(source);
        }
        riaVoiceSources.Clear();
        foreach (var ownedClip in riaVoiceClips.ToArray())
        {
            if (ownedClip != null) DestroySourceVoiceObject(ownedClip);
        }
        riaVoiceClips.Clear();
        riaVoiceActivePublication = null;
        riaVoiceSuccessorPublication = null;
    }

    /// <summary>
    /// Clips not created by PublishSourceVoice are kept. With retainPrepared, the prepared clip
    /// goes back into the ready map under its own index so it can be published again.
    /// </summary>
    private void ReleaseSourceVoicePublication(
        SourceVoicePublication publication,
        bool retainPrepared)
    {
        publication.Source.Stop();
        riaVoiceSources.Remove(publication.Source);
        DestroySourceVoiceObject(publication.Source);
        if (publication.OwnsClip)
        {
            riaVoiceClips.Remove(publication.Clip);
            DestroySourceVoiceObject(publication.Clip);
        }
        if (retainPrepared)
        {
            riaVoiceReady[publication.Prepared.Index] = publication.Prepared;
        }
    }

    /// <summary>
    /// Unity's Destroy defers the actual destruction to the end of the current frame.
    /// </summary>
    private static void DestroySourceVoiceObject(UnityEngine.Object value) =>
        Destroy(value);

    private void OnApplicationPause(bool paused)
    {
        // The cinematic clock is paused or resumed on every notification. A repeated notification
        // with the same state changes nothing else.
        directCinematicClock.SetPaused(paused, Time.realtimeSinceStartup);
        if (riaVoiceApplicationPaused == paused) return;
        riaVoiceApplicationPaused = paused;
        if (paused)
        {
            riaVoicePhaseBeforePause = riaVoicePhase;
            riaVoiceActivePublication?.Source.Pause();
            // The successor's start was a fixed DSP time set before the pause. It is released, its
            // prepared clip is returned to the ready map, and the schedule index is rewound so it
            // is scheduled again after resume.
            if (riaVoiceSuccessorPublication != null)
            {
                var successor = riaVoiceSuccessorPublication;
                riaVoiceSuccessorPublication = null;
                riaVoiceNextScheduleIndex = successor.Prepared.Index;
                ReleaseSourceVoicePublication(
                    successor,
                    retainPrepared: true);
            }
            if (riaVoicePhase != SourceVoicePhase.Idle &&
                riaVoicePhase != SourceVoicePhase.Failed)
            {
                riaVoicePhase = SourceVoicePhase.Paused;
            }
        }
        else if (riaVoicePhase == SourceVoicePhase.Paused)
        {
            riaVoiceActivePublication?.Source.UnPause();
            // On resume the phase becomes Playing if a clip is active. Otherwise it returns to
            // PreparingFirst if that was the phase before the pause, and to Buffering in every
            // other case.
            riaVoicePhase = riaVoiceActivePublication == null
                ? riaVoicePhaseBeforePause == SourceVoicePhase.PreparingFirst
                    ? SourceVoicePhase.PreparingFirst
                    : SourceVoicePhase.Buffering
                : SourceVoicePhase.Playing;
        }
    }

    private void ApplyAudioSettingsToRuntime()
    {
        // The music and effects volumes are written to PlayerPrefs and saved before the settings
        // are pushed to the game and the original-audio runtime.
        settings.Validate();
        PlayerPrefs.SetFloat(MusicVolumePreference, settings.MusicVolume);
        PlayerPrefs.SetFloat(EffectsVolumePreference, settings.EffectsVolume);
        PlayerPrefs.Save();
        if (game != null)
        {
            game.Settings = settings;
            game.Universal.Audio.Apply(settings);
        }
        originalAudio?.ApplyGains(
            settings.MasterVolume * settings.MusicVolume,
            settings.MasterVolume * settings.EffectsVolume);
        PersistLauncherSettings();
        // 변경된 채널 음량은 이미 살아 있는 소스에도 이 지점에서 적용한다.
        foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            // Sources are sorted by name: a combined name containing MUSIC or AMBIENCE gets master
            // × music gain, and every other source gets master × effects. Example: master 0.8 and
            // music 0.5 give 0.4.
            var name = (source.gameObject.name + ":" + source.name).ToUpperInvariant();
            var music = name.Contains("MUSIC", StringComparison.Ordinal) ||
                        name.Contains("AMBIENCE", StringComparison.Ordinal);
            var gain = settings.MasterVolume *
                (music ? settings.MusicVolume : settings.EffectsVolume);
            source.volume = gain;
        }
    }

    private void UpdateOriginalAudioRuntime()
    {
        // The fanfare retry runs before the map checks, so it is not blocked by a missing map.
        TryPlayPendingLevelUpFanfare();
        if (originalAudio == null ||
            !originalAudio.RegistryBound ||
            game == null ||
            MapLoader == null)
        {
            return;
        }
        var package = MapLoader.CurrentGenerator?.LoadedPackage;
        var mapId = MapLoader.CurrentMapId;
        var levelId = MapLoader.CurrentLevelId;
        if (package == null ||
            string.IsNullOrWhiteSpace(mapId) ||
            string.IsNullOrWhiteSpace(levelId)) return;
        try
        {
            if (!string.Equals(
                    originalAudioSoundTableMapId,
                    mapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    originalAudioSoundTableLevelId,
                    levelId,
                    StringComparison.Ordinal))
            {
                // MAPDUN의 SOUND.TABLE 원문은 해당 맵/레벨 진입 시에만 바꾼다.
                originalAudio.TryProjectSoundTable(mapId, levelId);
                // The cached ids are updated only after TryProjectSoundTable returns. If it
                // throws, the next call tries again.
                originalAudioSoundTableMapId = mapId;
                originalAudioSoundTableLevelId = levelId;
            }
            var locationId = game.Universal.WorldMap.CurrentLocationId;
            var worldMinutes = game.Universal.WorldMap.WorldMinutes;
            if (originalAudioClockProjection == null ||
                originalAudioClockWorldMinutes != worldMinutes ||
                !string.Equals(
                    originalAudioClockLocationId,
                    locationId,
                    StringComparison.Ordinal))
            {
                // 날씨·시기·야간 음악 문맥은 원본 world-map clock에서 합성한다.
                originalAudioClockProjection =
                    ArenaWorldClockProductProjectionV02.Project(
                        game.Universal.Engines,
                        game.Universal.WorldMap,
                        travelLocations,
                        travelTerrain);
                originalAudioClockWorldMinutes = worldMinutes;
                originalAudioClockLocationId = locationId;
            }
            var clock = originalAudioClockProjection ??
                throw new InvalidOperationException(
                    "ORIGINAL_AUDIO_CLOCK_PROJECTION_REQUIRED");
            // The weather is cast to int so it can be compared with the cached value.
            var weather = (int)clock.WeatherPresentation.Visual;
            var hostile = PlayableController?.HasHostileNearPlayer() ?? false;
            if (!string.Equals(
                    originalAudioContextMapId,
                    mapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    originalAudioContextMapFamily,
                    package.Identity.MapFamily,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    originalAudioContextDisplayName,
                    package.Identity.DisplayName,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    originalAudioContextLocationId,
                    locationId,
                    StringComparison.Ordinal) ||
                originalAudioContextWorldMinutes != worldMinutes ||
                originalAudioContextWeather != weather ||
                originalAudioContextHostile != hostile ||
                !string.Equals(
                    originalAudioContextPanel,
                    activePanel,
                    StringComparison.Ordinal))
            {
                originalAudio.ProjectContext(new ArenaOriginalAudioContextV01(
                    mapId,
                    package.Identity.MapFamily,
                    package.Identity.DisplayName,
                    locationId,
                    worldMinutes,
                    clock.WeatherPresentation.Visual,
                    hostile,
                    activePanel));
                originalAudioContextMapId = mapId;
                originalAudioContextMapFamily = package.Identity.MapFamily;
                originalAudioContextDisplayName = package.Identity.DisplayName;
                originalAudioContextLocationId = locationId;
                originalAudioContextWorldMinutes = worldMinutes;
                originalAudioContextWeather = weather;
                originalAudioContextHostile = hostile;
                originalAudioContextPanel = activePanel;
            }
            // The player position comes from the playable controller, or from the dungeon player
            // when there is no controller.
            var point = PlayableController?.PlayerPoint() ??
                game.Dungeon.Player.Position;
            var cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.X);
            var cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(point.Y);
            if (!string.Equals(
                    originalAudioCellMapId,
                    mapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    originalAudioCellLevelId,
                    levelId,
                    StringComparison.Ordinal) ||
                originalAudioCellX != cellX ||
                originalAudioCellY != cellY)
            {
                originalAudio.EnterCell(mapId, levelId, cellX, cellY);
                originalAudioCellMapId = mapId;
                originalAudioCellLevelId = levelId;
                originalAudioCellX = cellX;
                originalAudioCellY = cellY;
            }
            // Footsteps count as grounded only when no panel is open, the controller is enabled
            // and not frozen, the player is not wet, and the character controller reports
            // grounded.
            var grounded = activePanel.Length == 0 &&
                PlayableController is { enabled: true, SimulationFrozen: false } &&
                !game.Dungeon.Player.Wet &&
                (OperatorController?.GetComponent<CharacterController>()?.isGrounded ??
                    false);
            originalAudio.ProjectFootstep(mapId, levelId, point, grounded);
            ProjectOriginalCreatureAudioTransitions(mapId, levelId);
        }
        catch (Exception exception)
        {
            // The latch key includes the message, so each distinct type-and-message pair is logged
            // once.
            var type = exception.GetType().Name + ":" + exception.Message;
            if (originalAudioDiagnosticLatches.Add(type))
                Debug.LogError("ORIGINAL_AUDIO_PROJECTION_FAILED:" + type);
        }
    }

    private void TryPlayPendingLevelUpFanfare()
    {
        // An empty transaction id means no fanfare is pending.
        if (pendingLevelUpFanfareTransactionId.Length == 0) return;
        // 이전 세션의 fanfare는 버린다.
        if (pendingLevelUpFanfareSessionId != activeSessionId)
        {
            pendingLevelUpFanfareTransactionId = "";
            return;
        }
        // Unscaled time lets retries continue even when game time is scaled. A failed play is
        // retried every 50 ms until PlaySemanticEvent returns true.
        var now = Time.unscaledTimeAsDouble;
        if (now < pendingLevelUpFanfareRetryAt ||
            originalAudio == null ||
            !originalAudio.RegistryBound)
        {
            return;
        }
        if (originalAudio.PlaySemanticEvent("LEVEL_UP"))
        {
            pendingLevelUpFanfareTransactionId = "";
            pendingLevelUpFanfareRetryAt = 0;
            return;
        }
        pendingLevelUpFanfareRetryAt = now + 0.05;
    }

    // 원본과 검증된 새 전용 설정의 짧은 pre-game 음향만 Product Owner에서 들어 고른다.
    // 뒤로 가기처럼 상태 변경만일 때는 이전 화면의 수명주기 결과를 보존한다.
    private void UpdateOriginalPregameAudioRuntime()
    {
        // On Home, or on resolution settings opened from gameplay, the cached cue identity is
        // cleared without touching audio, so the next pregame screen projects its cue again.
        if (originalAudio == null ||
            !originalAudio.RegistryBound)
        {
            return;
        }
        if (ScreenState == ArenaGameStartScreenV01.Home ||
            ScreenState == ArenaGameStartScreenV01.SettingsResolution &&
                settingsReturnToGameplay)
        {
            originalPregameAudioCueIdentity = "";
            return;
        }
        var cue = ArenaOriginalPregameAudioAuthorityV01.CueFor(ScreenState);
        var identity = cue.IsSilent
            ? "PREGAME:SILENT"
            : "PREGAME:" + cue.OwnerId;
        // The same identity as last time does nothing, so the same owner's music is not restarted.
        if (identity == originalPregameAudioCueIdentity) return;
        originalPregameAudioCueIdentity = identity;
        // A silent cue stops the music. A cue with a context id projects a music context. Any
        // other cue plays source music by owner and source name.
        if (cue.IsSilent)
        {
            originalAudio.StopStateOwnedMusic();
        }
        else if (cue.ContextId.Length != 0)
        {
            originalAudio.ProjectMusicContext(cue.ContextId);
        }
        else
        {
            originalAudio.ProjectSourceMusic(cue.OwnerId, cue.SourceName);
        }
    }
}
