/*
 * Drives classic game audio on a single Unity object: music, one-shot sound effects, footsteps,
 * door and cell triggers, and positional creature voices, all resolved through a bound audio
 * registry. Bind must run first, since most public calls throw without a registry; it also seeds
 * queues that prewarm music and combat clips. Music goes either to a PCM AudioSource or to a MIDI
 * output runtime. Any MIDI exception switches the component to PCM until output is configured
 * again. Clips that are still materializing are held as pending music or sound requests, and
 * Update retries them each frame. Update also replays jingle continuations, restarts stopped loops
 * and keeps an active AudioListener in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Owns only classic runtime playback. MIDI and PCM are alternate renderers, never simultaneous music renderers.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaOriginalAudioProductRuntimeV01 : MonoBehaviour
    {
        /// <summary>
        /// Events used in three places: Bind queues those with a direct source for preloading,
        /// TryProjectSoundTable queues those resolved by selector against the active table, and
        /// IsRealtimeCombatSound drops pending requests for them that arrive too late.
        /// </summary>
        private static readonly string[] CombatEvents =
        {
            "PLAYER_WEAPON_SWING",
            "PLAYER_ARROW_RELEASE",
            "WEAPON_OR_ARMOR_IMPACT",
            "ACTOR_BODY_FALL",
            "PLAYER_HIT",
            "ENEMY_HIT",
            "EXPLOSION",
            "SPELL_PROJECTILE_RELEASE",
            "SPELL_PROJECTILE_IMPACT",
            "ARROW_IMPACT",
            "PLAYER_DEATH_MALE",
            "PLAYER_DEATH_FEMALE",
            "DOOR_OPEN",
            "DOOR_CLOSE"
        };
        /// <summary>
        /// One live positional voice per actor stable id. Death marks a death cry that later
        /// requests cannot interrupt. EndsAt is the unscaled time at which the clip length runs
        /// out, so the voice still counts as busy while isPlaying is briefly false.
        /// </summary>
        private sealed class CreatureVoice
        {
            public ArenaPopulationActorRuntime Actor; public AudioSource Source; public bool Death; public double EndsAt;
        }
        /// <summary>
        /// A music request waiting for its PCM clip or MIDI asset to materialize. Cinematic picks
        /// the one-shot commit path over the looping one, and SourceName is carried through to the
        /// cinematic diagnostics.
        /// </summary>
        private sealed class PendingMusicRequest
        {
            public PendingMusicRequest(string ownerId, string resource, string diagnostic, bool cinematic, string sourceName)
            {
                OwnerId = ownerId; Resource = resource; Diagnostic = diagnostic; Cinematic = cinematic; SourceName = sourceName;
            }
            public string OwnerId { get; }
            public string Resource { get; }
            public string Diagnostic { get; }
            public bool Cinematic { get; }
            public string SourceName { get; }
        }
        /// <summary>
        /// A sound effect waiting for its clip. RequestedAt is stamped in unscaled time at
        /// construction, and CombatSoundExpired measures lateness against it. Identity is the key
        /// that stops duplicate entries in the queue.
        /// </summary>
        private sealed class PendingSoundRequest
        {
            public PendingSoundRequest(string eventId, string resource, string diagnostic, string identity,
                float volumeScale = 1f)
            {
                EventId = eventId; Resource = resource; Diagnostic = diagnostic; Identity = identity;
                VolumeScale = volumeScale; RequestedAt = Time.unscaledTimeAsDouble;
            }
            public string EventId { get; }
            public string Resource { get; }
            public string Diagnostic { get; }
            public string Identity { get; }
            public float VolumeScale { get; }
            public double RequestedAt { get; }
        }

        /// <summary>
        /// Null until Bind and again after Shutdown. RequireRegistry throws while it is null.
        /// </summary>
        private ArenaOriginalAudioRegistryV01 registry;
        private AudioSource musicSource;
        private AudioSource soundSource;
        /// <summary>
        /// Resources that failed to load or came back missing. LoadClip returns null for them at
        /// once, so each failure is logged and counted only once until Bind or Shutdown clears the
        /// set.
        /// </summary>
        private readonly HashSet<string> missingClipResources = new HashSet<string>(StringComparer.Ordinal);
        private readonly ArenaOriginalFootstepRuntimeV01 footstepRuntime = new ArenaOriginalFootstepRuntimeV01();
        /// <summary>
        /// Walking and swimming use separate gate instances so that resetting or advancing one
        /// never affects the other.
        /// </summary>
        private readonly ArenaOriginalFootstepRuntimeV01 swimmingRuntime = new ArenaOriginalFootstepRuntimeV01();
        private readonly Dictionary<string, CreatureVoice> creatureVoices = new Dictionary<string, CreatureVoice>(StringComparer.Ordinal);
        /// <summary>
        /// Reused scratch list, because creatureVoices cannot be changed while
        /// RefreshCreatureVoices enumerates it.
        /// </summary>
        private readonly List<string> expiredCreatureVoices = new List<string>();
        /// <summary>
        /// Key of the last cell entered, in the form map|level|x|y. Entering the same cell again
        /// returns early, so standing still never replays its triggers.
        /// </summary>
        private string lastCellIdentity = "";
        private float musicGain = 1;
        private float soundGain = 1;
        /// <summary>
        /// Last listener position given to RefreshCreatureVoices. ApplyGains and Update reuse it to
        /// recompute voice volumes.
        /// </summary>
        private ArenaPoint2 creatureListener;
        private AudioListener outputListener; private Camera spatialListenerCamera; private GameObject musicOwner; private GameObject soundOwner; private GameObject listenerOwner;
        private ArenaMusicOutputModeV01 musicOutputMode = ArenaMusicOutputModeV01.Pcm;
        private string midiOutputDeviceId = "";
        private ArenaMidiOutputRuntimeV01 midiOutput;
        /// <summary>
        /// A MIDI exception sets midiFallbackActive, which turns UseMidiOutput off until
        /// ConfigureMusicOutput runs again. midiFallbackReported limits the warning to one per
        /// configuration.
        /// </summary>
        private bool midiFallbackActive; private bool midiFallbackReported;
        private bool applicationHasFocus = true;
        private bool applicationPaused;
        /// <summary>
        /// True when the committed music uses the runtime loop policy. PumpDesiredMusicPlayback
        /// then restarts a stopped track at its loop start instead of its lead-in.
        /// </summary>
        private bool sourceLoopActive;
        /// <summary>
        /// musicPlaybackDesired means looping music is committed and must be kept playing.
        /// musicPlaybackStartedForProjection means Play has actually run for that commit. Cinematic
        /// PCM leaves desired false so the restart pump leaves it alone.
        /// </summary>
        private bool musicPlaybackDesired;
        private bool musicPlaybackStartedForProjection;
        /// <summary>
        /// While set, the current music is a one-shot settlement jingle. Update disables looping
        /// and, once it falls silent, projects ambientContextAfterJingle.
        /// </summary>
        private bool settlementJingleActive;
        /// <summary>
        /// The footsteps setting is scaled by this cap, so the default setting of 0.5 gives the
        /// initial scale of 0.2 below.
        /// </summary>
        private const float OutdoorFootstepMaxVolumeScale = 0.4F;
        /// <summary>
        /// Minimum spacing between emitted footsteps. With the last step at 10.0 s, a step at 10.3
        /// s is refused and one at 10.5 s is allowed.
        /// </summary>
        private const double FootstepMinIntervalSeconds = 0.48;
        /// <summary>
        /// Map, family and weather from the last ProjectContext call. A change of map id, compared
        /// without case, counts as entering a new settlement.
        /// </summary>
        private string activeContextMapId = "";
        private string activeContextMapFamily = "";
        private ArenaOriginalWeatherVisualV01 activeContextWeather = ArenaOriginalWeatherVisualV01.Clear;
        private string ambientContextAfterJingle = "";
        /// <summary>
        /// Ambient resource already prewarmed during the current jingle, so Update does not prepare
        /// it again every frame.
        /// </summary>
        private string preparedSettlementContinuationResource = "";
        /// <summary>
        /// Map and level whose sound table was requested. They are kept even when resolution fails,
        /// so Update can retry once INF payloads materialize.
        /// </summary>
        private string activeMapId = "";
        private string activeLevelId = "";
        private string activeSourceInfoName = "";
        private float outdoorFootstepVolumeScale = 0.2F;
        /// <summary>
        /// Negative infinity lets the first footstep pass the interval check.
        /// </summary>
        private double lastFootstepAt = double.NegativeInfinity;
        /// <summary>
        /// Even values give the left foot and odd values the right. The counter increments after
        /// each outdoor step.
        /// </summary>
        private int outdoorFootstepParity;
        /// <summary>
        /// Set after an exception in Update's background table retry, so a failing registry is
        /// logged once rather than every frame. Bind clears it.
        /// </summary>
        private bool backgroundSoundTableFailed;
        /// <summary>
        /// Unscaled time until which one-shot effects count as busy. CommitTransientSound only ever
        /// extends it.
        /// </summary>
        private double transientSoundBusyUntil;
        /// <summary>
        /// Music resources queued at Bind for PCM prewarm, worked one at a time through
        /// activeMusicPreparationResource. The identity set keeps each resource queued only once.
        /// </summary>
        private readonly Queue<string> musicPreparation = new Queue<string>();
        private readonly HashSet<string> musicPreparationIdentities =
            new HashSet<string>(StringComparer.Ordinal);
        private string activeMusicPreparationResource = "";
        /// <summary>
        /// Lead-in seconds cached by clip instance id. A cached entry also means the clip's samples
        /// have already been scanned and possibly rescaled, so that work happens once per clip.
        /// </summary>
        private readonly Dictionary<int, float> preparedMusicLeadInSeconds =
            new Dictionary<int, float>();
        private readonly Queue<PendingSoundRequest> pendingSounds = new Queue<PendingSoundRequest>();
        private readonly HashSet<string> pendingSoundIdentities =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Clips to preload for combat, doors, footsteps and creatures. Entries are removed from
        /// the identity set only at Bind, so a resource already queued is not queued again until
        /// the next Bind.
        /// </summary>
        private readonly Queue<string> combatPreparation = new Queue<string>();
        private readonly HashSet<string> combatPreparationIdentities =
            new HashSet<string>(StringComparer.Ordinal);
        private string activeCombatPreparationResource = "";
        /// <summary>
        /// At most one music request waits at a time. A newer request replaces it, and StopMusic
        /// drops it.
        /// </summary>
        private PendingMusicRequest pendingMusic;
        /// <summary>
        /// Set once the level-up fanfare clip has been loaded in Update. It is not cleared in
        /// Shutdown or ResetTransient.
        /// </summary>
        private bool levelUpFanfarePrepared;
        /// <summary>
        /// Makes sure an AudioListener exists before any source is created.
        /// </summary>
        private void Awake() { EnsureAudioListener(); }
        private void OnApplicationFocus(bool hasFocus)
        {
            applicationHasFocus = hasFocus; ApplyMidiApplicationSuspension();
        }
        private void OnApplicationPause(bool pauseStatus)
        {
            applicationPaused = pauseStatus; ApplyMidiApplicationSuspension();
        }
        /// <summary>
        /// MIDI output is suspended while the application is unfocused or paused, and resumed when
        /// both conditions clear. With no MIDI runtime this does nothing.
        /// </summary>
        private void ApplyMidiApplicationSuspension()
        {
            midiOutput?.SetSuspended(
                !applicationHasFocus || applicationPaused,
                Time.realtimeSinceStartupAsDouble);
        }

        public bool RegistryBound => registry != null;
        public string ActiveMusicContext { get; private set; } = "";
        public string ActiveMusicResource { get; private set; } = "";
        public string LastSoundEventId { get; private set; } = "";
        public string LastResolvedSoundResource { get; private set; } = "";
        public string LastSuppressedSoundEventId { get; private set; } = "";
        public string LastTransitionClearedSoundEventId { get; private set; } = "";
        public string LastCreatureActorTemplateId { get; private set; } = "";
        public string LastCreatureSourceName { get; private set; } = "";
        public string LastCinematicAudioEventId { get; private set; } = "";
        public string LastCinematicAudioSourceName { get; private set; } = "";
        public string ActiveMusicLoopPolicy { get; private set; } = "";
        public string ActiveSoundTableSourceInf { get; private set; } = "";
        public int PendingSoundCount => pendingSounds.Count;
        public int MusicSwitchCount { get; private set; }
        public int DuplicateMusicSuppressionCount { get; private set; }
        public int SoundPlayCount { get; private set; }
        public int BusySoundSuppressionCount { get; private set; }
        public int TransientTransitionClearCount { get; private set; } = 0;
        public int MusicLoopRestartCount { get; private set; } = 0;
        public int MusicPlaybackRecoveryCount { get; private set; } = 0;
        public int MissingSourceDiagnosticCount { get; private set; } = 0;
        public float MusicGain => musicGain;
        public float SoundGain => soundGain;
        public double ActiveMusicLoopStartSeconds { get; private set; } = 0.0;
        public double ActiveMusicLoopEndSeconds { get; private set; } = 0.0;
        /// <summary>
        /// Counts the music and sound owner objects plus one object per live creature voice. The
        /// listener owner is counted separately below.
        /// </summary>
        public int AudioOwnerCount => (musicOwner != null ? 1 : 0) + (soundOwner != null ? 1 : 0) + creatureVoices.Count;
        public int OwnedAudioListenerCount => listenerOwner != null ? 1 : 0;
        public bool OutputListenerReady => ListenerIsActive(outputListener);
        public string ActiveSoundTableMapId => activeMapId;
        public string ActiveSoundTableLevelId => activeLevelId;
        public int FootstepEmissionCount => footstepRuntime.EmissionCount;
        public int FootstepSourceBobIndex => footstepRuntime.SourceBobIndex;
        public int SwimmingEmissionCount => swimmingRuntime.EmissionCount;
        public bool TransientSoundActive => TransientSoundIsBusy();
        /// <summary>
        /// Stays false for cinematic PCM music, which never sets musicPlaybackDesired.
        /// </summary>
        public bool MusicPlaybackStartedForProjection => musicPlaybackDesired
            && musicPlaybackStartedForProjection;
        /// <summary>
        /// Validation runs before any field changes. After that the old creature voices are
        /// destroyed and every queue, pending request and missing-clip record is reset for the new
        /// registry.
        /// </summary>
        public void Bind(ArenaOriginalAudioRegistryV01 source)
        {
            source.Validate();
            if (!source.IsLazyStructural)
            {
                ArenaOriginalAudioSemanticEventV01.Validate(source);
            }
            ArenaOriginalPregameAudioAuthorityV01.Validate(source);
            EnsureAudioListener();
            ClearCreatureVocalizations();
            registry = source;
            backgroundSoundTableFailed = false;
            missingClipResources.Clear();
            pendingMusic = null;
            musicPreparation.Clear();
            musicPreparationIdentities.Clear();
            activeMusicPreparationResource = "";
            // Each distinct music resource is queued once so PumpMusicPreparation can prewarm it
            // while nothing else is loading.
            foreach (string identity in registry.MusicContexts
                .Select(value => value.ResourceName).Distinct(StringComparer.Ordinal))
            {
                if (musicPreparationIdentities.Add(identity))
                {
                    musicPreparation.Enqueue(identity);
                }
            }
            pendingSounds.Clear();
            pendingSoundIdentities.Clear();
            combatPreparation.Clear();
            combatPreparationIdentities.Clear();
            activeCombatPreparationResource = "";
            // Only events with a direct source can be resolved here. Selector-based events need an
            // active sound table and are queued in TryProjectSoundTable.
            foreach (string eventId in CombatEvents)
            {
                if (ArenaOriginalAudioSemanticEventV01.TryDirectSourceFor(
                    eventId, out string directSource))
                {
                    QueueCombatPreparation(registry.ResourceForSource(directSource));
                }
            }
            // Creature sources are deduplicated before lookup because several templates can share
            // one vocal source.
            foreach (string creatureSource in ArenaOriginalCreatureAudioAuthorityV01.Bindings.Values.Distinct())
            {
                QueueCombatPreparation(registry.ResourceForSource(creatureSource));
            }
        }

        /// <summary>
        /// Both gains are clamped to 0..1. Footsteps map linearly onto the cap: a setting of 1
        /// gives 0.4 and 0 gives 0, which silences outdoor steps. Live music, sound, creature
        /// voices and MIDI take the new gain immediately.
        /// </summary>
        public void ApplyGains(float canonicalMusicGain, float canonicalSoundGain, float footstepsSetting = 0.5F)
        {
            musicGain = Mathf.Clamp01(canonicalMusicGain);
            soundGain = Mathf.Clamp01(canonicalSoundGain);
            outdoorFootstepVolumeScale = Mathf.Clamp01(footstepsSetting) * OutdoorFootstepMaxVolumeScale;
            if (musicSource != null) musicSource.volume = musicGain;
            if (soundSource != null) soundSource.volume = soundGain;
            RefreshCreatureVoices(creatureListener);
            midiOutput?.SetGain(musicGain);
        }

        /// <summary>Selects PCM or MIDI music output and reprojects current music.</summary>
        public void ConfigureMusicOutput(ArenaMusicOutputModeV01 mode, string deviceId)
        {
            deviceId = deviceId ?? "";
            // A same-mode/same-device request keeps the current projection; a MIDI request that fell
            // back to PCM is configured again.
            if (musicOutputMode == mode && midiOutputDeviceId == deviceId
                && (mode == ArenaMusicOutputModeV01.Pcm || !midiFallbackActive))
            {
                return;
            }
            // Captured before StopMusic, which clears pendingMusic and the active fields. A
            // pending request takes priority over the music already playing. Cinematic status is
            // recovered from the loop policy string.
            PendingMusicRequest restoreAfterOutputChange = pendingMusic;
            if (restoreAfterOutputChange == null && ActiveMusicResource.Length > 0)
            {
                restoreAfterOutputChange = new PendingMusicRequest(
                    ActiveMusicContext, ActiveMusicResource, "MUSIC_OUTPUT_CHANGED",
                    ActiveMusicLoopPolicy == "CINEMATIC_ONE_SHOT", LastCinematicAudioSourceName);
            }
            StopMusic();
            musicOutputMode = mode;
            midiOutputDeviceId = deviceId;
            midiFallbackActive = false;
            midiFallbackReported = false;
            if (mode == ArenaMusicOutputModeV01.Midi)
            {
                try
                {
                    // An existing MIDI runtime is reused. An exception from any configure step
                    // sets fallback, so the restored request plays through PCM on the next pump.
                    midiOutput ??= new ArenaMidiOutputRuntimeV01();
                    midiOutput.Configure(deviceId);
                    midiOutput.SetGain(musicGain);
                    ApplyMidiApplicationSuspension();
                }
                catch (Exception error) { ActivateMidiFallback(error); }
            }
            // Re-arm the previously projected music on the new backend.
            if (restoreAfterOutputChange != null)
            {
                pendingMusic = restoreAfterOutputChange;
            }
        }

        /// <summary>
        /// Throwing form of TryProjectSoundTable for callers that require a sound table.
        /// </summary>
        public void ProjectSoundTable(string mapId, string levelId)
        {
            if (!TryProjectSoundTable(mapId, levelId))
            {
                throw new InvalidOperationException(
                    "ORIGINAL_AUDIO_MAP_SOUND_TABLE_UNBOUND:" + mapId + ":" + levelId);
            }
        }

        public bool TryProjectSoundTable(string mapId, string levelId)
        {
            return TryProjectSoundTable(mapId, levelId, "");
        }

        /// <summary>
        /// Returns early only when the same map and level already resolved a table. Otherwise it
        /// tries again, which is how Update's background retry works. Lookup tries map and level
        /// first, then the INF name.
        /// </summary>
        public bool TryProjectSoundTable(
            string mapId, string levelId, string sourceInfoName)
        {
            RequireRegistry();
            if (string.Equals(activeMapId, mapId, StringComparison.Ordinal)
                && string.Equals(activeLevelId, levelId, StringComparison.Ordinal)
                && ActiveSoundTableSourceInf.Length > 0)
            {
                return true;
            }
            activeMapId = mapId;
            activeLevelId = levelId;
            activeSourceInfoName = sourceInfoName ?? "";
            if (!registry.TrySoundTableFor(
                    mapId, levelId, out _, out ArenaOriginalAudioSoundTableV01 table)
                && !registry.TrySoundTableForSourceInf(activeSourceInfoName, out table))
            {
                // The map and level stay recorded while the source INF is empty, which lets Update
                // keep retrying.
                ActiveSoundTableSourceInf = "";
                return false;
            }
            ActiveSoundTableSourceInf = table.SourceInf;
            // Each door source word can yield open, closing-motion and closed-terminal selectors.
            // Every one that resolves in the new table is queued for preload so the first door
            // sound does not wait on materialization.
            foreach (string sourceWord in new[] { "0xB000", "0xB040", "0xB080" })
            {
                int?[] doorSelectors =
                {
                    ArenaOriginalDoorAudioAuthorityV01.OpenSelector(sourceWord),
                    ArenaOriginalDoorAudioAuthorityV01.ClosingMotionSelector(sourceWord),
                    ArenaOriginalDoorAudioAuthorityV01.ClosedTerminalSelector(sourceWord)
                };
                foreach (int? selector in doorSelectors)
                {
                    if (selector.HasValue && TryResourceForActiveSelector(
                            selector.Value, out string doorResource))
                    {
                        QueueCombatPreparation(doorResource);
                    }
                }
            }
            foreach (string eventId in CombatEvents)
            {
                if (ArenaOriginalAudioSemanticEventV01.TrySelectorFor(
                        eventId, out int selector)
                    && TryResourceForActiveSelector(selector, out string resource))
                {
                    QueueCombatPreparation(resource);
                }
            }
            return true;
        }
        /// <summary>
        /// Turns a UI or world context into music. Entering a settlement with a jingle plays the
        /// jingle and records the ambient context to follow it. Otherwise ambient music is
        /// projected directly.
        /// </summary>
        public void ProjectContext(ArenaOriginalAudioContextV01 context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Death is owned by the world/live runtime after this UI panel disappears. A same-frame
            // death/gameplay projection order, or a monitor snapshot, cannot restore town ambiance.
            if (context.ProductPanel == "DEATH") return;
            RequireRegistry();
            string ambientOwner = ArenaOriginalAudioContextRuntimeV01.ResolveMusicContext(context);
            string mapId = context.MapId ?? "";
            // Settlement change is decided by map id without case. Repeated projections on one map
            // therefore never restart the jingle.
            bool settlementChanged = !string.Equals(
                activeContextMapId, mapId, StringComparison.OrdinalIgnoreCase);
            string jingleOwner = ArenaOriginalAudioContextRuntimeV01
                .ResolveSettlementJingleContext(context);
            bool restartSettlementJingle = settlementChanged && jingleOwner.Length > 0;
            activeContextMapId = mapId;
            activeContextMapFamily = context.MapFamily ?? "";
            activeContextWeather = context.WeatherVisual;
            // On entering an exterior, both left and right footstep clips for the current ground
            // type are queued so the first outdoor steps find them ready.
            if (settlementChanged && IsExteriorMapFamily(activeContextMapFamily))
            {
                bool snow = IsSnowExterior();
                if (TryResourceForSource(snow ? "SNOWL.VOC" : "MUDSTE.VOC", out string preparedLeft))
                {
                    QueueCombatPreparation(preparedLeft);
                }
                if (TryResourceForSource(snow ? "SNOWR.VOC" : "MUDSTEP.VOC", out string preparedRight))
                {
                    QueueCombatPreparation(preparedRight);
                }
            }
            if (restartSettlementJingle)
            {
                settlementJingleActive = true;
                ambientContextAfterJingle = ambientOwner;
                preparedSettlementContinuationResource = "";
                ProjectMusicContext(jingleOwner);
                return;
            }
            // Hostile combat falls through to the code below, which ends the jingle wait and
            // switches to ambient music at once.
            if (settlementJingleActive && !settlementChanged && !context.HostileCombat)
            {
                // A continuation phase inside the same settlement publishes no new cue; retain
                // the queued ambient choice until the jingle reaches silence.
                ambientContextAfterJingle = ambientOwner;
                return;
            }
            settlementJingleActive = false;
            ambientContextAfterJingle = "";
            ProjectMusicContext(ambientOwner);
        }

        /// <summary>
        /// An empty context id stops music instead of looking up a resource.
        /// </summary>
        public void ProjectMusicContext(string contextId)
        {
            RequireRegistry();
            if (contextId.Length == 0) { StopMusic(); return; }
            string resource = registry.ResourceForContext(contextId);
            ProjectLoopingMusic(contextId, resource, "MUSIC_CONTEXT:" + contextId);
        }

        public void ProjectSourceMusic(string ownerId, string sourceName)
        {
            RequireRegistry();
            if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(sourceName))
                throw new ArgumentException("Music owner and source identities are required.");
            ProjectLoopingMusic(ownerId, registry.ResourceForSource(sourceName), "MUSIC_SOURCE:" + ownerId + ":" + sourceName);
        }

        public void StopStateOwnedMusic()
        {
            StopMusic();
        }

        /// <summary>Resolves/prepares the already-audited Start or Load cue without changing active projection.</summary>
        public bool PreparePregameMusic(ArenaGameStartScreenV01 screen)
        {
            RequireRegistry();
            var cue = ArenaOriginalPregameAudioAuthorityV01.CueFor(screen);
            if (cue.IsSilent) return true;
            string resource = cue.ContextId.Length > 0
                ? registry.ResourceForContext(cue.ContextId) : registry.ResourceForSource(cue.SourceName);
            if (UseMidiOutput && IsXmiResource(resource))
            {
                try { return ArenaRuntimeAudioContentProviderV01.TryGetMidiAsset(MidiAssetKey(resource), out _); }
                catch (Exception error) { ActivateMidiFallback(error); }
            }
            bool materializing;
            return PreparedMusicClipReady(LoadClip(resource, "PREGAME_PREPARE:" + cue.OwnerId, out materializing), materializing);
        }
        /// <summary>
        /// A null clip means the resource is missing, and Failed is settled too. Both report ready,
        /// so a pregame screen never waits on audio that cannot load.
        /// </summary>
        private static bool PreparedMusicClipReady(AudioClip clip, bool materializing)
        {
            if (materializing) return false;
            if (clip == null) return true;
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            AudioDataLoadState state = clip.loadState;
            return state == AudioDataLoadState.Loaded || state == AudioDataLoadState.Failed;
        }
        /// <summary>
        /// A different resource stops the current music immediately, so the old track does not keep
        /// playing while the new one materializes. The new request then goes through the same
        /// pending pump as any other.
        /// </summary>
        private void ProjectLoopingMusic(string ownerId, string resource, string diagnostic)
        {
            // Same-source requests are idempotent only while the identical source is currently commanded.
            if (resource == ActiveMusicResource && musicPlaybackDesired)
            {
                // A pending cinematic survives a duplicate ambient request. A pending loop is
                // dropped because the commanded track already matches.
                if (pendingMusic != null && !pendingMusic.Cinematic) pendingMusic = null;
                ActiveMusicContext = ownerId;
                DuplicateMusicSuppressionCount++;
                PumpDesiredMusicPlayback();
                return;
            }
            // A looping request for the resource that is already pending is suppressed.
            if (pendingMusic is { Cinematic: false } existingLoop && existingLoop.Resource == resource)
            {
                DuplicateMusicSuppressionCount++;
                return;
            }
            if (ActiveMusicResource.Length > 0 && ActiveMusicResource != resource)
            {
                musicSource?.Stop(); midiOutput?.Stop(); musicPlaybackDesired = false;
                musicPlaybackStartedForProjection = false;
                sourceLoopActive = false; ActiveMusicContext = ""; ActiveMusicResource = "";
            }
            pendingMusic = new PendingMusicRequest(ownerId, resource, diagnostic, false, "");
            PumpPendingMusic();
        }

        /// <summary>
        /// A runtime-looped clip plays with Unity looping off, and PumpDesiredMusicPlayback
        /// restarts it at the loop start. For example, a 60 s clip with loop start 12 gives
        /// loopClip true. A loop start of 0 or 59.97 fails the range test, and the clip loops
        /// natively.
        /// </summary>
        private void CommitLoopingMusic(PendingMusicRequest request, AudioClip clip)
        {
            AudioSource source = EnsureMusicSource();
            ArenaOriginalAudioAssetV01 asset = registry.Assets.Find(value => value.ResourceName == request.Resource)
                ?? throw new InvalidOperationException("ORIGINAL_AUDIO_ASSET_MISSING:" + request.Resource);
            double loopStart = asset.SourceLoopStartSeconds ?? 0.0;
            bool loopClip = asset.SourceLoopPolicy == "XMIDI_CC116_CC117_RUNTIME_LOOP"
                && loopStart > 0.01 && loopStart < Math.Max(0.05, clip.length - 0.05);
            sourceLoopActive = asset.SourceLoopPolicy == "XMIDI_CC116_CC117_RUNTIME_LOOP";
            ActiveMusicLoopPolicy = asset.SourceLoopPolicy;
            ActiveMusicLoopStartSeconds = loopStart;
            // With no explicit loop end, the decoded duration is used.
            ActiveMusicLoopEndSeconds = asset.SourceLoopEndSeconds ?? asset.DecodedDurationSeconds;
            source.Stop();
            // Playback starts after any trimmed leading silence. See PrepareAudibleMusicClip.
            PrepareAudibleMusicClip(clip, out float initialAudibleSeconds);
            source.clip = clip;
            // A settlement jingle must end so Update can move on to its continuation, so it never
            // loops natively.
            source.loop = !settlementJingleActive && !loopClip;
            source.volume = musicGain;
            source.time = initialAudibleSeconds;
            musicPlaybackDesired = true;
            musicPlaybackStartedForProjection = false;
            ActiveMusicContext = request.OwnerId;
            ActiveMusicResource = request.Resource;
            MusicSwitchCount++;
            PumpDesiredMusicPlayback();
        }

        public bool EnterCell(string mapId, string levelId, int x, int y)
        {
            return EnterCell(mapId, levelId, x, y, Array.Empty<ArenaNormalizedAnchor>());
        }

        public bool EnterCell(string mapId, string levelId, int x, int y,
            IReadOnlyList<ArenaNormalizedAnchor> sourceTriggers)
        {
            RequireRegistry();
            if (sourceTriggers == null) throw new ArgumentNullException(nameof(sourceTriggers));
            // The identity includes map and level, so the same coordinates on another level count
            // as a new cell.
            string identity = string.Format("{0}|{1}|{2}|{3}", mapId, levelId, x, y);
            if (identity == lastCellIdentity) return true;
            // An unknown cell leaves lastCellIdentity unchanged, so the next call for it tries
            // again.
            if (!registry.TryAt(mapId, levelId, x, y, out IReadOnlyList<ArenaOriginalAudioTriggerBindingV01> bindings)) return false;
            lastCellIdentity = identity;
            // Registry trigger bindings take precedence. Anchor selectors are used only when the
            // cell has an empty binding list.
            if (bindings.Count > 0)
            {
                foreach (ArenaOriginalAudioTriggerBindingV01 binding in bindings)
                    TryPlayTransientSound(binding.EventId, binding.ResourceName);
                return true;
            }
            // Without bound triggers, the anchors' source trigger selectors resolve through the
            // active sound table.
            foreach (ArenaNormalizedAnchor anchor in sourceTriggers
                .Where(value => value.LevelId == levelId && value.X == x && value.Y == y
                    && value.SourceTriggerCallbackBSelector.HasValue)
                .OrderBy(value => value.AnchorId, StringComparer.Ordinal))
            {
                int selector = anchor.SourceTriggerCallbackBSelector.Value;
                if (TryResourceForActiveSelector(selector, out string selectedResource))
                {
                    // The event id is built from map, anchor and selector so that each anchor gets
                    // its own pending-queue identity.
                    TryPlayTransientSound(string.Format(
                        "ARENA-SOUND:{0}:{1}:{2}", mapId, anchor.AnchorId, selector), selectedResource);
                }
            }
            return true;
        }

        /// <summary>
        /// Selector events use the active sound table when there is one and return false if the
        /// selector does not resolve. Without a table they use a fallback source. Events without a
        /// selector need a direct source, and an event with neither throws.
        /// </summary>
        public bool PlaySemanticEvent(string eventId)
        {
            RequireRegistry();
            if (ArenaOriginalAudioSemanticEventV01.TrySelectorFor(eventId, out int selector))
            {
                if (ActiveSoundTableSourceInf.Length > 0)
                {
                    return PlaySourceSelector(eventId, selector);
                }
                return ArenaOriginalAudioSemanticEventV01.TryFallbackSourceFor(eventId, out string selectedSource)
                    && TryPlayTransientSound(eventId, registry.ResourceForSource(selectedSource));
            }
            if (!ArenaOriginalAudioSemanticEventV01.TryDirectSourceFor(
                eventId, out string source))
            {
                throw new InvalidOperationException(
                    "ORIGINAL_AUDIO_SEMANTIC_EVENT_UNBOUND:" + eventId);
            }
            return TryPlayTransientSound(eventId, registry.ResourceForSource(source));
        }

        /// <summary>
        /// An unrecognized source word yields no selector, so the call returns false without
        /// playing anything.
        /// </summary>
        public bool PlayDoorOpen(string originalSourceWord)
        {
            int? selector = ArenaOriginalDoorAudioAuthorityV01.OpenSelector(originalSourceWord);
            if (!selector.HasValue) { return false; }
            if (ActiveSoundTableSourceInf.Length > 0)
            {
                return PlaySourceSelector("DOOR_OPEN", selector.Value);
            }
            return ArenaOriginalAudioSemanticEventV01.TryFallbackSourceForDoorSelector(
                       selector.Value, out string selectedSource)
                && TryPlayTransientSound(
                    "DOOR_OPEN",
                    registry.ResourceForSource(selectedSource));
        }

        public bool PlayDoorClose(string originalSourceWord)
        {
            // The closing-motion selector is preferred, and the closed-terminal selector is used
            // only when the word has none.
            int? selector = ArenaOriginalDoorAudioAuthorityV01.ClosingMotionSelector(
                                originalSourceWord)
                            ?? ArenaOriginalDoorAudioAuthorityV01.ClosedTerminalSelector(
                                originalSourceWord);
            if (!selector.HasValue) { return false; }
            if (ActiveSoundTableSourceInf.Length > 0)
            {
                return PlaySourceSelector(
                    "DOOR_CLOSE", selector.Value);
            }
            return ArenaOriginalAudioSemanticEventV01.TryFallbackSourceForDoorSelector(
                       selector.Value, out string selectedSource)
                && TryPlayTransientSound(
                    "DOOR_CLOSE",
                    registry.ResourceForSource(selectedSource));
        }

        /// <summary>
        /// Order of checks: the footstep gate, then the 0.48 s spacing, then table selector 0, then
        /// the outdoor left/right pair, then silence if a table exists, and finally the fallback
        /// source. lastFootstepAt moves only when a sound is attempted.
        /// </summary>
        public bool ProjectFootstep(string mapId, string levelId,
            ArenaPoint2 current, bool ordinaryGroundMovement)
        {
            RequireRegistry();
            // The original occurrence table is the gate. An unbound map remains traversable and quiet.
            if (!footstepRuntime.Project(
                    mapId, levelId, current, ordinaryGroundMovement)) { return false; }
            double now = Time.unscaledTimeAsDouble;
            if (now - lastFootstepAt < FootstepMinIntervalSeconds)
            {
                return false;
            }

            // Selector 0 is resolved first so that a table without a footstep entry falls through
            // to the outdoor pair instead of returning false.
            if (ActiveSoundTableSourceInf.Length > 0
                && TryResourceForActiveSelector(
                    0,
                    out string tableFootstep))
            {
                lastFootstepAt = now;
                return PlaySourceSelector(
                    "PLAYER_FOOTSTEP",
                    0);
            }

            if (IsExteriorMapFamily(activeContextMapFamily))
            {
                // A zero footsteps setting returns before lastFootstepAt moves, so the spacing
                // clock is untouched.
                if (outdoorFootstepVolumeScale <= 0.0001F) return false;
                lastFootstepAt = now;
                bool snow = IsSnowExterior();
                // Parity 0 plays the left clip and 1 the right, alternating from there.
                // ClearTransientSoundEffects resets it to 0.
                bool left = (outdoorFootstepParity++ & 1) == 0;
                string source = snow
                    ? (left ? "SNOWL.VOC" : "SNOWR.VOC")
                    : (left ? "MUDSTE.VOC" : "MUDSTEP.VOC");
                return TryResourceForSource(source, out string resource)
                    && TryPlayTransientSound(
                        "PLAYER_FOOTSTEP",
                        resource, outdoorFootstepVolumeScale);
            }
            if (ActiveSoundTableSourceInf.Length > 0) { return false; }

            lastFootstepAt = now;
            return ArenaOriginalAudioSemanticEventV01.TryFallbackSourceFor(
                       "PLAYER_FOOTSTEP", out string selectedSource)
                && TryPlayTransientSound(
                    "PLAYER_FOOTSTEP",
                    registry.ResourceForSource(selectedSource));
        }

        /// <summary>
        /// Snow weather decides alone. Otherwise the name of the active table, or of the requested
        /// INF when no table resolved, is tested against fixed suffix and prefix patterns.
        /// </summary>
        private bool IsSnowExterior()
        {
            if (activeContextWeather is ArenaOriginalWeatherVisualV01.LightSnow
                or ArenaOriginalWeatherVisualV01.HeavySnow)
            {
                return true;
            }
            string info = ActiveSoundTableSourceInf.Length > 0
                ? ActiveSoundTableSourceInf
                : activeSourceInfoName;
            return info.Length > 0
                && (info.EndsWith("S.INF", StringComparison.OrdinalIgnoreCase)
                    || info.StartsWith("MW", StringComparison.OrdinalIgnoreCase)
                    || info.StartsWith("MC", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Settlement families and the wilderness base count as exterior. Null or empty counts as
        /// interior.
        /// </summary>
        private static bool IsExteriorMapFamily(string mapFamily)
        {
            return !string.IsNullOrEmpty(mapFamily)
                && (mapFamily.StartsWith(
                        "SETTLEMENT_",
                        StringComparison.Ordinal)
                    || string.Equals(
                        mapFamily,
                        "WILDERNESS_COMPOSITION_BASE",
                        StringComparison.Ordinal));
        }

        public bool ProjectSwimming(string mapId, string levelId,
            ArenaPoint2 current, bool swimming)
        {
            // Leaving the water resets the swim gate so the next swim starts a fresh sequence.
            if (!swimming) { swimmingRuntime.Reset(); return false; }
            if (!swimmingRuntime.Project(mapId, levelId, current, true)) { return false; }
            return PlaySemanticEvent("SWIMMING");
        }

        /// <summary>
        /// Plays through the shared non-spatial sound source, which goes through the pending queue.
        /// Unlike the spatial overload, it does not check actor state.
        /// </summary>
        public void PlayCreatureVocalization(string actorTemplateId)
        {
            RequireRegistry();
            string source = ArenaOriginalCreatureAudioAuthorityV01.SourceFor(actorTemplateId);
            string resource = registry.ResourceForSource(source);
            LastCreatureActorTemplateId = actorTemplateId;
            LastCreatureSourceName = source;
            TryPlayTransientSound("CREATURE_VOCALIZATION:" + actorTemplateId, resource);
        }

        /// <summary>
        /// Does nothing without a registry or for a template with no bound source. The clip is only
        /// started loading.
        /// </summary>
        public void PrepareCreatureVocalization(string actorTemplateId)
        {
            if (registry == null || !ArenaOriginalCreatureAudioAuthorityV01.TrySourceFor(
                    actorTemplateId, out string source)) return;
            LoadClip(registry.ResourceForSource(source), "CREATURE_PREPARE:" + actorTemplateId, out _);
        }

        public void PlayCreatureVocalization(
            ArenaPopulationActorRuntime actor, ArenaPoint2 listener, bool death)
        {
            if (actor == null || !actor.isActiveAndEnabled || string.IsNullOrWhiteSpace(actor.StableInstanceId)) return;
            bool deathScene = actor.FoundationState.State == ArenaAiState.DeathPending
                || actor.FoundationState.State == ArenaAiState.DeathElapsed;
            // A death cry requires the actor to be in a death state, and an ordinary cry requires
            // it to be alive. A mismatched request is dropped.
            if (death ? !deathScene : !actor.FoundationState.Alive) return;
            RequireRegistry();
            RefreshCreatureVoices(listener);
            creatureVoices.TryGetValue(actor.StableInstanceId, out CreatureVoice voice);
            // The stable id has been reused by another actor object, so the old voice is destroyed
            // and a new one is built.
            if (voice != null && voice.Actor != actor)
            {
                StopCreatureVocalization(actor.StableInstanceId);
                voice = null;
            }
            // Full-source one-shots must not be interrupted by repeated state-machine requests.
            if (voice != null && (voice.Death || (!death && (SourceIsPlaying(voice.Source)
                || Time.unscaledTimeAsDouble < voice.EndsAt)))) return;
            // A death cry cuts off an ordinary cry still playing on the same voice.
            if (death && voice != null) voice.Source.Stop();
            string source = ArenaOriginalCreatureAudioAuthorityV01.SourceFor(actor.ActorTemplateId);
            string resource = registry.ResourceForSource(source);
            AudioClip clip = LoadClip(resource, "CREATURE_VOCALIZATION:" + actor.StableInstanceId, out bool materializing);
            // A clip still materializing drops this request instead of queueing it. The state
            // machine is expected to ask again.
            if (materializing || clip == null) return;
            if (voice == null)
            {
                EnsureAudioListener();
                var owner = new GameObject("ArenaCreatureVoice:" + actor.StableInstanceId);
                owner.transform.SetParent(transform, false);
                var audio = owner.AddComponent<AudioSource>();
                audio.playOnAwake = false;
                // Full 3D with a flat custom rolloff curve, so Unity gives direction only.
                // Loudness comes from DistanceGain, applied through volume here and in
                // RefreshCreatureVoices.
                audio.spatialBlend = 1F;
                audio.dopplerLevel = 0F;
                audio.spread = 0F;
                audio.rolloffMode = AudioRolloffMode.Custom;
                audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                    AnimationCurve.Linear(0F, 1F, 1F, 1F));
                voice = new CreatureVoice { Actor = actor, Source = audio };
                creatureVoices.Add(actor.StableInstanceId, voice);
            }
            SynchronizeSpatialListener();
            voice.Source.transform.position = actor.transform.position;
            voice.Death = death;
            // The 0.001 s floor keeps a zero-length clip from leaving EndsAt equal to now.
            voice.EndsAt = Time.unscaledTimeAsDouble + Math.Max(clip.length, 0.001F);
            voice.Source.clip = clip;
            voice.Source.loop = false;
            voice.Source.volume = soundGain * ArenaOriginalCreatureAudioAuthorityV01.DistanceGain(
                actor.FoundationState.Position, listener);
            voice.Source.Play();
            LastCreatureActorTemplateId = actor.ActorTemplateId;
            LastCreatureSourceName = source;
            LastResolvedSoundResource = resource;
            LastSoundEventId = (death ? "CREATURE_DEATH:" : "CREATURE_VOCALIZATION:") + actor.StableInstanceId;
            LastSuppressedSoundEventId = "";
            SoundPlayCount++;
        }

        /// <summary>
        /// Death voices outlive the actor's death. Ordinary voices expire when the actor dies, and
        /// every voice expires when the actor is destroyed, disabled or removed. Survivors get
        /// their volume recomputed for the new listener position.
        /// </summary>
        public void RefreshCreatureVoices(ArenaPoint2 listener)
        {
            creatureListener = listener;
            expiredCreatureVoices.Clear();
            foreach (KeyValuePair<string, CreatureVoice> entry in creatureVoices)
            {
                CreatureVoice voice = entry.Value;
                if (voice.Actor == null || !voice.Actor.isActiveAndEnabled
                    || voice.Actor.FoundationState.State == ArenaAiState.Removed
                    || (!voice.Death && !voice.Actor.FoundationState.Alive)) expiredCreatureVoices.Add(entry.Key);
                else voice.Source.volume = soundGain * ArenaOriginalCreatureAudioAuthorityV01.DistanceGain(
                    voice.Actor.FoundationState.Position, listener);
            }
            foreach (string stableId in expiredCreatureVoices) StopCreatureVocalization(stableId);
        }

        public void StopCreatureVocalization(string stableId)
        {
            if (!creatureVoices.TryGetValue(stableId, out CreatureVoice voice)) return;
            voice.Source.Stop();
            GameObject owner = voice.Source.gameObject;
            // Deactivating silences the voice in the current frame, because Unity's Destroy only
            // takes effect at the end of the frame.
            owner.SetActive(false);
            UnityEngine.Object.Destroy(owner);
            creatureVoices.Remove(stableId);
        }

        public void ClearCreatureVocalizations()
        {
            // Keys are copied first because StopCreatureVocalization removes entries from the
            // dictionary.
            foreach (string stableId in creatureVoices.Keys.ToArray()) StopCreatureVocalization(stableId);
        }

        /// <summary>
        /// Music stops first, which also ends any jingle wait. The cinematic then goes through the
        /// pending pump so it can wait for materialization.
        /// </summary>
        public void PlayCinematicMusic(string eventId, string sourceName)
        {
            RequireRegistry();
            if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(sourceName))
                throw new System.ArgumentException("Cinematic audio event and source identities are required.");
            string resource = registry.ResourceForSource(sourceName);
            StopMusic();
            pendingMusic = new PendingMusicRequest(eventId, resource,
                "CINEMATIC_MUSIC:" + eventId, true, sourceName);
            PumpPendingMusic();
        }

        private void CommitCinematicMusic(PendingMusicRequest request, AudioClip clip)
        {
            AudioSource source = EnsureMusicSource();
            source.Stop();
            // Clearing musicPlaybackDesired keeps PumpDesiredMusicPlayback from restarting the
            // one-shot once it ends.
            sourceLoopActive = false; musicPlaybackDesired = false;
            source.clip = clip;
            source.loop = false;
            source.volume = musicGain;
            source.time = 0f;
            source.Play();
            ActiveMusicContext = request.OwnerId;
            ActiveMusicResource = request.Resource;
            ActiveMusicLoopPolicy = "CINEMATIC_ONE_SHOT";
            ActiveMusicLoopStartSeconds = 0.0;
            ArenaOriginalAudioAssetV01 asset = registry.Assets.Find(value => value.ResourceName == request.Resource)
                ?? throw new InvalidOperationException("ORIGINAL_CINEMATIC_AUDIO_ASSET_MISSING:" + request.SourceName);
            ActiveMusicLoopEndSeconds = asset.DecodedDurationSeconds;
            LastCinematicAudioEventId = request.OwnerId;
            LastCinematicAudioSourceName = request.SourceName;
            MusicSwitchCount++;
        }

        /// <summary>
        /// PCM is stopped and the MIDI runtime is told whether to loop. Startup is treated as done
        /// at once, since MIDI readiness is not tracked through clip load states.
        /// </summary>
        private void CommitMidiMusic(PendingMusicRequest request, string midiPath)
        {
            ArenaOriginalAudioAssetV01 asset = AssetForResource(request.Resource);
            ArenaMidiOutputRuntimeV01 output = midiOutput ?? throw new InvalidOperationException("MIDI_OUTPUT_REQUIRED");
            musicSource?.Stop();
            sourceLoopActive = !request.Cinematic;
            output.Play(midiPath, !request.Cinematic, musicGain, Time.realtimeSinceStartupAsDouble);
            musicPlaybackDesired = !request.Cinematic;
            musicPlaybackStartedForProjection = true;
            ActiveMusicContext = request.OwnerId;
            ActiveMusicResource = request.Resource;
            ActiveMusicLoopPolicy = request.Cinematic ? "CINEMATIC_ONE_SHOT" : asset.SourceLoopPolicy;
            ActiveMusicLoopStartSeconds = asset.SourceLoopStartSeconds ?? 0.0;
            ActiveMusicLoopEndSeconds = asset.SourceLoopEndSeconds ?? asset.DecodedDurationSeconds;
            if (request.Cinematic)
            {
                LastCinematicAudioEventId = request.OwnerId;
                LastCinematicAudioSourceName = request.SourceName;
            }
            MusicSwitchCount++;
        }

        public void ResetTransient()
        {
            // Scene-view/runtime lifecycle restart is semantically a fade to black, so it cannot
            // retain gameplay contexts or cinematic one-shots into the next eligible boot.
            ClearTransientSoundEffects();
            LastTransitionClearedSoundEventId = "";
            LastCinematicAudioEventId = "";
            LastCinematicAudioSourceName = "";
            activeContextMapId = ""; activeContextMapFamily = "";
            activeContextWeather = ArenaOriginalWeatherVisualV01.Clear;
            preparedSettlementContinuationResource = "";
            activeMapId = "";
            activeLevelId = "";
            activeSourceInfoName = "";
            ActiveSoundTableSourceInf = "";
            StopMusic();
        }

        /// <summary>
        /// Retail presentation transitions fade to black instead of crossfading overlapping WAV/MIDI
        /// playback. The durable state seam clears effect queues, live buses and trigger identity while
        /// preserving projection cache, music/loop settings and diagnostic counters.
        /// </summary>
        public void ClearTransientSoundEffectsForTransition()
        {
            // The last event id is saved before clearing, so it remains visible after the
            // transition.
            LastTransitionClearedSoundEventId = LastSoundEventId;
            ClearTransientSoundEffects();
            TransientTransitionClearCount++;
        }

        /// <summary>
        /// ResetTransient stops all sources before their owner objects are destroyed. The MIDI
        /// runtime is disposed, and the registry is released last.
        /// </summary>
        public void Shutdown()
        {
            ResetTransient();
            if (musicOwner != null) Destroy(musicOwner);
            if (soundOwner != null) Destroy(soundOwner);
            if (listenerOwner != null) Destroy(listenerOwner);
            musicOwner = null; soundOwner = null; listenerOwner = null;
            musicSource = null; soundSource = null; outputListener = null;
            midiOutput?.Dispose(); midiOutput = null;
            missingClipResources.Clear();
            registry = null;
        }

        private void Update()
        {
            if (UseMidiOutput && midiOutput != null)
            {
                try { midiOutput.Update(Time.realtimeSinceStartupAsDouble); }
                catch (Exception error)
                {
                    // The active track is captured before fallback so the same music is
                    // re-requested through PCM on this frame's pump.
                    PendingMusicRequest retry = ActiveMusicResource.Length == 0
                        ? null
                        : new PendingMusicRequest(ActiveMusicContext, ActiveMusicResource,
                            "MIDI_RUNTIME_PCM_FALLBACK",
                            ActiveMusicLoopPolicy == "CINEMATIC_ONE_SHOT",
                            LastCinematicAudioSourceName);
                    ActivateMidiFallback(error);
                    musicPlaybackDesired = false;
                    musicPlaybackStartedForProjection = false;
                    if (retry != null) { pendingMusic = retry; }
                }
            }
            // Prepare the level-up fanfare once, after music has started in a mapped scene.
            if (!levelUpFanfarePrepared && registry != null && activeMapId.Length > 0 && musicPlaybackStartedForProjection)
            {
                AudioClip fanfare = LoadClip(registry.ResourceForSource("FANFARE1.VOC"), "LEVEL_UP_PREPARE", out bool materializing);
                if (!materializing)
                {
                    if (fanfare != null && fanfare.loadState == AudioDataLoadState.Unloaded) fanfare.LoadAudioData();
                    levelUpFanfarePrepared = true;
                }
            }
            // Re-evaluate loading-screen/external interior tables after their INF payloads finish
            // materializing. This does not clear queued triggers, preloads, or active sound voices.
            if (!backgroundSoundTableFailed && activeMapId.Length > 0 && activeLevelId.Length > 0
                && ActiveSoundTableSourceInf.Length == 0)
            {
                try { TryProjectSoundTable(activeMapId, activeLevelId, activeSourceInfoName); }
                catch (Exception error)
                {
                    backgroundSoundTableFailed = true;
                    Debug.LogError("ORIGINAL_AUDIO_BACKGROUND_REGISTRY_FAILED:" + error);
                }
            }
            PumpPendingMusic();
            // Looping is forced off every frame while the jingle plays, including on MIDI output,
            // so the jingle always reaches silence.
            if (settlementJingleActive && pendingMusic == null)
            {
                sourceLoopActive = false;
                if (musicSource != null) { musicSource.loop = false; }
                if (midiOutput != null) { midiOutput.Loop = false; }
                // Pregenerate the ambient clip while the one-shot jingle is still
                // audible, but do not call Play on it.
                if (ambientContextAfterJingle.Length > 0 && registry != null)
                {
                    string continuation = registry.ResourceForContext(ambientContextAfterJingle);
                    if (preparedSettlementContinuationResource != continuation)
                    {
                        if (UseMidiOutput && IsXmiResource(continuation))
                        {
                            if (ArenaRuntimeAudioContentProviderV01.TryGetMidiAsset(
                                    MidiAssetKey(continuation), out _))
                            { preparedSettlementContinuationResource = continuation; }
                        }
                        else
                        {
                            AudioClip prepared = LoadClip(continuation,
                                "SETTLEMENT_CONTINUATION_PREWARM", out bool materializing);
                            if (!materializing)
                            {
                                if (prepared != null
                                    && prepared.loadState == AudioDataLoadState.Unloaded)
                                {
                                    prepared.LoadAudioData();
                                }
                                preparedSettlementContinuationResource = continuation;
                            }
                        }
                    }
                }
                // When the jingle has finished, continue with the queued ambient context.
                if (musicPlaybackStartedForProjection && !MusicIsPlaying())
                {
                    string continuation = ambientContextAfterJingle;
                    settlementJingleActive = false;
                    ambientContextAfterJingle = "";
                    preparedSettlementContinuationResource = "";
                    musicPlaybackDesired = false;
                    musicPlaybackStartedForProjection = false;
                    if (continuation.Length > 0) { ProjectMusicContext(continuation); }
                }
            }
            RefreshCreatureVoices(creatureListener);
            PumpPendingSounds();
            // Preparation runs only when no music is pending and any desired music has started, so
            // prewarm loads never delay audible music. Combat clips are prepared before music
            // clips.
            if (pendingMusic == null)
            {
                if (!musicPlaybackDesired || musicPlaybackStartedForProjection)
                {
                    PumpCombatPreparation();
                    if (activeCombatPreparationResource.Length == 0) { PumpMusicPreparation(); }
                }
            }
            // The listener is checked only while something should be heard.
            if (musicPlaybackDesired || TransientSoundIsBusy())
            {
                if (!ListenerIsActive(outputListener))
                {
                    EnsureAudioListener();
                }
            }
            PumpDesiredMusicPlayback();
        }

        // Restarts desired PCM music that is not playing; a restored runtime loop resumes at its loop start.
        private void PumpDesiredMusicPlayback()
        {
            if (UseMidiOutput)
            {
                ArenaMidiOutputRuntimeV01 output = midiOutput;
                if (output != null && output.IsPlaying || musicSource?.clip == null) { return; }
            }
            if (!musicPlaybackDesired || SourceIsPlaying(musicSource)) { return; }
            if (musicSource == null)
            {
                throw new InvalidOperationException("SOURCE_MUSIC_OWNER_REQUIRED");
            }
            AudioClip clip = musicSource.clip;
            if (clip == null) { throw new InvalidOperationException("SOURCE_MUSIC_CLIP_REQUIRED"); }
            if (clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
                return;
            }
            if (clip.loadState == AudioDataLoadState.Loading)
            {
                return;
            }
            if (clip.loadState == AudioDataLoadState.Failed)
            {
                string failed = ActiveMusicResource;
                StopMusic();
                if (missingClipResources.Add(failed))
                {
                    MissingSourceDiagnosticCount++;
                    Debug.LogError("ORIGINAL_AUDIO_CLIP_LOAD_FAILED:" + failed);
                }
                return;
            }
            bool restore = musicPlaybackStartedForProjection;
            musicSource.Stop();
            PrepareAudibleMusicClip(clip, out float leadInSeconds);
            // A restart after earlier playback on a runtime loop resumes at the loop start, but
            // never before the lead-in. For example, loop start 12 with lead-in 3 resumes at 12,
            // while a first start begins at 3.
            float restoreOffset = restore && sourceLoopActive
                && ActiveMusicLoopStartSeconds > 0.01
                && ActiveMusicLoopStartSeconds < Math.Max(0.05, clip.length - 0.05)
                ? Math.Max((float)ActiveMusicLoopStartSeconds, leadInSeconds) : leadInSeconds;
            musicSource.time = restoreOffset;
            musicSource.Play();
            musicPlaybackStartedForProjection = true;
            if (restore) { MusicPlaybackRecoveryCount++; if (sourceLoopActive) { MusicLoopRestartCount++; } }
        }
        /// <summary>
        /// Returns true when the sound plays or is queued, and false only when the clip is missing
        /// or failed.
        /// </summary>
        private bool TryPlayTransientSound(string eventId, string resource, float volumeScale = 1F)
        {
            LastResolvedSoundResource = resource;
            string diagnostic = "SOUND_EVENT:" + eventId;
            AudioClip clip = LoadClip(resource, diagnostic, out bool materializing);
            if (materializing)
            {
                // Enqueue once and wait for the real clip; the play counters change only when it commits.
                string identity = eventId + "\n" + resource;
                if (pendingSoundIdentities.Add(identity))
                {
                    pendingSounds.Enqueue(new PendingSoundRequest(
                        eventId, resource, diagnostic, identity, volumeScale));
                }
                return true;
            }
            if (clip == null)
            {
                return false;
            }
            CommitTransientSound(eventId, clip, volumeScale);
            return true;
        }

        /// <summary>
        /// PlayOneShot layers over effects still sounding on the shared source. The busy window
        /// becomes the later of the current end and this clip's end.
        /// </summary>
        private void CommitTransientSound(string eventId, AudioClip clip,
            float volumeScale = 1F)
        {
            AudioSource source = EnsureSoundSource();
            source.loop = false;
            source.volume = soundGain;
            source.PlayOneShot(clip, Mathf.Clamp01(volumeScale));
            transientSoundBusyUntil = Math.Max(
                transientSoundBusyUntil,
                Time.unscaledTimeAsDouble + Math.Max((double)clip.length, 0.001));
            LastSoundEventId = eventId;
            LastSuppressedSoundEventId = "";
            SoundPlayCount++;
        }

        /// <summary>
        /// On MIDI, the request waits until the asset exists. A MIDI exception falls through to PCM
        /// in the same call. A missing PCM clip still clears the request, so it is not retried.
        /// </summary>
        private void PumpPendingMusic()
        {
            PendingMusicRequest request = pendingMusic;
            if (request == null) return;
            if (UseMidiOutput && IsXmiResource(request.Resource))
            {
                try
                {
                    if (!ArenaRuntimeAudioContentProviderV01.TryGetMidiAsset(
                            MidiAssetKey(request.Resource), out string midiPath)) { return; }
                    pendingMusic = null;
                    CommitMidiMusic(request, midiPath);
                    return;
                }
                catch (Exception error) { ActivateMidiFallback(error); }
            }
            AudioClip clip = LoadClip(request.Resource, request.Diagnostic, out bool materializing);
            if (materializing) return;
            pendingMusic = null;
            if (clip == null) return;
            if (request.Cinematic) CommitCinematicMusic(request, clip);
            else CommitLoopingMusic(request, clip);
        }

        private void PumpPendingSounds()
        {
            // The count is fixed up front, so requests put back this frame are examined only on
            // the next frame.
            int count = pendingSounds.Count;
            for (int index = 0; index < count; index++)
            {
                PendingSoundRequest request = pendingSounds.Dequeue();
                if (CombatSoundExpired(request.EventId, request.RequestedAt,
                        Time.unscaledTimeAsDouble))
                {
                    pendingSoundIdentities.Remove(request.Identity);
                    continue;
                }
                AudioClip clip = LoadClip(request.Resource, request.Diagnostic, out bool materializing);
                if (materializing)
                {
                    pendingSounds.Enqueue(request);
                    continue;
                }
                pendingSoundIdentities.Remove(request.Identity);
                if (clip != null)
                {
                    CommitTransientSound(request.EventId, clip, request.VolumeScale);
                }
            }
        }

        private static bool IsRealtimeCombatSound(string eventId)
        {
            return eventId.StartsWith("CREATURE_VOCALIZATION:", StringComparison.Ordinal)
                || Array.IndexOf(CombatEvents, eventId) >= 0;
        }

        /// <summary>
        /// Combat sounds older than 0.1 s are dropped. For example, a request at 10.00 s that is
        /// still waiting at 10.15 s is discarded instead of playing late. Other sounds wait without
        /// limit.
        /// </summary>
        private static bool CombatSoundExpired(string eventId, double requestedAt, double now)
        {
            return IsRealtimeCombatSound(eventId) && now - requestedAt > 0.1;
        }

        private void QueueCombatPreparation(string resource)
        {
            if (combatPreparationIdentities.Add(resource))
            {
                combatPreparation.Enqueue(resource);
            }
        }

        /// <summary>
        /// One resource at a time. It stays active while materializing, then starts loading its
        /// audio data and frees the slot.
        /// </summary>
        private void PumpCombatPreparation()
        {
            if (activeCombatPreparationResource.Length == 0)
            {
                if (combatPreparation.Count == 0) { return; }
                activeCombatPreparationResource = combatPreparation.Dequeue();
            }
            AudioClip clip = LoadClip(activeCombatPreparationResource,
                "COMBAT_PREPARE", out bool materializing);
            if (materializing) { return; }
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
            activeCombatPreparationResource = "";
        }

        /// <summary>
        /// Prewarms the music-context resources queued at Bind, one at a time, while PCM output is active.
        /// </summary>
        private void PumpMusicPreparation()
        {
            if (registry == null || UseMidiOutput) { return; }
            if (activeMusicPreparationResource.Length == 0)
            {
                if (musicPreparation.Count == 0) { return; }
                activeMusicPreparationResource = musicPreparation.Dequeue();
            }
            AudioClip clip = LoadClip(activeMusicPreparationResource,
                "MUSIC_CONTEXT_PREWARM", out bool materializing);
            if (materializing) { return; }
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
            {
                clip.LoadAudioData();
            }
            if (clip != null && clip.loadState == AudioDataLoadState.Loading)
            {
                return;
            }
            musicPreparationIdentities.Remove(activeMusicPreparationResource);
            activeMusicPreparationResource = "";
        }
        /// <summary>
        /// Matches source names without case. With no registry or no match it returns false instead
        /// of throwing.
        /// </summary>
        private bool TryResourceForSource(string sourceName, out string resource)
        {
            resource = "";
            if (registry == null) { return false; }
            ArenaOriginalAudioAssetV01 asset = registry.Assets.Find(
                value => string.Equals(value.SourceName, sourceName, StringComparison.OrdinalIgnoreCase));
            if (asset == null) { return false; }
            resource = asset.ResourceName;
            return true;
        }

        /// <summary>
        /// Selectors bound to the map and level take precedence over the INF table entry.
        /// </summary>
        private bool TryResourceForActiveSelector(int selector, out string resource)
        {
            if (registry.TryResourceForSelector(activeMapId, activeLevelId, selector, out resource))
            {
                return true;
            }
            return registry.TryResourceForSourceInfSelector(
                ActiveSoundTableSourceInf, selector, out resource);
        }

        /// <summary>
        /// Returns false when no table is active or the selector does not resolve. Once it
        /// resolves, it returns true whatever happens to the clip.
        /// </summary>
        private bool PlaySourceSelector(string eventId, int selector)
        {
            if (activeMapId.Length == 0 || activeLevelId.Length == 0
                || ActiveSoundTableSourceInf.Length == 0)
            {
                return false;
            }
            if (!TryResourceForActiveSelector(selector, out string resource))
            {
                return false;
            }
            TryPlayTransientSound(eventId, resource);
            return true;
        }

        /// <summary>
        /// Clears effects, voices, queues, cell identity and footstep gates. Music and preparation
        /// queues are left alone.
        /// </summary>
        private void ClearTransientSoundEffects()
        {
            ClearCreatureVocalizations();
            transientSoundBusyUntil = 0.0;
            soundSource?.Stop();
            lastCellIdentity = "";
            LastSoundEventId = "";
            LastResolvedSoundResource = "";
            LastSuppressedSoundEventId = "";
            LastCreatureActorTemplateId = "";
            LastCreatureSourceName = "";
            pendingSounds.Clear();
            pendingSoundIdentities.Clear();
            footstepRuntime.Reset();
            swimmingRuntime.Reset();
            lastFootstepAt = double.NegativeInfinity;
            outdoorFootstepParity = 0;
        }

        /// <summary>
        /// Clears every music state flag and any pending request, and stops both backends.
        /// </summary>
        private void StopMusic()
        {
            pendingMusic = null;
            musicPlaybackDesired = false;
            musicPlaybackStartedForProjection = false;
            sourceLoopActive = false;
            settlementJingleActive = false;
            ambientContextAfterJingle = "";
            midiOutput?.Stop();
            musicSource?.Stop();
            ActiveMusicContext = "";
            ActiveMusicResource = "";
            ActiveMusicLoopPolicy = "";
            ActiveMusicLoopStartSeconds = 0.0;
            ActiveMusicLoopEndSeconds = 0.0;
        }

        /// <summary>
        /// Created on first use. Priority 0 is the highest Unity gives, so music is not culled when
        /// voices compete.
        /// </summary>
        private AudioSource EnsureMusicSource()
        {
            EnsureAudioListener();
            if (musicSource != null) { return musicSource; }
            musicOwner = new GameObject("ArenaOriginalMusicV01");
            musicOwner.transform.SetParent(transform, false);
            musicSource = musicOwner.AddComponent<AudioSource>();
            musicSource.playOnAwake = false;
            // Cinematic music must not queue behind an unrelated ambient message-log voice.
            musicSource.priority = 0;
            return musicSource;
        }

        private AudioSource EnsureSoundSource()
        {
            EnsureAudioListener();
            if (soundSource != null) { return soundSource; }
            soundOwner = new GameObject("ArenaOriginalSoundV01");
            soundOwner.transform.SetParent(transform, false);
            soundSource = soundOwner.AddComponent<AudioSource>();
            soundSource.playOnAwake = false;
            return soundSource;
        }
        /// <summary>
        /// The camera is used by SynchronizeSpatialListener each LateUpdate. A null or inactive
        /// camera leaves the listener where it is.
        /// </summary>
        public void ProjectListenerCamera(Camera camera)
        {
            spatialListenerCamera = camera;
            SynchronizeSpatialListener();
        }
        private void LateUpdate()
        {
            // Presentation/player systems mutate the camera during the frame. Publish the final same-frame
            // transform immediately before Unity's late audio dispatch; do not add a delayed follower.
            SynchronizeSpatialListener();
            // Voice sources follow their actors after movement for the frame has finished.
            foreach (CreatureVoice voice in creatureVoices.Values)
            {
                if (voice.Actor != null && voice.Actor.isActiveAndEnabled && voice.Source != null)
                {
                    voice.Source.transform.position = voice.Actor.transform.position;
                }
            }
        }
        private void SynchronizeSpatialListener()
        {
            if (spatialListenerCamera == null || !spatialListenerCamera.isActiveAndEnabled) return;
            EnsureAudioListener();
            // Only a listener this component created is moved. A listener found in the scene keeps
            // its own transform.
            if (listenerOwner != null && outputListener != null && outputListener.gameObject == listenerOwner)
            {
                // The camera hierarchy remains authoritative for position and yaw/pitch/roll.
                listenerOwner.transform.SetPositionAndRotation(
                    spatialListenerCamera.transform.position, spatialListenerCamera.transform.rotation);
            }
        }

        /// <summary>
        /// Reuses a tracked active listener, then any active enabled one in the scene, including on
        /// objects searched while inactive. It creates its own only when none qualifies.
        /// </summary>
        private void EnsureAudioListener()
        {
            if (ListenerIsActive(outputListener)) return;
            foreach (AudioListener listener in UnityEngine.Object.FindObjectsByType<AudioListener>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (ListenerIsActive(listener))
                {
                    outputListener = listener;
                    return;
                }
            }
            listenerOwner = new GameObject("ArenaOriginalAudioListenerV01");
            listenerOwner.transform.SetParent(transform, false);
            outputListener = listenerOwner.AddComponent<AudioListener>();
        }
        /// <summary>
        /// Three outcomes: a clip; null with materializing set, meaning try again later; or null
        /// for a missing or throwing resource, which is recorded so later calls skip it.
        /// </summary>
        private AudioClip LoadClip(string resourceName, string diagnostic, out bool materializing)
        {
            materializing = false;
            if (missingClipResources.Contains(resourceName)) return null;
            AudioClip clip;
            try { clip = ArenaHydratedGameStartAssetsV01.LoadAudioClip(resourceName, out materializing); }
            catch (Exception error)
            {
                materializing = false;
                // A failing resource is reported once and then treated as missing.
                if (missingClipResources.Add(resourceName))
                {
                    MissingSourceDiagnosticCount++;
                    Debug.LogError("ORIGINAL_AUDIO_MATERIALIZATION_FAILED_ONCE:" + diagnostic + ":" + resourceName + ":" + error.GetType().Name + ":" + error.Message);
                }
                return null;
            }
            if (materializing) return null;
            if (clip != null) { return clip; }
            missingClipResources.Add(resourceName);
            MissingSourceDiagnosticCount++;
            Debug.LogError("ORIGINAL_AUDIO_CLIP_MISSING:" + diagnostic + ":" + resourceName);
            return null;
        }

        /// <summary>
        /// MIDI mode counts only while no fallback has been triggered.
        /// </summary>
        private bool UseMidiOutput => musicOutputMode == ArenaMusicOutputModeV01.Midi && !midiFallbackActive;
        private bool MusicIsPlaying()
        {
            if (UseMidiOutput && midiOutput != null && midiOutput.IsPlaying)
            {
                return true;
            }
            return SourceIsPlaying(musicSource);
        }
        private ArenaOriginalAudioAssetV01 AssetForResource(string resource)
            => registry.Assets.Find(value => value.ResourceName == resource)
               ?? throw new InvalidOperationException("ORIGINAL_AUDIO_ASSET_MISSING:" + resource);
        /// <summary>
        /// Throws through AssetForResource when the resource has no registry asset.
        /// </summary>
        private bool IsXmiResource(string resource) => AssetForResource(resource).SourceName
            .EndsWith(".XMI", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a registry resource path to the content-provider key. For example,
        /// ArenaOriginalAudio\Music\A becomes
        /// GameStart/ClassicOriginal/Resources/ArenaOriginalAudio/Music/A.wav. Paths outside the
        /// audio root throw.
        /// </summary>
        private static string MidiAssetKey(string resource)
        {
            string normalized = resource.Replace('\\', '/');
            if (!normalized.StartsWith("ArenaOriginalAudio/", StringComparison.Ordinal))
                throw new InvalidOperationException("MIDI_RESOURCE_UNSUPPORTED:" + resource);
            string relative = normalized.Substring("ArenaOriginalAudio/".Length);
            if (!relative.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) relative += ".wav";
            return "GameStart/ClassicOriginal/Resources/ArenaOriginalAudio/" + relative;
        }
        private void ActivateMidiFallback(Exception error)
        {
            // MIDI output stops every time, but the warning is logged only once per configuration.
            midiFallbackActive = true; midiOutput?.Stop();
            if (midiFallbackReported) return;
            midiFallbackReported = true;
            Debug.LogWarning("MIDI_OUTPUT_UNAVAILABLE_PCM_FALLBACK:" + error.GetType().Name + ":" + error.Message);
        }

        private void RequireRegistry()
        {
            if (registry == null) { throw new InvalidOperationException("ORIGINAL_AUDIO_REGISTRY_REQUIRED"); }
        }

        /// <summary>
        /// Finds leading silence and boosts quiet clips by rewriting sample data in place, once per
        /// clip. The result is cached only on success, so an unloaded clip returns 0 and is scanned
        /// again later.
        /// </summary>
        private void PrepareAudibleMusicClip(AudioClip clip, out float initialAudibleSeconds)
        {
            int identity = clip.GetInstanceID();
            if (preparedMusicLeadInSeconds.TryGetValue(identity, out initialAudibleSeconds)) return;
            initialAudibleSeconds = 0F;
            try
            {
                if (clip.loadState != AudioDataLoadState.Loaded || clip.samples <= 0 || clip.channels <= 0) return;
                int total = clip.samples * clip.channels;
                float[] data = new float[total];
                if (!clip.GetData(data, 0)) return;
                float peak = 0F; int firstAudible = -1;
                for (int index = 0; index < total; index++)
                {
                    float value = Mathf.Abs(data[index]);
                    if (value > peak) { peak = value; }
                    if (firstAudible < 0 && value >= 0.002F) { firstAudible = index; }
                }
                if (firstAudible > 0)
                {
                    // Samples are interleaved, so index / channels / frequency gives seconds. For
                    // example, index 264600 in a 44100 Hz stereo clip gives 3.0 s. That passes the
                    // 2 s and end-minus-1 s test, so the lead-in is 2.9 s.
                    float firstTime = firstAudible / clip.channels / (float)Math.Max(1, clip.frequency);
                    if (firstTime > 2F && firstTime < clip.length - 1F)
                    { initialAudibleSeconds = Math.Max(0F, firstTime - 0.1F); }
                }
                // Peaks between 0.004 and 0.15 are scaled toward 0.3, with gain capped at 4. A
                // peak of 0.1 gets gain 3, while 0.05 gets 4 and reaches only 0.2. Samples are
                // clamped to ±0.95.
                if (peak > 0.004F && peak < 0.15F)
                {
                    float gain = Math.Min(4F, 0.3F / peak);
                    for (int index = 0; index < total; index++)
                    { data[index] = Mathf.Clamp(data[index] * gain, -0.95F, 0.95F); }
                    clip.SetData(data, 0);
                }
                preparedMusicLeadInSeconds[identity] = initialAudibleSeconds;
            }
            catch { initialAudibleSeconds = 0F; }
        }
        private static bool SourceIsPlaying(AudioSource source)
        {
            return source != null && source.isPlaying;
        }
        /// <summary>
        /// Busy when the shared source is playing, a one-shot's time has not run out, or any
        /// creature voice is playing or within its EndsAt window.
        /// </summary>
        private bool TransientSoundIsBusy()
        {
            return SourceIsPlaying(soundSource)
                || Time.unscaledTimeAsDouble < transientSoundBusyUntil
                || creatureVoices.Values.Any(voice => SourceIsPlaying(voice.Source)
                    || Time.unscaledTimeAsDouble < voice.EndsAt);
        }

        /// <summary>
        /// A listener counts only when enabled and its object is active in the hierarchy.
        /// </summary>
        private static bool ListenerIsActive(AudioListener listener)
        {
            return listener != null && listener.enabled && listener.gameObject.activeInHierarchy;
        }
    }
}
