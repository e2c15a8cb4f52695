/*
 * Drives the game's audio through three Unity objects: one music AudioSource, one sound-effect
 * AudioSource and an AudioListener. The listener is created only when no active one is found.
 * Music contexts, source-named music, cinematic clips, cell triggers, semantic events, footsteps
 * and creature cries all go through a bound audio registry. Clips can still be materializing when
 * requested, so the work is parked and Update retries it every frame in a fixed order: one pending
 * music request, a deduplicated sound queue and a queue of combat resources to preload. Bind must
 * run first, because most public projection methods throw without a registry. Selector-based
 * sounds also need a map/level table from ProjectSoundTable or TryProjectSoundTable. Sound effects
 * share one voice: non-combat sounds wait on a busy deadline, while combat sounds bypass it but
 * expire after 0.1 s in the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Holds all audio state for one GameObject; counters and Last* properties expose it to
/// diagnostics.
/// </summary>
[DisallowMultipleComponent]
public sealed class ArenaOriginalAudioProductRuntimeV01 : MonoBehaviour
{
    /// <summary>
    /// One music request whose clip is not ready yet; Cinematic picks the commit path, and
    /// SourceName is only used by the cinematic commit.
    /// </summary>
    private sealed class PendingMusicRequest
    {
        public PendingMusicRequest(string ownerId, string resource, string diagnostic, bool cinematic, string sourceName)
        {
            OwnerId = ownerId;
            Resource = resource;
            Diagnostic = diagnostic;
            Cinematic = cinematic;
            SourceName = sourceName;
        }

        public string OwnerId { get; }
        public string Resource { get; }
        public string Diagnostic { get; }
        public bool Cinematic { get; }
        public string SourceName { get; }
    }

    /// <summary>
    /// One queued sound effect; RequestedAt is captured in unscaled time at construction so
    /// CombatSoundExpired measures real queue age regardless of Time.timeScale.
    /// </summary>
    private sealed class PendingSoundRequest
    {
        public PendingSoundRequest(string eventId, string resource, string diagnostic, string identity)
        {
            EventId = eventId;
            Resource = resource;
            Diagnostic = diagnostic;
            Identity = identity;
            RequestedAt = Time.unscaledTimeAsDouble;
        }

        public string EventId { get; }
        public string Resource { get; }
        public string Diagnostic { get; }
        public string Identity { get; }
        public double RequestedAt { get; }
    }

    /// <summary>
    /// Serves two roles: these events are preloaded at Bind and per sound table, and membership
    /// here lets a sound bypass the busy voice in IsRealtimeCombatSound.
    /// </summary>
    private static readonly string[] CombatEvents =
    [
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
        "PLAYER_DEATH_FEMALE"
    ];
    /// <summary>
    /// Resources that failed or were absent once; LoadClip returns null for them at once, so each
    /// failure is logged and counted only once until Bind or Shutdown clears the set.
    /// </summary>
    private readonly HashSet<string> missingClipResources = new(StringComparer.Ordinal);
    private readonly ArenaOriginalFootstepRuntimeV01 footstepRuntime = new();
    private ArenaOriginalAudioRegistryV01? registry;
    private AudioSource? musicSource;
    private AudioSource? soundSource;
    private AudioListener? outputListener;
    private GameObject? musicOwner;
    private GameObject? soundOwner;
    private GameObject? listenerOwner;
    /// <summary>
    /// Key of the last cell entered; EnterCell ignores a repeat of the same cell, so its triggers
    /// fire once on entry rather than every call.
    /// </summary>
    private string lastCellIdentity = "";
    private float musicGain = 1f;
    private float soundGain = 1f;
    /// <summary>
    /// True when the asset's loop is done by restarting at the loop start in
    /// PumpDesiredMusicPlayback instead of by AudioSource.loop.
    /// </summary>
    private bool sourceLoopActive;
    /// <summary>
    /// Desired means a looping clip is committed and should be kept playing; started records that
    /// Play has been called at least once for it, which turns later restarts into recoveries.
    /// </summary>
    private bool musicPlaybackDesired;
    private bool musicPlaybackStartedForProjection;
    /// <summary>
    /// While true, the jingle plays once and the ambient context to resume is held in
    /// ambientContextAfterJingle until Update sees the jingle finish.
    /// </summary>
    private bool settlementJingleActive;
    private string activeContextMapId = "";
    private string ambientContextAfterJingle = "";
    /// <summary>
    /// Set even when the table lookup fails, so Update keeps retrying the same map/level pair in
    /// the background.
    /// </summary>
    private string activeMapId = "";
    private string activeLevelId = "";
    /// <summary>
    /// Latched after a background lookup throws, so the error is logged once; only Bind clears it.
    /// </summary>
    private bool backgroundSoundTableFailed;
    /// <summary>
    /// Unscaled-time deadline for the single sound voice; zero means not busy.
    /// </summary>
    private double transientSoundBusyUntil;
    private PendingMusicRequest? pendingMusic;
    private readonly Queue<PendingSoundRequest> pendingSounds = new();
    private readonly HashSet<string> pendingSoundIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Resources to preload one per frame; the identity set is cleared only in Bind, so each
    /// resource is queued at most once per Bind.
    /// </summary>
    private readonly Queue<string> combatPreparation = new();
    private readonly HashSet<string> combatPreparationIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Only ever set to true, so the fanfare clip is prepared at most once for this component's
    /// lifetime.
    /// </summary>
    private bool levelUpFanfarePrepared;
    public bool RegistryBound => registry is not null;
    public int PendingSoundCount => pendingSounds.Count;
    public int MusicSwitchCount { get; private set; }
    public int DuplicateMusicSuppressionCount { get; private set; }
    public int SoundPlayCount { get; private set; }
    public int BusySoundSuppressionCount { get; private set; }
    public int TransientTransitionClearCount { get; private set; }
    public int MusicLoopRestartCount { get; private set; }
    public int MusicPlaybackRecoveryCount { get; private set; }
    public int MissingSourceDiagnosticCount { get; private set; }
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
    public double ActiveMusicLoopStartSeconds { get; private set; }
    public double ActiveMusicLoopEndSeconds { get; private set; }
    /// <summary>
    /// Counts only owners this component created, not sources that exist elsewhere.
    /// </summary>
    public int AudioOwnerCount => (musicOwner == null ? 0 : 1) + (soundOwner == null ? 0 : 1);
    public int OwnedAudioListenerCount => listenerOwner == null ? 0 : 1;
    public bool OutputListenerReady => ListenerIsActive(outputListener);
    public float MusicGain => musicGain;
    public float SoundGain => soundGain;
    public string ActiveSoundTableSourceInf { get; private set; } = "";
    public string ActiveSoundTableMapId => activeMapId;
    public string ActiveSoundTableLevelId => activeLevelId;
    public int FootstepEmissionCount => footstepRuntime.EmissionCount;
    public int FootstepSourceBobIndex => footstepRuntime.SourceBobIndex;
    public bool TransientSoundActive => TransientSoundIsBusy();
    /// <summary>
    /// Both flags are needed: started alone can be stale after a cinematic commit clears desired.
    /// </summary>
    public bool MusicPlaybackStartedForProjection => musicPlaybackDesired && musicPlaybackStartedForProjection;

    /// <summary>
    /// Makes sure a listener exists before any clip can play.
    /// </summary>
    private void Awake() => EnsureAudioListener();

    /// <summary>
    /// The registry is only assigned after all validation calls return. Binding then drops every
    /// pending request and the failure memory, and queues preloads for combat events with direct
    /// sources and for every creature binding. Selector-based combat events are queued later, per
    /// table, by TryProjectSoundTable.
    /// </summary>
    public void Bind(ArenaOriginalAudioRegistryV01 source)
    {
        source.Validate();

        // Lazy structural browsing may validate the asset/discovery algebra without paying for every
        // byte-grid trigger. Loading any concrete level remains independently checked by these same
        // semantic and source-event predicates.
        if (!source.IsLazyStructural)
        {
            ArenaOriginalAudioSemanticEventV01.Validate(source);
        }
        ArenaOriginalPregameAudioAuthorityV01.Validate(source);
        EnsureAudioListener();
        registry = source;
        backgroundSoundTableFailed = false;
        missingClipResources.Clear();
        pendingMusic = null;
        pendingSounds.Clear();
        pendingSoundIdentities.Clear();
        combatPreparation.Clear();
        combatPreparationIdentities.Clear();
        foreach (string eventId in CombatEvents)
        {
            if (ArenaOriginalAudioSemanticEventV01.TryDirectSourceFor(eventId, out string source2))
            {
                QueueCombatPreparation(registry.ResourceForSource(source2));
            }
        }
        // Distinct saves repeated resolution; QueueCombatPreparation would drop repeats anyway.
        foreach (string source3 in ArenaOriginalCreatureAudioAuthorityV01.Bindings.Values.Distinct(StringComparer.Ordinal))
        {
            QueueCombatPreparation(registry.ResourceForSource(source3));
        }
    }

    /// <summary>
    /// Clamps to 0..1, e.g. 1.4 becomes 1 and -0.2 becomes 0; live sources change now and later
    /// commits read the stored values.
    /// </summary>
    public void ApplyGains(float canonicalMusicGain, float canonicalSoundGain)
    {
        musicGain = Mathf.Clamp01(canonicalMusicGain);
        soundGain = Mathf.Clamp01(canonicalSoundGain);
        if (musicSource != null)
        {
            musicSource.volume = musicGain;
        }
        if (soundSource != null)
        {
            soundSource.volume = soundGain;
        }
    }

    /// <summary>
    /// Throwing form of TryProjectSoundTable for callers that require the table to exist.
    /// </summary>
    public void ProjectSoundTable(string mapId, string levelId)
    {
        if (!TryProjectSoundTable(mapId, levelId))
        {
            throw new InvalidOperationException($"ORIGINAL_AUDIO_MAP_SOUND_TABLE_UNBOUND:{mapId}:{levelId}");
        }
    }

    /// <summary>
    /// Returns true early only when the same pair is already bound with a non-empty SourceInf. A
    /// failed lookup returns false but leaves the ids set with an empty SourceInf, which is exactly
    /// the state Update retries.
    /// </summary>
    public bool TryProjectSoundTable(string mapId, string levelId)
    {
        RequireRegistry();
        if (
            string.Equals(activeMapId, mapId, StringComparison.Ordinal)
            && string.Equals(activeLevelId, levelId, StringComparison.Ordinal)
            && ActiveSoundTableSourceInf.Length > 0
        )
        {
            return true;
        }
        // Assigned before the lookup so that selector playback and the background retry see the
        // requested pair.
        activeMapId = mapId;
        activeLevelId = levelId;
        if (!registry!.TrySoundTableFor(mapId, levelId, out _, out var table))
        {
            ActiveSoundTableSourceInf = "";
            return false;
        }
        ActiveSoundTableSourceInf = table.SourceInf;
        // SCODE selectors are independently placed in each map table. Queue the
        // sounds that may emit while this concrete level is loaded, without
        // treating a neighboring level's selector as relevant.
        foreach (string eventId in CombatEvents)
        {
            if (
                ArenaOriginalAudioSemanticEventV01.TrySelectorFor(eventId, out int selector)
                && registry.TryResourceForSelector(mapId, levelId, selector, out string resource)
            )
            {
                QueueCombatPreparation(resource);
            }
        }
        return true;
    }

    /// <summary>
    /// Chooses between a settlement jingle and ambient music. Example: moving to a new map whose
    /// jingle context is non-empty plays the jingle and stores the ambient id. Later calls on the
    /// same map without hostile combat only update that stored id. A map change without a jingle,
    /// or hostile combat, ends the jingle and projects ambient at once.
    /// </summary>
    public void ProjectContext(ArenaOriginalAudioContextV01 context)
    {
        RequireRegistry();
        var ambientContextId = ArenaOriginalAudioContextRuntimeV01.ResolveMusicContext(context);
        var mapId = context.MapId ?? "";
        // Case-insensitive, so map ids differing only in case count as the same map and do not
        // retrigger the jingle.
        var mapChanged = !string.Equals(activeContextMapId, mapId, StringComparison.OrdinalIgnoreCase);
        var jingleContextId = ArenaOriginalAudioContextRuntimeV01.ResolveSettlementJingleContext(context);
        var enterJingle = mapChanged && jingleContextId.Length > 0;
        activeContextMapId = mapId;
        if (enterJingle)
        {
            ProjectMusicContext(jingleContextId);
            settlementJingleActive = true;
            ambientContextAfterJingle = ambientContextId;
            return;
        }
        if (settlementJingleActive && !mapChanged && !context.HostileCombat)
        {
            ambientContextAfterJingle = ambientContextId;
            return;
        }
        settlementJingleActive = false;
        ambientContextAfterJingle = "";
        ProjectMusicContext(ambientContextId);
    }

    /// <summary>
    /// An empty context id means silence; any other id must resolve through the registry.
    /// </summary>
    public void ProjectMusicContext(string contextId)
    {
        RequireRegistry();
        if (contextId.Length == 0)
        {
            StopMusic();
            return;
        }
        var resource = registry!.ResourceForContext(contextId);
        ProjectLoopingMusic(contextId, resource, $"MUSIC_CONTEXT:{contextId}");
    }

    /// <summary>
    /// Plays a named source as looping music under an explicit owner id; blank identities are
    /// rejected before anything stops.
    /// </summary>
    public void ProjectSourceMusic(string ownerId, string sourceName)
    {
        RequireRegistry();
        if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(sourceName))
        {
            throw new ArgumentException("Music owner and source identities are required.");
        }
        ProjectLoopingMusic(
            ownerId,
            registry!.ResourceForSource(sourceName),
            $"MUSIC_SOURCE:{ownerId}:{sourceName}");
    }

    public void StopStateOwnedMusic() => StopMusic();


    /// <summary>
    /// Polling check, meant to be called until it returns true. Silent cues, absent clips and
    /// loaded or failed clips count as ready; materializing or still-loading clips do not.
    /// </summary>
    public bool PreparePregameMusic(TesArenaRemake.Foundation.GameStart.ArenaGameStartScreenV01 screen)
    {
        RequireRegistry();
        var cue = ArenaOriginalPregameAudioAuthorityV01.CueFor(screen);
        if (cue.IsSilent)
        {
            return true;
        }
        var resource = cue.ContextId.Length > 0
            ? registry!.ResourceForContext(cue.ContextId)
            : registry!.ResourceForSource(cue.SourceName);
        var clip = LoadClip(resource, $"PREGAME_PREPARE:{cue.OwnerId}", out var materializing);
        return PreparedPregameClipReady(clip, materializing);
    }

    /// <summary>
    /// When the data is unloaded, this starts a load and checks the state again, so it returns true
    /// only if the load finished at once and false while it is still loading.
    /// </summary>
    private static bool PreparedPregameClipReady(AudioClip? clip, bool materializing)
    {
        if (materializing)
        {
            return false;
        }
        if (clip == null)
        {
            // The referenced clip is absent. Neighboring cues must not stall.
            return true;
        }
        if (clip.loadState == AudioDataLoadState.Unloaded)
        {
            clip.LoadAudioData();
        }
        return clip.loadState is AudioDataLoadState.Loaded or AudioDataLoadState.Failed;
    }

    /// <summary>
    /// Avoids restarting identical music. If the same resource is already desired, only the owner
    /// id changes and playback is nudged. If the same resource is pending as looping music, the
    /// request is dropped. Any other case, including a pending cinematic of the same resource,
    /// stops music and queues a new request.
    /// </summary>
    private void ProjectLoopingMusic(string ownerId, string resource, string diagnostic)
    {
        if (resource == ActiveMusicResource && musicPlaybackDesired)
        {
            ActiveMusicContext = ownerId;
            DuplicateMusicSuppressionCount += 1;
            PumpDesiredMusicPlayback();
            return;
        }
        var pending = pendingMusic;
        if (pending is not null && !pending.Cinematic && pending.Resource == resource)
        {
            DuplicateMusicSuppressionCount += 1;
            return;
        }
        StopMusic();
        pendingMusic = new PendingMusicRequest(ownerId, resource, diagnostic, false, "");
        PumpPendingMusic();
    }

    /// <summary>
    /// Configures the source but does not call Play; PumpDesiredMusicPlayback plays once clip data
    /// is loaded. An asset without loop bounds gets start 0 and end equal to its decoded duration.
    /// </summary>
    private void CommitLoopingMusic(PendingMusicRequest request, AudioClip clip)
    {
        var source = EnsureMusicSource();
        var asset = registry!.Assets.Find(value => value.ResourceName == request.Resource)
            ?? throw new InvalidOperationException($"ORIGINAL_AUDIO_ASSET_MISSING:{request.Resource}");
        // Only this exact policy value turns on runtime looping; every other policy leaves
        // AudioSource.loop on instead.
        sourceLoopActive = asset.SourceLoopPolicy == "XMIDI_CC116_CC117_RUNTIME_LOOP";
        ActiveMusicLoopPolicy = asset.SourceLoopPolicy;
        ActiveMusicLoopStartSeconds = asset.SourceLoopStartSeconds ?? 0;
        ActiveMusicLoopEndSeconds = asset.SourceLoopEndSeconds ?? asset.DecodedDurationSeconds;
        source.Stop();
        source.clip = clip;
        source.loop = !sourceLoopActive;
        source.volume = musicGain;
        source.time = 0f;
        musicPlaybackDesired = true;
        musicPlaybackStartedForProjection = false;
        ActiveMusicContext = request.OwnerId;
        ActiveMusicResource = request.Resource;
        MusicSwitchCount += 1;
        PumpDesiredMusicPlayback();
    }

    /// <summary>
    /// The identity joins map, level, x and y with pipes, e.g. map M, level L, cell 3,4 gives
    /// "M|L|3|4". Every trigger at the new cell is attempted, subject to the shared voice.
    /// </summary>
    public void EnterCell(string mapId, string levelId, int x, int y)
    {
        RequireRegistry();
        var identity = $"{mapId}|{levelId}|{x}|{y}";
        if (identity == lastCellIdentity)
        {
            return;
        }
        lastCellIdentity = identity;
        foreach (var trigger in registry!.At(mapId, levelId, x, y))
        {
            TryPlayTransientSound(trigger.EventId, trigger.ResourceName);
        }
    }

    /// <summary>
    /// A selector mapping wins over a direct source; the selector path returns false while no sound
    /// table is bound, and an event with neither mapping throws.
    /// </summary>
    public bool PlaySemanticEvent(string eventId)
    {
        RequireRegistry();
        if (ArenaOriginalAudioSemanticEventV01.TrySelectorFor(eventId, out var selector))
        {
            return PlaySourceSelector(eventId, selector);
        }
        if (!ArenaOriginalAudioSemanticEventV01.TryDirectSourceFor(eventId, out string source))
        {
            throw new InvalidOperationException($"ORIGINAL_AUDIO_SEMANTIC_EVENT_UNBOUND:{eventId}");
        }
        var direct = registry!.ResourceForSource(source);
        return TryPlayTransientSound(eventId, direct);
    }

    /// <summary>
    /// Unknown door words yield no selector and return false. With no table bound,
    /// PlaySourceSelector also returns false before touching the registry.
    /// </summary>
    public bool PlayDoorOpen(string originalSourceWord)
    {
        var selector = ArenaOriginalDoorAudioAuthorityV01.OpenSelector(originalSourceWord);
        return selector.HasValue && PlaySourceSelector("DOOR_OPEN", selector.Value);
    }

    /// <summary>
    /// The footstep runtime decides whether a step is emitted; selector 0 is then resolved through
    /// the active table, so steps are silent until a table binds.
    /// </summary>
    public bool ProjectFootstep(string mapId, string levelId, ArenaPoint2 current, bool ordinaryGroundMovement)
    {
        RequireRegistry();
        if (!footstepRuntime.Project(mapId, levelId, current, ordinaryGroundMovement))
        {
            return false;
        }
        if (ActiveSoundTableSourceInf.Length == 0)
        {
            return false;
        }
        return PlaySourceSelector("PLAYER_FOOTSTEP", 0);
    }

    /// <summary>
    /// The event id prefix marks the cry as a realtime combat sound, so it bypasses the busy voice
    /// but expires if it waits over 0.1 s.
    /// </summary>
    public void PlayCreatureVocalization(string actorTemplateId)
    {
        RequireRegistry();
        var sourceName = ArenaOriginalCreatureAudioAuthorityV01.SourceFor(actorTemplateId);
        var resource = registry!.ResourceForSource(sourceName);
        LastCreatureActorTemplateId = actorTemplateId;
        LastCreatureSourceName = sourceName;
        TryPlayTransientSound($"CREATURE_VOCALIZATION:{actorTemplateId}", resource);
    }

    /// <summary>
    /// Any current music stops first; the new cinematic request replaces whatever was pending.
    /// </summary>
    public void PlayCinematicMusic(string eventId, string sourceName)
    {
        RequireRegistry();
        if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(sourceName))
        {
            throw new ArgumentException("Cinematic audio event and source identities are required.");
        }
        var resource = registry!.ResourceForSource(sourceName);
        StopMusic();
        pendingMusic = new PendingMusicRequest(eventId, resource, $"CINEMATIC_MUSIC:{eventId}", true, sourceName);
        PumpPendingMusic();
    }

    /// <summary>
    /// Plays immediately and clears musicPlaybackDesired, so PumpDesiredMusicPlayback never
    /// restarts the clip after it ends.
    /// </summary>
    private void CommitCinematicMusic(PendingMusicRequest request, AudioClip clip)
    {
        var source = EnsureMusicSource();
        // Terrain music and one intro clip must not overlap.
        source.Stop();
        sourceLoopActive = false;
        musicPlaybackDesired = false;
        source.clip = clip;
        source.loop = false;
        source.volume = musicGain;
        source.time = 0f;
        source.Play();
        ActiveMusicContext = request.OwnerId;
        ActiveMusicResource = request.Resource;
        ActiveMusicLoopPolicy = "CINEMATIC_ONE_SHOT";
        ActiveMusicLoopStartSeconds = 0;
        var asset = registry!.Assets.Find(value => value.ResourceName == request.Resource)
            ?? throw new InvalidOperationException($"ORIGINAL_CINEMATIC_AUDIO_ASSET_MISSING:{request.SourceName}");
        ActiveMusicLoopEndSeconds = asset.DecodedDurationSeconds;
        LastCinematicAudioEventId = request.OwnerId;
        LastCinematicAudioSourceName = request.SourceName;
        MusicSwitchCount += 1;
    }

    /// <summary>
    /// Clears sound effects, the jingle map memory, the bound sound table and music together;
    /// Bind's registry and preload queue stay as they are.
    /// </summary>
    public void ResetTransient()
    {
        ClearTransientSoundEffects();
        LastTransitionClearedSoundEventId = "";
        LastCinematicAudioEventId = "";
        LastCinematicAudioSourceName = "";
        activeContextMapId = "";
        // Loading is also a concrete product transition. Prevent stale SCODE
        // selectors from carrying across an arbitrary boot/start/load gap by
        // clearing the source table and resolved resource together with music.
        activeMapId = "";
        activeLevelId = "";
        ActiveSoundTableSourceInf = "";
        StopMusic();
    }

    /// <summary>
    /// The last played event id is copied before clearing, so it stays readable after the
    /// transition.
    /// </summary>
    public void ClearTransientSoundEffectsForTransition()
    {
        // A queued/live click must not survive into a new or exiting product
        // while the music policy resolves.
        LastTransitionClearedSoundEventId = LastSoundEventId;
        ClearTransientSoundEffects();
        TransientTransitionClearCount += 1;
    }

    /// <summary>
    /// ResetTransient runs first, while the sources still exist, so their Stop calls reach them.
    /// Only a listener this component created is destroyed; a listener found in the scene is just
    /// forgotten.
    /// </summary>
    public void Shutdown()
    {
        ResetTransient();
        if (musicOwner != null)
        {
            Destroy(musicOwner);
        }
        if (soundOwner != null)
        {
            Destroy(soundOwner);
        }
        if (listenerOwner != null)
        {
            Destroy(listenerOwner);
        }
        musicOwner = null;
        soundOwner = null;
        listenerOwner = null;
        musicSource = null;
        soundSource = null;
        outputListener = null;
        missingClipResources.Clear();
        registry = null;
    }

    /// <summary>
    /// Per-frame order: prepare the fanfare, retry the sound table, commit pending music, finish
    /// the jingle, drain sounds, preload one combat resource, restore the listener, then keep
    /// desired music playing.
    /// </summary>
    private void Update()
    {
        // Waits until a map is active and music has started. The flag is set even when the clip is
        // missing, so a missing fanfare is not retried.
        if (
            !levelUpFanfarePrepared
            && registry is not null
            && activeMapId.Length > 0
            && musicPlaybackStartedForProjection
        )
        {
            var fanfare = LoadClip(
                registry.ResourceForSource("FANFARE1.VOC"),
                "LEVEL_UP_PREPARE",
                out var fanfareMaterializing);
            if (!fanfareMaterializing)
            {
                if (fanfare != null && fanfare.loadState == AudioDataLoadState.Unloaded)
                {
                    fanfare.LoadAudioData();
                }
                levelUpFanfarePrepared = true;
            }
        }
        // Attract/start audio exists without a concrete world sound table. Once
        // gameplay projects a map/level pair later in the same schedule, bind
        // the source-selected table so footsteps and level triggers work.
        if (
            !backgroundSoundTableFailed
            && activeMapId.Length > 0
            && activeLevelId.Length > 0
            && ActiveSoundTableSourceInf.Length == 0
        )
        {
            // Only an exception latches the failure flag; a plain false result leaves the flag
            // clear, so the lookup is retried every frame.
            try
            {
                TryProjectSoundTable(activeMapId, activeLevelId);
            }
            catch (Exception error)
            {
                backgroundSoundTableFailed = true;
                Debug.LogError($"ORIGINAL_AUDIO_BACKGROUND_REGISTRY_FAILED:{error}");
            }
        }
        PumpPendingMusic();
        // Loop is forced off every frame while the jingle is active, so it plays once. The jingle
        // counts as done when nothing is pending, the source is silent, and music is either not
        // desired or has already started rather than still loading.
        if (settlementJingleActive)
        {
            sourceLoopActive = false;
            if (musicSource != null)
            {
                musicSource.loop = false;
            }
            if (
                pendingMusic is null
                && !SourceIsPlaying(musicSource)
                && (!musicPlaybackDesired || musicPlaybackStartedForProjection)
            )
            {
                var restoreContext = ambientContextAfterJingle;
                settlementJingleActive = false;
                ambientContextAfterJingle = "";
                if (restoreContext.Length > 0)
                {
                    ProjectMusicContext(restoreContext);
                }
            }
        }
        PumpPendingSounds();
        PumpCombatPreparation();
        // A listener is re-ensured only while something should be audible, so a destroyed or
        // disabled one is replaced.
        if ((musicPlaybackDesired || TransientSoundIsBusy()) && !ListenerIsActive(outputListener))
        {
            EnsureAudioListener();
        }
        PumpDesiredMusicPlayback();
    }

    /// <summary>
    /// Advances the committed clip step by step on its load state: unloaded starts a load, loading
    /// waits, failed stops music and logs once per resource, and loaded plays. A missing source or
    /// clip while desired throws.
    /// </summary>
    private void PumpDesiredMusicPlayback()
    {
        if (!musicPlaybackDesired || SourceIsPlaying(musicSource))
        {
            return;
        }
        if (musicSource == null)
        {
            throw new InvalidOperationException("SOURCE_MUSIC_OWNER_REQUIRED");
        }
        var clip = musicSource.clip;
        if (clip == null)
        {
            throw new InvalidOperationException("SOURCE_MUSIC_CLIP_REQUIRED");
        }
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
            var resource = ActiveMusicResource;
            StopMusic();
            if (missingClipResources.Add(resource))
            {
                MissingSourceDiagnosticCount += 1;
                Debug.LogError($"ORIGINAL_AUDIO_CLIP_LOAD_FAILED:{resource}");
            }
            return;
        }
        // A clip that has already started once counts as a recovery here. Only runtime-looped
        // music resumes at its loop start, so an earlier comment's 12.5 s start restarts at 12.5
        // s.
        var recovering = musicPlaybackStartedForProjection;
        // Runtime-looped music resumes at its loop start, for example 12.5 s, rather than at the
        // intro when restarting; first playback and other clips start at 0.
        musicSource.time = sourceLoopActive && recovering ? (float)ActiveMusicLoopStartSeconds : 0f;
        musicSource.Play();
        musicPlaybackStartedForProjection = true;
        if (recovering)
        {
            MusicPlaybackRecoveryCount += 1;
            if (sourceLoopActive)
            {
                MusicLoopRestartCount += 1;
            }
        }
    }

    /// <summary>
    /// Returns true when the sound played or was queued, and false when suppressed by the busy
    /// voice or when the clip is missing. LastResolvedSoundResource is updated in every case.
    /// </summary>
    private bool TryPlayTransientSound(string eventId, string resource)
    {
        LastResolvedSoundResource = resource;
        if (!IsRealtimeCombatSound(eventId) && TransientSoundIsBusy())
        {
            LastSuppressedSoundEventId = eventId;
            BusySoundSuppressionCount += 1;
            return false;
        }
        var diagnostic = $"SOUND_EVENT:{eventId}";
        var clip = LoadClip(resource, diagnostic, out var materializing);
        if (materializing)
        {
            // Event id and resource joined by a newline; the set keeps the same pair from being
            // queued twice while it waits.
            var identity = $"{eventId}\n{resource}";
            if (pendingSoundIdentities.Add(identity))
            {
                pendingSounds.Enqueue(new PendingSoundRequest(eventId, resource, diagnostic, identity));
            }
            return true;
        }
        if (clip == null)
        {
            return false;
        }
        CommitTransientSound(eventId, clip);
        return true;
    }

    /// <summary>
    /// The deadline keeps the later of the old and new ends, and a floor of 0.001 s marks even a
    /// zero-length clip as busy. Example: a 0.5 s clip at t=10.0 makes the voice busy until 10.5,
    /// and a 0.2 s combat clip at 10.1 leaves it at 10.5.
    /// </summary>
    private void CommitTransientSound(string eventId, AudioClip clip)
    {
        var source = EnsureSoundSource();
        source.loop = false;
        source.volume = soundGain;
        source.PlayOneShot(clip);
        // One host and one voice: while a recognized sound is current, new
        // non-combat attempts are ignored until the playback envelope ends.
        transientSoundBusyUntil = Math.Max(
            transientSoundBusyUntil,
            Time.unscaledTimeAsDouble + Math.Max(clip.length, 0.001));
        LastSoundEventId = eventId;
        LastSuppressedSoundEventId = "";
        SoundPlayCount += 1;
    }

    /// <summary>
    /// The request is cleared before committing, so a missing clip drops it silently (LoadClip has
    /// already logged); a materializing clip keeps it for the next frame.
    /// </summary>
    private void PumpPendingMusic()
    {
        var pending = pendingMusic;
        if (pending is null)
        {
            return;
        }
        var clip = LoadClip(pending.Resource, pending.Diagnostic, out var materializing);
        if (materializing)
        {
            return;
        }
        pendingMusic = null;
        if (clip == null)
        {
            return;
        }
        if (pending.Cinematic)
        {
            CommitCinematicMusic(pending, clip);
            return;
        }
        CommitLoopingMusic(pending, clip);
    }

    /// <summary>
    /// The count is taken up front, so requests put back during this pass are not revisited until
    /// the next frame.
    /// </summary>
    private void PumpPendingSounds()
    {
        var count = pendingSounds.Count;
        for (var index = 0; index < count; index += 1)
        {
            var pending = pendingSounds.Dequeue();
            // Only combat sounds expire. Example: requested at 5.00 and checked at 5.12, the wait
            // is 0.12 s, over 0.1, so it is dropped.
            if (CombatSoundExpired(pending.EventId, pending.RequestedAt, Time.unscaledTimeAsDouble))
            {
                // Drop the stale combat request; a later producer request
                // with the same identity can then be accepted again.
                pendingSoundIdentities.Remove(pending.Identity);
                continue;
            }
            if (!IsRealtimeCombatSound(pending.EventId) && TransientSoundIsBusy())
            {
                // A foot/click producer cannot replace playback. Revisit the
                // request when the bounded sound envelope expires.
                pendingSounds.Enqueue(pending);
                continue;
            }
            var clip = LoadClip(pending.Resource, pending.Diagnostic, out var materializing);
            if (materializing)
            {
                pendingSounds.Enqueue(pending);
                continue;
            }
            // The identity is released before the clip check, so a missing clip is not retried and
            // the same pair can be requested again.
            pendingSoundIdentities.Remove(pending.Identity);
            if (clip != null)
            {
                CommitTransientSound(pending.EventId, clip);
            }
        }
    }

    /// <summary>
    /// Creature cries are matched by prefix, and listed combat events by exact ordinal match.
    /// </summary>
    private static bool IsRealtimeCombatSound(string eventId)
        => eventId.StartsWith("CREATURE_VOCALIZATION:", StringComparison.Ordinal)
           || Array.IndexOf(CombatEvents, eventId) >= 0;

    private static bool CombatSoundExpired(string eventId, double requestedAt, double now)
        => IsRealtimeCombatSound(eventId) && now - requestedAt > 0.1;

    private void QueueCombatPreparation(string resource)
    {
        if (combatPreparationIdentities.Add(resource))
        {
            combatPreparation.Enqueue(resource);
        }
    }

    /// <summary>
    /// Handles at most one resource per frame. A materializing resource goes to the back of the
    /// queue, and a ready one only has its data load started.
    /// </summary>
    private void PumpCombatPreparation()
    {
        if (combatPreparation.Count == 0)
        {
            return;
        }
        var resource = combatPreparation.Dequeue();
        var clip = LoadClip(resource, "COMBAT_PREPARE", out var materializing);
        if (materializing)
        {
            combatPreparation.Enqueue(resource);
            return;
        }
        if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
        {
            clip.LoadAudioData();
        }
    }

    /// <summary>
    /// Needs a bound table for the active pair. Returns true once a resource resolves, even if the
    /// sound is then suppressed by the busy voice.
    /// </summary>
    private bool PlaySourceSelector(string eventId, int selector)
    {
        if (
            activeMapId.Length == 0
            || activeLevelId.Length == 0
            || ActiveSoundTableSourceInf.Length == 0
            || !registry!.TryResourceForSelector(activeMapId, activeLevelId, selector, out var resource)
        )
        {
            return false;
        }
        TryPlayTransientSound(eventId, resource);
        return true;
    }

    /// <summary>
    /// Music and the combat preload queue are left alone; the footstep runtime is reset along with
    /// the sound state.
    /// </summary>
    private void ClearTransientSoundEffects()
    {
        transientSoundBusyUntil = 0;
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
    }

    /// <summary>
    /// Clears every music flag, pending request and loop field; the source keeps its clip but is
    /// stopped.
    /// </summary>
    private void StopMusic()
    {
        pendingMusic = null;
        musicPlaybackDesired = false;
        musicPlaybackStartedForProjection = false;
        sourceLoopActive = false;
        settlementJingleActive = false;
        ambientContextAfterJingle = "";
        musicSource?.Stop();
        ActiveMusicContext = "";
        ActiveMusicResource = "";
        ActiveMusicLoopPolicy = "";
        ActiveMusicLoopStartSeconds = 0;
        ActiveMusicLoopEndSeconds = 0;
    }

    /// <summary>
    /// The listener is ensured before the source so that a newly created source is heard. The owner
    /// is parented under this component without keeping its world position.
    /// </summary>
    private AudioSource EnsureMusicSource()
    {
        EnsureAudioListener();
        if (musicSource != null)
        {
            return musicSource;
        }
        musicOwner = new GameObject("ArenaOriginalMusicV01");
        musicOwner.transform.SetParent(transform, false);
        musicSource = musicOwner.AddComponent<AudioSource>();
        musicSource.playOnAwake = false;
        return musicSource;
    }

    /// <summary>
    /// Mirrors EnsureMusicSource, so effects never share a voice with music.
    /// </summary>
    private AudioSource EnsureSoundSource()
    {
        EnsureAudioListener();
        if (soundSource != null)
        {
            return soundSource;
        }
        soundOwner = new GameObject("ArenaOriginalSoundV01");
        soundOwner.transform.SetParent(transform, false);
        soundSource = soundOwner.AddComponent<AudioSource>();
        soundSource.playOnAwake = false;
        return soundSource;
    }

    /// <summary>
    /// Reuses the cached listener, then any active listener in the scene (inactive ones are scanned
    /// but rejected by ListenerIsActive), and creates one only when none qualifies.
    /// </summary>
    private void EnsureAudioListener()
    {
        if (ListenerIsActive(outputListener))
        {
            return;
        }
        foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None))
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
    /// Returns a clip, or null with materializing set when the clip is still being produced.
    /// Otherwise it returns null after recording the resource as missing, logging an exception or
    /// an absent clip once per resource.
    /// </summary>
    private AudioClip? LoadClip(string resourceName, string diagnostic, out bool materializing)
    {
        materializing = false;
        if (missingClipResources.Contains(resourceName))
        {
            return null;
        }
        try
        {
            var clip = ArenaHydratedGameStartAssetsV01.LoadAudioClip(resourceName, out materializing);
            if (materializing)
            {
                return null;
            }
            if (clip != null)
            {
                return clip;
            }
        }
        catch (Exception error)
        {
            materializing = false;
            if (missingClipResources.Add(resourceName))
            {
                MissingSourceDiagnosticCount += 1;
                Debug.LogError(
                    $"ORIGINAL_AUDIO_MATERIALIZATION_FAILED_ONCE:{diagnostic}:{resourceName}:{error.GetType().Name}:{error.Message}");
            }
            return null;
        }
        // Recording the resource here makes later calls return at the early check, so the
        // unconditional count and log happen once per resource.
        missingClipResources.Add(resourceName);
        MissingSourceDiagnosticCount += 1;
        Debug.LogError($"ORIGINAL_AUDIO_CLIP_MISSING:{diagnostic}:{resourceName}");
        return null;
    }

    private void RequireRegistry()
    {
        if (registry is null)
        {
            throw new InvalidOperationException("ORIGINAL_AUDIO_REGISTRY_REQUIRED");
        }
    }

    /// <summary>
    /// Treats a destroyed or never-created source as not playing.
    /// </summary>
    private static bool SourceIsPlaying(AudioSource? source) => source != null && source.isPlaying;

    // Unity's isPlaying can transiently omit the end of a one-shot sample. The
    // bounded deadline plus requested clip length preserve one singleton
    // envelope without permitting producer overlap.
    private bool TransientSoundIsBusy()
        => SourceIsPlaying(soundSource) || Time.unscaledTimeAsDouble < transientSoundBusyUntil;

    /// <summary>
    /// A listener counts only when it exists, is enabled and its GameObject is active in the
    /// hierarchy.
    /// </summary>
    private static bool ListenerIsActive(AudioListener? listener) =>
        listener != null
        && listener.enabled
        && listener.gameObject.activeInHierarchy;
}
