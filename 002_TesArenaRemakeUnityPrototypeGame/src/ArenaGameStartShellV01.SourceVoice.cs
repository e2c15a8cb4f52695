/*
 * Plays a sequence of voice clips without gaps and feeds game state to the original-audio runtime.
 * Clips are requested asynchronously, with at most two in flight. Finished requests are sorted
 * into ready and failed maps keyed by sequence index. Ready clips are started on the DSP clock,
 * and each successor is scheduled at the predicted end of the active clip. PumpSourceVoiceQueue
 * drives the riaVoicePhase state machine through those maps, the active and successor
 * publications, a cancellation source and a generation counter, and the pause, stop and failure
 * paths reset them. The rest of the class applies audio settings and projects map, clock, cell,
 * footstep and swimming state to the original audio, then retries a pending level-up fanfare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using Cursor = UnityEngine.Cursor;
using Application = UnityEngine.Application;
using Screen = UnityEngine.Screen;
using Time = UnityEngine.Time;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Advances the voice state machine by one step each time it is called. It collects
        /// finished requests, starts the first clip or the next one, promotes or pre-schedules a
        /// successor, and tops up the request lookahead.
        /// </summary>
        private void PumpSourceVoiceQueue()
        {
            // A Failed phase that still has an active publication keeps pumping, so clips already
            // playing can finish before CompleteActiveSourceVoice settles the phase.
            if (riaVoicePhase == SourceVoicePhase.Idle || (riaVoicePhase == SourceVoicePhase.Failed && riaVoiceActivePublication == null))
            {
                return;
            }
            // Finished requests are collected before the pause check, so results that arrive while
            // paused are already sorted when playback resumes.
            ObserveCompletedSourceVoiceRequests();
            if (riaVoiceApplicationPaused || riaVoicePhase == SourceVoicePhase.Paused)
            {
                return;
            }
            // Index 0 is handled on its own path: a failure here tears down the whole sequence,
            // and success fires the one-shot first-scheduled callback.
            if (riaVoicePhase == SourceVoicePhase.PreparingFirst)
            {
                if (riaVoiceFailures.TryGetValue(0, out var failure))
                {
                    FailFirstSourceVoice(failure);
                    return;
                }
                if (!riaVoiceReady.Remove(0, out var first))
                {
                    return;
                }
                try
                {
                    // The start is set 0.05 s after the current DSP time; for example, dspTime
                    // 12.30 schedules the clip at 12.35.
                    riaVoiceActivePublication = PublishSourceVoice(first, AudioSettings.dspTime + 0.05d);
                    riaVoiceActiveIndex = 0;
                    riaVoiceNextScheduleIndex = 1;
                    riaVoiceScheduledStartDsp = riaVoiceActivePublication.ScheduledStartDsp;
                    riaVoicePhase = SourceVoicePhase.Playing;
                    // The callback is cleared from the field before it is invoked, so it runs at
                    // most once. It receives the generation read atomically, because the
                    // generation is incremented with Interlocked.
                    var scheduled = riaVoiceFirstScheduled;
                    riaVoiceFirstScheduled = null;
                    scheduled?.Invoke(Interlocked.Read(ref riaVoiceGeneration));
                    FillSourceVoiceLookahead();
                }
                catch (Exception error)
                {
                    FailFirstSourceVoice(error);
                }
                return;
            }
            // The successor takes over once the DSP clock is within 2 ms of its start, or once the
            // active clip has finished. For example, a successor at 20.000 is promoted at dspTime
            // 19.998.
            if (riaVoiceActivePublication != null && riaVoiceSuccessorPublication != null &&
                (AudioSettings.dspTime + 0.002d >= riaVoiceSuccessorPublication.ScheduledStartDsp ||
                    SourceVoicePublicationComplete(riaVoiceActivePublication)))
            {
                CompleteActiveSourceVoice(true);
            }
            else if (riaVoiceActivePublication != null && SourceVoicePublicationComplete(riaVoiceActivePublication))
            {
                CompleteActiveSourceVoice(false);
            }

            // Nothing is playing, so the next index is started directly instead of being chained
            // behind an active clip.
            if (riaVoiceActivePublication == null && (riaVoicePhase == SourceVoicePhase.Playing ||
                riaVoicePhase == SourceVoicePhase.Buffering))
            {
                // A recorded failure at the next index ends the sequence before any later clip can
                // be scheduled.
                if (TryFailAtNextSourceVoice())
                {
                    return;
                }
                // Every index has been scheduled and the last clip has completed, so the sequence
                // is finished.
                if (riaVoiceNextScheduleIndex >= riaVoiceSequenceNames.Length)
                {
                    riaVoicePhase = SourceVoicePhase.Idle;
                    return;
                }
                if (riaVoiceReady.Remove(riaVoiceNextScheduleIndex, out var prepared))
                {
                    try
                    {
                        riaVoiceActivePublication = PublishSourceVoice(prepared, AudioSettings.dspTime + 0.05d);
                        riaVoiceActiveIndex = prepared.Index;
                        riaVoiceScheduledStartDsp = riaVoiceActivePublication.ScheduledStartDsp;
                        riaVoiceNextScheduleIndex++;
                        riaVoicePhase = SourceVoicePhase.Playing;
                        FillSourceVoiceLookahead();
                    }
                    catch (Exception error)
                    {
                        FailLaterSourceVoice(prepared.Index, prepared.ClipName, error);
                        return;
                    }
                }
                else
                {
                    // The next clip is not ready yet; a later call retries once its request
                    // completes.
                    riaVoicePhase = SourceVoicePhase.Buffering;
                }
            }
            // The successor is scheduled only when 0.5 s or less of the active clip remains. Its
            // start is the later of now+0.05 and the active clip's expected end. Example: start
            // 10.0 with duration 3.2 gives an end of 13.2; at dspTime 12.8, 0.4 s remains, so the
            // successor starts at max(12.85, 13.2) = 13.2.
            if (riaVoiceActivePublication != null && riaVoiceSuccessorPublication == null &&
                riaVoiceNextScheduleIndex < riaVoiceSequenceNames.Length)
            {
                if (TryFailAtNextSourceVoice())
                {
                    return;
                }
                if (SourceVoiceRemainingSeconds(riaVoiceActivePublication) <= 0.5d &&
                    riaVoiceReady.Remove(riaVoiceNextScheduleIndex, out var successor))
                {
                    try
                    {
                        // The end is predicted from ExpectedDuration, not from the clip's sample
                        // count.
                        double activeEnd = riaVoiceActivePublication.ScheduledStartDsp +
                            riaVoiceActivePublication.Prepared.ExpectedDuration;
                        riaVoiceSuccessorPublication = PublishSourceVoice(successor,
                            Math.Max(AudioSettings.dspTime + 0.05d, activeEnd));
                        riaVoiceNextScheduleIndex++;
                    }
                    catch (Exception error)
                    {
                        FailLaterSourceVoice(successor.Index, successor.ClipName, error);
                        return;
                    }
                }
            }
            // Runs on every path that reaches the end, so the two-slot lookahead is refilled as
            // entries are consumed.
            FillSourceVoiceLookahead();
        }

        /// <summary>
        /// Moves each completed request task into riaVoiceReady or riaVoiceFailures under its
        /// index. Keys are copied first because entries are removed during the loop.
        /// </summary>
        private void ObserveCompletedSourceVoiceRequests()
        {
            foreach (var key in riaVoicePending.Keys.ToArray())
            {
                var task = riaVoicePending[key];
                if (!task.IsCompleted)
                {
                    continue;
                }
                riaVoicePending.Remove(key);
                if (task.IsCanceled)
                {
                    // A cancelled task is dropped silently only while the current cancellation
                    // source reports a request. Otherwise, including when the source is null, it
                    // is recorded as a failure.
                    if (riaVoiceCancellation?.IsCancellationRequested != true)
                    {
                        riaVoiceFailures[key] = new OperationCanceledException("SOURCE_AUDIO_REQUEST_UNEXPECTEDLY_CANCELLED");
                    }
                }
                else if (task.IsFaulted)
                {
                    // GetBaseException unwraps the task's AggregateException to the underlying
                    // cause. A fault with no exception still gets an error object.
                    riaVoiceFailures[key] = task.Exception?.GetBaseException() ??
                        new InvalidOperationException("SOURCE_AUDIO_REQUEST_FAILED_WITHOUT_ERROR");
                }
                else
                {
                    // The task is already complete here, so GetResult returns the prepared clip
                    // without blocking.
                    riaVoiceReady[key] = task.GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Keeps at most two clips in preparation, counting pending, ready, failed and a scheduled
        /// successor. For example, one pending request plus a successor makes two, so nothing new
        /// is requested. Nothing is requested without a cancellation source, while paused, or after
        /// a terminal failure.
        /// </summary>
        private void FillSourceVoiceLookahead()
        {
            if (riaVoiceCancellation == null || riaVoiceApplicationPaused ||
                riaVoiceTerminalFailureIndex >= 0)
            {
                return;
            }
            int prepared = riaVoicePending.Count + riaVoiceReady.Count + riaVoiceFailures.Count +
                (riaVoiceSuccessorPublication == null ? 0 : 1);
            while (riaVoiceNextRequestIndex < riaVoiceSequenceNames.Length && prepared < 2)
            {
                // The index is post-incremented, so each sequence index is requested only once per
                // sequence. The current generation is passed along with it.
                int index = riaVoiceNextRequestIndex++;
                StartSourceVoiceRequest(index, Interlocked.Read(ref riaVoiceGeneration));
                // The count is rebuilt from the maps after each start instead of being
                // incremented, so it reflects whatever the request call added.
                prepared = riaVoicePending.Count + riaVoiceReady.Count + riaVoiceFailures.Count +
                    (riaVoiceSuccessorPublication == null ? 0 : 1);
            }
        }

        /// <summary>
        /// Turns a prepared clip into a playing AudioSource scheduled at the given DSP time. It
        /// reuses ExistingClip when present; otherwise it builds a mono clip from the decoded
        /// samples, and that clip is owned by the publication. If anything fails, everything
        /// created here is removed and destroyed, and the error is rethrown.
        /// </summary>
        private SourceVoicePublication PublishSourceVoice(
            SourceVoicePreparedClip prepared,
            double scheduledStartDsp)
        {
            var clip = prepared.ExistingClip;
            bool ownsClip = false;
            AudioSource source = null;
            try
            {
                if (clip == null)
                {
                    if (prepared.Product == null || prepared.Samples == null)
                    {
                        throw new InvalidDataException("SOURCE_AUDIO_DECODED_PRODUCT_REQUIRED");
                    }
                    // The clip length is the sample count in one channel at the product's sample
                    // rate, not streamed. For example, 88200 samples at 44100 Hz last 2 s.
                    clip = AudioClip.Create(prepared.ClipName, prepared.Samples.Length, 1,
                        prepared.Product.SampleRate, false);
                    if (clip == null)
                    {
                        throw new InvalidOperationException("SOURCE_AUDIO_CLIP_CREATE_FAILED");
                    }
                    // Ownership is set and the clip registered before SetData, so a failing
                    // SetData still lets the catch block or DestroyAllSourceVoiceObjects release
                    // the clip.
                    ownsClip = true;
                    riaVoiceClips.Add(clip);
                    if (!clip.SetData(prepared.Samples, 0))
                    {
                        throw new InvalidOperationException("SOURCE_AUDIO_CLIP_SETDATA_FAILED");
                    }
                }
                source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                // Voice volume is master times effects; for example, 0.8 × 0.5 gives 0.4.
                source.volume = settings.MasterVolume * settings.EffectsVolume;
                source.clip = clip;
                riaVoiceSources.Add(source);
                source.PlayScheduled(scheduledStartDsp);
                return new SourceVoicePublication(
                    prepared, clip, source, ownsClip, scheduledStartDsp);
            }
            catch
            {
                // Only objects created in this call are undone. A borrowed ExistingClip is never
                // destroyed here because ownsClip stays false.
                if (source != null)
                {
                    riaVoiceSources.Remove(source);
                    source.Stop();
                    DestroySourceVoiceObject(source);
                }
                if (ownsClip && clip != null)
                {
                    riaVoiceClips.Remove(clip);
                    DestroySourceVoiceObject(clip);
                }
                throw;
            }
        }

        /// <summary>
        /// A clip counts as complete when playback has reached its last sample. As a fallback, it
        /// is complete when the source is not playing and the DSP time has passed the expected end
        /// plus 0.1 s. Example: start 5.0 with duration 2.0 completes by fallback only at 7.1 or
        /// later. The time bound keeps a source that is still waiting for its scheduled start from
        /// counting as done.
        /// </summary>
        private static bool SourceVoicePublicationComplete(
            SourceVoicePublication publication)
        {
            if (publication.Clip.samples > 0 &&
                publication.Source.timeSamples >= publication.Clip.samples - 1)
            {
                return true;
            }
            return !publication.Source.isPlaying &&
                AudioSettings.dspTime >= publication.ScheduledStartDsp +
                    publication.Prepared.ExpectedDuration + 0.1d;
        }

        /// <summary>
        /// Before the start, the remaining time is the wait plus the full duration. After it, the
        /// duration minus the seconds heard (timeSamples / frequency), clamped to that duration.
        /// Example: 88200 samples at 44100 Hz is 2 s heard, so 1 s of a 3 s clip remains.
        /// Math.Max(1, …) avoids dividing by a zero frequency.
        /// </summary>
        private static double SourceVoiceRemainingSeconds(
            SourceVoicePublication publication)
        {
            if (AudioSettings.dspTime < publication.ScheduledStartDsp)
            {
                return publication.ScheduledStartDsp - AudioSettings.dspTime +
                    publication.Prepared.ExpectedDuration;
            }
            double heardSeconds = Math.Clamp(
                publication.Source.timeSamples / (double)Math.Max(1, publication.Clip.frequency),
                0d,
                publication.Prepared.ExpectedDuration);
            return Math.Max(0d, publication.Prepared.ExpectedDuration - heardSeconds);
        }

        /// <summary>
        /// Credits the finished clip's expected duration to riaVoiceCompletedDuration, which
        /// RiaPresentationElapsedSeconds uses. It then promotes the successor or picks the next
        /// phase. The finished source stays in riaVoiceSources until a full teardown.
        /// </summary>
        private void CompleteActiveSourceVoice(bool promoteSuccessor)
        {
            var active = riaVoiceActivePublication;
            if (active == null)
            {
                return;
            }
            riaVoiceCompletedDuration += active.Prepared.ExpectedDuration;
            riaVoiceActivePublication = null;
            riaVoiceActiveIndex = -1;
            if (promoteSuccessor && riaVoiceSuccessorPublication != null)
            {
                riaVoiceActivePublication = riaVoiceSuccessorPublication;
                riaVoiceSuccessorPublication = null;
                riaVoiceActiveIndex = riaVoiceActivePublication.Prepared.Index;
                riaVoiceScheduledStartDsp = riaVoiceActivePublication.ScheduledStartDsp;
                riaVoicePhase = SourceVoicePhase.Playing;
            }
            else if (riaVoiceTerminalFailureIndex == riaVoiceNextScheduleIndex)
            {
                riaVoicePhase = SourceVoicePhase.Failed;
            }
            else if (riaVoiceNextScheduleIndex >= riaVoiceSequenceNames.Length)
            {
                riaVoicePhase = SourceVoicePhase.Idle;
            }
            else
            {
                riaVoicePhase = SourceVoicePhase.Buffering;
            }
        }

        /// <summary>
        /// Consumes a recorded failure for the next index to schedule, if there is one. Index 0
        /// goes to the full teardown; any later index goes to the latched later-failure path.
        /// </summary>
        private bool TryFailAtNextSourceVoice()
        {
            if (!riaVoiceFailures.Remove(riaVoiceNextScheduleIndex, out var error))
            {
                return false;
            }
            int index = riaVoiceNextScheduleIndex;
            if (index == 0)
            {
                FailFirstSourceVoice(error);
            }
            else
            {
                FailLaterSourceVoice(index, riaVoiceSequenceNames[index], error);
            }
            return true;
        }

        /// <summary>
        /// Ends the whole sequence: pending requests are cancelled, every source and clip is
        /// destroyed, and the phase becomes Failed. The status text is built as prefix, clip name,
        /// exception type and message.
        /// </summary>
        private void FailFirstSourceVoice(Exception error)
        {
            // This fixed name appears in the status only when the sequence has no names.
            string clipName = riaVoiceSequenceNames.Length == 0
                ? "1400_00A" : riaVoiceSequenceNames[0];
            string status = riaVoiceStatusPrefix == "RIA"
                ? "RIA_SOURCE_AUDIO_FIRST_CLIP_FAILED:" + clipName + ":" + SourceVoiceError(error)
                : riaVoiceStatusPrefix + "_SOURCE_AUDIO_FIRST_CLIP_FAILED:" + clipName + ":" + SourceVoiceError(error);
            CancelPendingSourceVoiceRequests();
            DestroyAllSourceVoiceObjects();
            riaVoiceFirstScheduled = null;
            riaVoiceCompletedDuration = 0d;
            riaVoicePhase = SourceVoicePhase.Failed;
            Status = status;
            Debug.LogError(status);
        }

        /// <summary>
        /// Records a failure at a clip after the first. Only the first such failure is latched
        /// through riaVoiceTerminalFailureIndex. Pending requests are cancelled, but clips already
        /// published keep playing. If nothing is published, the phase becomes Failed immediately;
        /// otherwise CompleteActiveSourceVoice sets it later.
        /// </summary>
        private void FailLaterSourceVoice(
            int index,
            string clipName,
            Exception error)
        {
            if (riaVoiceTerminalFailureIndex >= 0)
            {
                return;
            }
            string status = riaVoiceStatusPrefix == "RIA"
                ? "RIA_SOURCE_AUDIO_CLIP_FAILED:" + index + ":" + clipName + ":" + SourceVoiceError(error)
                : riaVoiceStatusPrefix + "_SOURCE_AUDIO_CLIP_FAILED:" + index + ":" + clipName + ":" + SourceVoiceError(error);
            riaVoiceTerminalFailureIndex = index;
            CancelPendingSourceVoiceRequests();
            if (riaVoiceActivePublication == null && riaVoiceSuccessorPublication == null)
            {
                riaVoicePhase = SourceVoicePhase.Failed;
            }
            Status = status;
            Debug.LogError(status);
        }

        private static string SourceVoiceError(Exception error)
        {
            // The message is formatted as type name, then colon, then message, for example
            // "IOException:…".
            return error.GetType().Name + ":" + error.Message;
        }

        /// <summary>
        /// Reports sequence progress as completed durations plus the heard part of the active clip,
        /// clamped to the sum of the sequence durations. Example: durations [2, 3] with the first
        /// done and 1.5 s heard gives 3.5. While the first clip is preparing it reports 0; with no
        /// durations it is only kept non-negative.
        /// </summary>
        private double RiaPresentationElapsedSeconds()
        {
            if (riaVoicePhase == SourceVoicePhase.PreparingFirst)
            {
                return 0d;
            }
            double elapsed = riaVoiceCompletedDuration;
            if (riaVoiceActivePublication != null)
            {
                elapsed += Math.Clamp(
                    riaVoiceActivePublication.Source.timeSamples /
                        (double)Math.Max(1, riaVoiceActivePublication.Clip.frequency),
                    0d,
                    riaVoiceActivePublication.Prepared.ExpectedDuration);
            }
            double presentationSeconds = riaVoiceSequenceDurations.Sum();
            return presentationSeconds > 0d
                ? Math.Clamp(elapsed, 0d, presentationSeconds)
                : Math.Max(0d, elapsed);
        }

        /// <summary>
        /// Acts only when a cinematic is active and its sequence index differs from the last one
        /// projected, so each step is projected once. Any current voice is stopped first; a step
        /// with no speech stops state-owned music instead of scheduling a voice.
        /// </summary>
        private void ProjectActiveQuestCinematicMedia()
        {
            if (questNarrative?.CinematicActive != true ||
                activeQuestSpeechSequenceIndex == questNarrative.ActiveSequenceIndex)
            {
                return;
            }
            activeQuestSpeechSequenceIndex = questNarrative.ActiveSequenceIndex;
            StopRiaVoice();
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
            if (originalAudio == null)
            {
                return;
            }
            try
            {
                // The music key combines the event id and sequence index, so each step gets its
                // own key. A failure here is logged and does not undo the speech already
                // scheduled.
                originalAudio.PlayCinematicMusic(
                    questNarrative.ActiveCinematic.EventId + ":" + questNarrative.ActiveSequenceIndex.ToString(),
                    questNarrative.ActiveSpeechMusicSourceName);
            }
            catch (Exception error)
            {
                Debug.LogError("QUEST_CINEMATIC_AUDIO_FAILED:" + error.Message);
            }
        }

        /// <summary>
        /// Resets all voice state to Idle. Cancelling comes first, so the generation is bumped and
        /// the cancellation source disposed before the maps and indices are cleared.
        /// </summary>
        private void StopRiaVoice()
        {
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
            riaVoiceCompletedDuration = 0d;
            riaVoiceScheduledStartDsp = 0d;
            riaVoiceFirstScheduled = null;
            riaVoiceApplicationPaused = false;
            riaVoicePhaseBeforePause = SourceVoicePhase.Idle;
            riaVoicePhase = SourceVoicePhase.Idle;
        }

        private void CancelPendingSourceVoiceRequests()
        {
            // Incrementing the generation before cancelling means the value passed to earlier
            // requests no longer matches the current one.
            Interlocked.Increment(ref riaVoiceGeneration);
            // The source is detached from the field before Cancel and Dispose, so code that checks
            // the field sees null rather than a disposed source.
            var cancellation = riaVoiceCancellation;
            riaVoiceCancellation = null;
            if (cancellation != null)
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
            // Only requests and results are cleared here; sources and clips that are already
            // playing are left to the caller.
            riaVoicePending.Clear();
            riaVoiceReady.Clear();
            riaVoiceFailures.Clear();
            riaVoiceFirstScheduled = null;
        }

        /// <summary>
        /// Stops and destroys every tracked source and clip, then drops the active and successor
        /// references. Copies are iterated, and null entries are skipped, since destroyed Unity
        /// objects compare equal to null.
        /// </summary>
        private void DestroyAllSourceVoiceObjects()
        {
            foreach (var source in riaVoiceSources.ToArray())
            {
                if (source == null)
                {
                    continue;
                }
                source.Stop();
                DestroySourceVoiceObject(source);
            }
            riaVoiceSources.Clear();
            foreach (var clip in riaVoiceClips.ToArray())
            {
                if (clip != null)
                {
                    DestroySourceVoiceObject(clip);
                }
            }
            riaVoiceClips.Clear();
            riaVoiceActivePublication = null;
            riaVoiceSuccessorPublication = null;
        }

        /// <summary>
        /// Stops and destroys one publication's source, and its clip only if owned. With
        /// retainPrepared, the prepared clip returns to riaVoiceReady under its index, so it can be
        /// published again.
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

        private static void DestroySourceVoiceObject(UnityEngine.Object value)
        {
            // Unity defers the actual destruction until after the current frame's update loop.
            UnityEngine.Object.Destroy(value);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing focus frees and shows the cursor, except in batch mode where there is no
            // interactive cursor.
            if (!hasFocus && !Application.isBatchMode)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        /// <summary>
        /// Pauses or resumes the cinematic clock and the voice sequence; a repeated call with the
        /// same value is ignored for the voice. On pause the successor is unscheduled and the next
        /// schedule index rewound to it. On resume it then goes back through the successor path
        /// with a start time computed from the current DSP time.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            directCinematicClock.SetPaused(paused, Time.realtimeSinceStartup);
            if (riaVoiceApplicationPaused == paused)
            {
                return;
            }
            riaVoiceApplicationPaused = paused;
            if (paused)
            {
                riaVoicePhaseBeforePause = riaVoicePhase;
                riaVoiceActivePublication?.Source.Pause();
                if (riaVoiceSuccessorPublication != null)
                {
                    var successor = riaVoiceSuccessorPublication;
                    riaVoiceSuccessorPublication = null;
                    riaVoiceNextScheduleIndex = successor.Prepared.Index;
                    // The clip is kept as ready, so resuming does not need a new request for it.
                    ReleaseSourceVoicePublication(successor, true);
                }
                // Idle and Failed are kept as they are, so resuming does not restart a finished or
                // failed sequence.
                if (riaVoicePhase != SourceVoicePhase.Idle &&
                    riaVoicePhase != SourceVoicePhase.Failed)
                {
                    riaVoicePhase = SourceVoicePhase.Paused;
                }
                return;
            }
            if (riaVoicePhase != SourceVoicePhase.Paused)
            {
                return;
            }
            riaVoiceActivePublication?.Source.UnPause();
            // Resume picks the phase from what is left: Playing if a clip is active, otherwise
            // PreparingFirst if that is where the pause began, otherwise Buffering.
            riaVoicePhase = riaVoiceActivePublication == null
                ? riaVoicePhaseBeforePause == SourceVoicePhase.PreparingFirst
                    ? SourceVoicePhase.PreparingFirst
                    : SourceVoicePhase.Buffering
                : SourceVoicePhase.Playing;
        }

        /// <summary>
        /// Validates settings, saves the music, effects and footsteps volumes, and pushes the
        /// settings to the game and the original audio. It then sets every scene AudioSource by
        /// name: names containing MUSIC or AMBIENCE in any case get master × music, all others
        /// master × effects. Example: master 0.8 and music 0.5 give 0.4.
        /// </summary>
        private void ApplyAudioSettingsToRuntime()
        {
            settings.Validate();
            PlayerPrefs.SetFloat(MusicVolumePreference, settings.MusicVolume);
            PlayerPrefs.SetFloat(EffectsVolumePreference, settings.EffectsVolume);
            PlayerPrefs.SetFloat(FootstepsVolumePreference, settings.FootstepsVolume);
            PlayerPrefs.Save();
            if (game != null)
            {
                game.Settings = settings;
                game.Universal.Audio.Apply(settings);
            }
            originalAudio?.ConfigureMusicOutput(
                settings.MusicOutputMode, settings.MidiOutputDeviceId);
            originalAudio?.ApplyGains(
                settings.MasterVolume * settings.MusicVolume,
                settings.MasterVolume * settings.EffectsVolume,
                settings.FootstepsVolume);
            PersistLauncherSettings();
            foreach (var source in FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                var semanticOwner = (source.gameObject.name + ":" + source.name)
                    .ToUpperInvariant();
                bool isMusic = semanticOwner.Contains("MUSIC") ||
                    semanticOwner.Contains("AMBIENCE");
                float gain = settings.MasterVolume *
                    (isMusic ? settings.MusicVolume : settings.EffectsVolume);
                source.volume = gain;
            }
        }

        /// <summary>
        /// Projects world state to the original audio, caching each projection by its inputs. The
        /// sound table is cached per map and level, only on success; the clock per world minute and
        /// location; the context per field; and the cell per position. Footsteps and swimming are
        /// sent on every call. Each distinct exception type and message is logged once through the
        /// latch set.
        /// </summary>
        private void UpdateOriginalAudioRuntime()
        {
            // The fanfare retry runs before the early returns, so it keeps retrying even when no
            // map is loaded.
            TryPlayPendingLevelUpFanfare();
            if (originalAudio == null || !originalAudio.RegistryBound || game == null ||
                MapLoader == null)
            {
                return;
            }

            var package = MapLoader.CurrentGenerator?.LoadedPackage;
            if (package == null || string.IsNullOrWhiteSpace(MapLoader.CurrentMapId) ||
                string.IsNullOrWhiteSpace(MapLoader.CurrentLevelId))
            {
                return;
            }
            try
            {
                string mapId = MapLoader.CurrentMapId;
                string levelId = MapLoader.CurrentLevelId;
                // Single throws if the level id is missing or duplicated; the outer catch latches
                // that error.
                var level = package.Levels.Single(value => value.LevelId == levelId);
                if (!string.Equals(originalAudioSoundTableMapId, mapId, StringComparison.Ordinal) ||
                    !string.Equals(originalAudioSoundTableLevelId, levelId, StringComparison.Ordinal))
                {
                    // The inner try lets a sound-table failure be latched without skipping the
                    // context, cell and movement projections below. The ids are not cached, so the
                    // table is tried again next call.
                    try
                    {
                        if (originalAudio.TryProjectSoundTable(
                            mapId, levelId, level.SourceInfoName))
                        {
                            originalAudioSoundTableMapId = mapId;
                            originalAudioSoundTableLevelId = levelId;
                        }
                    }
                    catch (Exception error)
                    {
                        string soundTableLatch = "SOUND_TABLE:" +
                            error.GetType().Name + ":" + error.Message;
                        if (originalAudioDiagnosticLatches.Add(soundTableLatch))
                        {
                            Debug.LogError(
                                "ORIGINAL_AUDIO_PROJECTION_FAILED:" + soundTableLatch);
                        }
                    }
                }
                string locationId = game.Universal.WorldMap.CurrentLocationId;
                long worldMinutes = game.Universal.WorldMap.WorldMinutes;
                if (originalAudioClockProjection == null ||
                    originalAudioClockWorldMinutes != worldMinutes ||
                    !string.Equals(originalAudioClockLocationId, locationId, StringComparison.Ordinal))
                {
                    originalAudioClockProjection = ArenaWorldClockProductProjectionV02.Project(
                        game.Universal.Engines, game.Universal.WorldMap,
                        travelLocations, travelTerrain);
                    originalAudioClockWorldMinutes = worldMinutes;
                    originalAudioClockLocationId = locationId;
                }
                var clockProjection = originalAudioClockProjection ??
                    throw new InvalidOperationException(
                        "ORIGINAL_AUDIO_CLOCK_PROJECTION_REQUIRED");
                // Weather is stored as an int so the cached context can be compared with a plain
                // inequality.
                int weather = (int)clockProjection.WeatherPresentation.Visual;
                bool hostile = StabilizeMusicCombat(
                    PlayableController?.HasHostileNearPlayer() == true,
                    mapId, levelId);
                if (!string.Equals(originalAudioContextMapId, mapId, StringComparison.Ordinal) ||
                    !string.Equals(originalAudioContextMapFamily, package.Identity.MapFamily, StringComparison.Ordinal) ||
                    !string.Equals(originalAudioContextDisplayName, package.Identity.DisplayName, StringComparison.Ordinal) ||
                    !string.Equals(originalAudioContextLocationId, locationId, StringComparison.Ordinal) ||
                    originalAudioContextWorldMinutes != worldMinutes ||
                    originalAudioContextWeather != weather ||
                    originalAudioContextHostile != hostile ||
                    !string.Equals(originalAudioContextPanel, activePanel, StringComparison.Ordinal))
                {
                    originalAudio.ProjectContext(new ArenaOriginalAudioContextV01(
                        mapId, package.Identity.MapFamily, package.Identity.DisplayName,
                        locationId, worldMinutes, clockProjection.WeatherPresentation.Visual,
                        hostile, activePanel));
                    originalAudioContextMapId = mapId;
                    originalAudioContextMapFamily = package.Identity.MapFamily;
                    originalAudioContextDisplayName = package.Identity.DisplayName;
                    originalAudioContextLocationId = locationId;
                    originalAudioContextWorldMinutes = worldMinutes;
                    originalAudioContextWeather = weather;
                    originalAudioContextHostile = hostile;
                    originalAudioContextPanel = activePanel;
                }
                // Without a playable controller, the dungeon player's position is used.
                var arena = PlayableController?.PlayerPoint() ?? game.Dungeon.Player.Position;
                int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(arena.X);
                int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(arena.Y);
                // Cell triggers are sent only while a sound table source is active. Anchors are
                // limited to this level and cell with a callback B selector, and the cell is
                // cached only when EnterCell accepts it.
                if (originalAudio.ActiveSoundTableSourceInf.Length > 0 &&
                    (!string.Equals(originalAudioCellMapId, mapId, StringComparison.Ordinal) ||
                    !string.Equals(originalAudioCellLevelId, levelId, StringComparison.Ordinal) ||
                    originalAudioCellX != cellX ||
                    originalAudioCellY != cellY))
                {
                    var simpleAnchors = package.TriggerAnchors.Where(value =>
                        value.LevelId == levelId && value.X == cellX &&
                        value.Y == cellY &&
                        value.SourceTriggerCallbackBSelector.HasValue).ToArray();
                    if (originalAudio.EnterCell(mapId, levelId, cellX, cellY, simpleAnchors))
                    {
                        originalAudioCellMapId = mapId;
                        originalAudioCellLevelId = levelId;
                        originalAudioCellX = cellX;
                        originalAudioCellY = cellY;
                    }
                }
                var controller = OperatorController?.GetComponent<CharacterController>();
                // Footsteps count as grounded only with no open panel, an enabled and unfrozen
                // controller, a dry player and a grounded CharacterController. Swimming uses the
                // same checks but requires the wet flag.
                bool grounded = activePanel.Length == 0 && PlayableController != null &&
                    PlayableController.enabled && !PlayableController.SimulationFrozen &&
                    !game.Dungeon.Player.Wet && controller != null && controller.isGrounded;
                originalAudio.ProjectFootstep(mapId, levelId, arena, grounded);
                bool semanticWet = game.Dungeon.Player.Wet;
                bool swimming = activePanel.Length == 0 && PlayableController != null &&
                    PlayableController.enabled && !PlayableController.SimulationFrozen && semanticWet;
                // A splash plays only on a dry-to-wet change. The initialization flag keeps a
                // player who is already wet on the first call from triggering one.
                if (originalAudioWetStateInitialized && semanticWet && !originalAudioPlayerWasWet)
                {
                    originalAudio.PlaySemanticEvent("WATER_SPLASH");
                }
                originalAudioPlayerWasWet = semanticWet;
                originalAudioWetStateInitialized = true;
                originalAudio.ProjectSwimming(mapId, levelId, arena, swimming);
                ProjectOriginalCreatureAudioTransitions(mapId, levelId);
            }
            catch (Exception error)
            {
                string latch = error.GetType().Name + ":" + error.Message;
                if (originalAudioDiagnosticLatches.Add(latch))
                {
                    Debug.LogError("ORIGINAL_AUDIO_PROJECTION_FAILED:" + latch);
                }
            }
        }

        /// <summary>
        /// Plays a queued level-up sound, retrying every 0.05 s of unscaled time until
        /// PlaySemanticEvent accepts it. A request from a different session is dropped, and an
        /// empty transaction id means nothing is queued.
        /// </summary>
        private void TryPlayPendingLevelUpFanfare()
        {
            if (pendingLevelUpFanfareTransactionId.Length == 0)
            {
                return;
            }
            if (pendingLevelUpFanfareSessionId != activeSessionId)
            {
                pendingLevelUpFanfareTransactionId = string.Empty;
                return;
            }
            double now = Time.unscaledTimeAsDouble;
            if (now < pendingLevelUpFanfareRetryAt || originalAudio?.RegistryBound != true)
            {
                return;
            }
            if (originalAudio.PlaySemanticEvent("LEVEL_UP"))
            {
                pendingLevelUpFanfareTransactionId = string.Empty;
                pendingLevelUpFanfareRetryAt = 0d;
            }
            else
            {
                pendingLevelUpFanfareRetryAt = now + 0.05d;
            }
        }
    }
}
