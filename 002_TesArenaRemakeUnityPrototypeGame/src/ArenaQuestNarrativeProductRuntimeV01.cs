/*
 * Connects a quest registry and a speech registry to one bound game state. It dispatches quest
 * events into the quest runtime and plays queued cinematics one at a time, supplying frames,
 * subtitle pages and the matching audio request. The usual order is: construct eagerly or on
 * demand, Bind a game, Dispatch events, then each frame call TryBeginNextCinematic, ActiveFrameAt
 * and ActiveSubtitleAt, and finally TryCompleteActiveCinematic. TryTakeViewportText and
 * TryTakeStandaloneAudio drain text and audio requests that no pending cinematic claims. The
 * active-presentation fields are shared by these calls and are cleared on Bind, Unbind and
 * completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Keeps at most one active cinematic, tracked by the active fields below; every instance method
/// except the validators and configurators needs a bound game.
/// </summary>
public sealed class ArenaQuestNarrativeProductRuntimeV01
{
    public const string RegistryDirectoryName = "ArenaQuestNarrativeV01";
    public const string RegistryFileName = "ARENA_ORIGINAL_QUEST_NARRATIVE_REGISTRY_V01.json";
    public const string SpeechRegistryDirectoryName = "ArenaOriginalSpeechV01";
    public const string SpeechRegistryFileName = "ARENA_ORIGINAL_SPEECH_REGISTRY_V01.json";
    public const string UserSaveDirectoryName = "ArenaGameStartSavesV01";

    /// <summary>
    /// Set at construction by the public constructor, or filled on first access through the
    /// registry property when built by LoadOnDemand.
    /// </summary>
    private ArenaQuestRegistryV01 loadedRegistry;
    /// <summary>
    /// Null on the eager path; the lazy path needs it to produce the quest registry JSON.
    /// </summary>
    private readonly Func<string> registryJsonResolver;
    private readonly ArenaOriginalSpeechRegistryV01 speechRegistry;
    /// <summary>
    /// Lock object that keeps the lazy registry load to a single thread.
    /// </summary>
    private readonly object registrySync = new();
    private ArenaNewGameStateV01 game;
    private ArenaQuestCinematicRequestV01 activeCinematic;
    private ArenaCinematicDefinitionV01 activeDefinition;
    private ArenaQuestAudioRequestV01 activeAudio;
    private ArenaOriginalSpeechSectionDefinitionV01 activeSpeechSection;
    /// <summary>
    /// Pages and cue durations run in parallel: cue i says how long page i stays on screen, so both
    /// lists must have the same count.
    /// </summary>
    private IReadOnlyList<string> activeSubtitlePages = Array.Empty<string>();
    private IReadOnlyList<double> activeSubtitleCueDurations = Array.Empty<double>();
    /// <summary>
    /// The default paginator calls Paginate with its 210-character page limit.
    /// </summary>
    private Func<string, IReadOnlyList<string>> subtitlePaginator = text => Paginate(text);
    /// <summary>
    /// Optional. While it is null, subtitle timing uses the time since the current step began.
    /// </summary>
    private Func<(double ElapsedSeconds, bool Active)> speechPlaybackClock;
    /// <summary>
    /// Reset at every sequence step, so frame and subtitle time count from the start of that step.
    /// </summary>
    private double activeStartedAt;
    /// <summary>
    /// Indexes both the cinematic sequence and the request's SpeechSectionIds, which must hold one
    /// entry per step.
    /// </summary>
    private int activeSequenceIndex;

    /// <summary>
    /// Eager path: both registries must be non-null and pass Validate before the instance exists.
    /// </summary>
    public ArenaQuestNarrativeProductRuntimeV01(
        ArenaQuestRegistryV01 registry,
        ArenaOriginalSpeechRegistryV01 speechRegistry)
    {
        loadedRegistry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.speechRegistry = speechRegistry ?? throw new ArgumentNullException(nameof(speechRegistry));
        loadedRegistry.Validate();
        this.speechRegistry.Validate();
    }

    /// <summary>
    /// Lazy path: quest registry loading waits until first access, but the speech registry is still
    /// validated here.
    /// </summary>
    private ArenaQuestNarrativeProductRuntimeV01(
        Func<string> registryJsonResolver,
        ArenaOriginalSpeechRegistryV01 speechRegistry)
    {
        this.registryJsonResolver = registryJsonResolver ?? throw new ArgumentNullException(nameof(registryJsonResolver));
        this.speechRegistry = speechRegistry ?? throw new ArgumentNullException(nameof(speechRegistry));
        this.speechRegistry.Validate();
    }

    /// <summary>
    /// Double-checked lazy load. The first check avoids the lock once a registry is present. The
    /// second check, inside the lock, stops a thread that waited on the lock from loading the
    /// registry again.
    /// </summary>
    private ArenaQuestRegistryV01 registry
    {
        get
        {
            if (loadedRegistry != null)
            {
                return loadedRegistry;
            }

            lock (registrySync)
            {
                if (loadedRegistry != null)
                {
                    return loadedRegistry;
                }

                // A missing resolver, or a resolver that returns null, raises this error code.
                var json = registryJsonResolver?.Invoke()
                    ?? throw new InvalidOperationException("QUEST_NARRATIVE_LAZY_RESOLVER_MISSING");
                loadedRegistry = ArenaQuestRegistryLoaderV01.Load(json);
                loadedRegistry.Validate();
                return loadedRegistry;
            }
        }
    }
    public ArenaQuestRegistryV01 Registry => registry;
    public ArenaOriginalSpeechRegistryV01 SpeechRegistry => speechRegistry;
    public bool Bound => game != null;
    public bool CinematicActive => activeCinematic != null;
    public ArenaQuestCinematicRequestV01 ActiveCinematic => activeCinematic;
    public ArenaCinematicDefinitionV01 ActiveDefinition => activeDefinition;
    public ArenaQuestAudioRequestV01 ActiveAudio => activeAudio;
    public int ActiveSequenceIndex => activeSequenceIndex;
    public string ActiveSpeechSectionId => activeSpeechSection?.SectionId ?? "";
    public string ActiveSpeechSpeaker => activeSpeechSection?.Speaker ?? "";
    public string ActiveSpeechMusicSourceName => activeSpeechSection?.MusicSourceName ?? "";
    /// <summary>
    /// A new array is built on every read, so callers should cache it rather than read it per
    /// frame.
    /// </summary>
    public IReadOnlyList<string> ActiveSpeechClipNames =>
        activeSpeechSection?.Clips.Select(value => value.ClipName).ToArray() ?? Array.Empty<string>();
    public IReadOnlyList<double> ActiveSpeechClipDurations =>
        activeSpeechSection?.Clips.Select(value => value.DecodedDurationSeconds).ToArray()
        ?? Array.Empty<double>();
    public IReadOnlyList<string> ActiveSubtitlePages => activeSubtitlePages;
    public IReadOnlyList<double> ActiveSubtitleCueDurations => activeSubtitleCueDurations;
    /// <summary>
    /// The pending counts read zero while no game is bound, instead of throwing.
    /// </summary>
    public int PendingCinematicCount => StateOrNull?.Cinematics.Pending.Count ?? 0;
    public int PendingTextCount => StateOrNull?.PendingTextRequests.Count ?? 0;
    public int PendingAudioCount => StateOrNull?.PendingAudioRequests.Count ?? 0;

    private ArenaQuestRuntimeStateV01 StateOrNull => game?.Universal.Engines.QuestRuntime;

    /// <summary>
    /// Reads both JSON files synchronously from fixed subfolders of the given root. File and parse
    /// errors propagate to the caller.
    /// </summary>
    public static ArenaQuestNarrativeProductRuntimeV01 LoadCanonical(string streamingAssetsPath)
    {
        if (string.IsNullOrWhiteSpace(streamingAssetsPath))
        {
            throw new ArgumentException("StreamingAssets path is required.", nameof(streamingAssetsPath));
        }

        var questPath = Path.Combine(streamingAssetsPath, RegistryDirectoryName, RegistryFileName);
        var speechPath = Path.Combine(
            streamingAssetsPath,
            SpeechRegistryDirectoryName,
            SpeechRegistryFileName);
        return new ArenaQuestNarrativeProductRuntimeV01(
            ArenaQuestRegistryLoaderV01.Load(File.ReadAllText(questPath)),
            ArenaOriginalSpeechRegistryV01.Load(File.ReadAllText(speechPath)));
    }

    /// <summary>
    /// The speech sections are resolved by section id through the second resolver. The quest
    /// registry loads on first access.
    /// </summary>
    public static ArenaQuestNarrativeProductRuntimeV01 LoadOnDemand(
        Func<string> questRegistryJsonResolver,
        Func<string, string> speechSectionJsonResolver) =>
        new(
            questRegistryJsonResolver,
            ArenaOriginalSpeechRegistryV01.CreateOnDemand(speechSectionJsonResolver));

    /// <summary>
    /// Order matters: quest state is initialized against the registry (which may trigger the lazy
    /// load) before its shape is checked. The world map is then aligned to the quest reveals, and
    /// only after that is any presentation left from a previous game cleared.
    /// </summary>
    public void Bind(ArenaNewGameStateV01 state)
    {
        game = state ?? throw new ArgumentNullException(nameof(state));
        game.Universal.Engines.QuestRuntime.EnsureInitialized(registry);
        game.Universal.Engines.QuestRuntime.ValidatePersistenceShape();
        ProjectDurableWorldMapReveals(
            game.Universal.Engines.QuestRuntime,
            game.Universal.WorldMap,
            registry);
        ResetTransientPresentation();
    }

    /// <summary>
    /// After this call, any method that needs the game throws
    /// QUEST_PRODUCT_RUNTIME_GAME_STATE_REQUIRED.
    /// </summary>
    public void Unbind()
    {
        game = null;
        ResetTransientPresentation();
    }

    /// <summary>
    /// Replaces the default Paginate-based splitter. It is used on the next cinematic step, not on
    /// pages already built.
    /// </summary>
    public void ConfigureSubtitlePaginator(Func<string, IReadOnlyList<string>> paginator)
    {
        subtitlePaginator = paginator ?? throw new ArgumentNullException(nameof(paginator));
    }

    /// <summary>
    /// While the clock reports an active voice phase, subtitles follow its elapsed time instead of
    /// the time since the cinematic began.
    /// </summary>
    public void ConfigureSpeechPlaybackClock(Func<(double ElapsedSeconds, bool Active)> clock)
    {
        speechPlaybackClock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// Fills a missing EventId or TransactionId on the caller's event object, then hands the event
    /// to the quest runtime. RequireGame runs first, so an unbound runtime throws
    /// InvalidOperationException even when the event is null.
    /// </summary>
    public ArenaQuestTransactionResultV01 Dispatch(ArenaQuestEventV01 questEvent)
    {
        var current = RequireGame();
        var state = current.Universal.Engines.QuestRuntime;
        if (questEvent == null)
        {
            throw new ArgumentNullException(nameof(questEvent));
        }

        if (string.IsNullOrWhiteSpace(questEvent.EventId))
        {
            // For example, Kind CinematicCompleted becomes EVENT_CINEMATIC_COMPLETED.
            questEvent.EventId = "EVENT_" + ToUpperSnake(questEvent.Kind.ToString());
        }

        if (string.IsNullOrWhiteSpace(questEvent.TransactionId))
        {
            // With 4 completed transactions, the generated id is
            // ARENA-QUEST-TX-00000005-CinematicCompleted.
            questEvent.TransactionId = string.Format(
                "ARENA-QUEST-TX-{0:00000000}-{1}",
                state.CompletedTransactionIds.Count + 1,
                questEvent.Kind);
        }

        return ArenaQuestRuntimeV01.Handle(registry, state, current.Journal, questEvent);
    }

    /// <summary>
    /// Starts the first pending cinematic without removing it from the queue. It returns false
    /// while another cinematic is active or when nothing is pending. The audio request whose
    /// EventId matches the cinematic is handed back for the caller to start.
    /// </summary>
    public bool TryBeginNextCinematic(
        double realtimeSeconds,
        out ArenaQuestAudioRequestV01 audioRequest)
    {
        audioRequest = null;
        if (activeCinematic != null)
        {
            return false;
        }

        var state = RequireState();
        var request = state.Cinematics.Pending.FirstOrDefault();
        if (request == null)
        {
            return false;
        }

        // A request with an empty CinematicIds list is treated as a one-step sequence made of its
        // single CinematicId.
        IReadOnlyList<string> sequence = request.CinematicIds.Count == 0
            ? new[] { request.CinematicId }
            : request.CinematicIds;
        activeCinematic = request;
        activeAudio = state.PendingAudioRequests.FirstOrDefault(
            value => value.EventId == request.EventId);
        activeSequenceIndex = 0;
        ProjectActiveStep(state, sequence, realtimeSeconds);
        audioRequest = activeAudio;
        return true;
    }

    /// <summary>
    /// Advances when the current step has run its full duration, or when a skip is asked for and
    /// the request allows skipping. A non-final step moves to the next step and returns false. The
    /// final step commits a CinematicCompleted event and returns true with that result.
    /// </summary>
    public bool TryCompleteActiveCinematic(
        double realtimeSeconds,
        bool skipRequested,
        long worldMinutes,
        int displayLevel,
        out ArenaQuestTransactionResultV01 result)
    {
        result = null;
        if (activeCinematic == null || activeDefinition == null)
        {
            return false;
        }

        // For example, a step started at 10.0 with a 4.0-second duration is still running at 12.0
        // unless a permitted skip is requested.
        var elapsed = realtimeSeconds - activeStartedAt;
        if (elapsed < ActiveDurationSeconds && (!skipRequested || !activeCinematic.MaySkip))
        {
            return false;
        }

        IReadOnlyList<string> sequence = activeCinematic.CinematicIds.Count == 0
            ? new[] { activeCinematic.CinematicId }
            : activeCinematic.CinematicIds;
        // Each step is recorded as seen when it ends, including steps that were skipped.
        RequireState().Cinematics.SeenCinematicIds.Add(sequence[activeSequenceIndex]);
        if (activeSequenceIndex + 1 < sequence.Count)
        {
            activeSequenceIndex += 1;
            ProjectActiveStep(RequireState(), sequence, realtimeSeconds);
            return false;
        }

        // StageId carries the cinematic's EventId, and time and level are clamped to zero or more
        // before dispatch.
        var completedCinematicEvent = new ArenaQuestEventV01
        {
            Kind = ArenaQuestEventKindV01.CinematicCompleted,
            StageId = activeCinematic.EventId,
            WorldMinutes = Math.Max(0, worldMinutes),
            DisplayLevel = Math.Max(0, displayLevel)
        };
        result = Dispatch(completedCinematicEvent);
        // A rejected completion throws before the reset, so the cinematic stays active.
        if (!result.Committed)
        {
            throw new InvalidOperationException(
                "QUEST_CINEMATIC_COMPLETION_FAILED:" + result.Code);
        }

        ResetTransientPresentation();
        return true;
    }

    /// <summary>
    /// The frame is floor(elapsed × 1000 / delay). With a 100 ms delay and 2.35 s elapsed, that is
    /// frame 23. For a 20-frame film, a silent step holds the last frame (19), while a voiced step
    /// loops the film (23 % 20 = 3) until the speech ends.
    /// </summary>
    public int ActiveFrameAt(double realtimeSeconds)
    {
        if (activeDefinition == null)
        {
            return 0;
        }

        var elapsed = Math.Max(0.0, realtimeSeconds - activeStartedAt);
        var frame = (int)Math.Floor(
            elapsed * 1000.0 / activeDefinition.SourceFrameDelayMilliseconds);
        return activeSpeechSection == null
            ? Math.Clamp(frame, 0, activeDefinition.DecodedFrameCount - 1)
            : frame % activeDefinition.DecodedFrameCount;
    }

    /// <summary>
    /// Returns the page for the current cue, or an empty string when no step is active or no pages
    /// exist.
    /// </summary>
    public string ActiveSubtitleAt(double realtimeSeconds)
    {
        if (activeDefinition == null || activeSubtitlePages.Count == 0)
        {
            return "";
        }

        // A page count that differs from the cue count means the cue binding is broken, so this
        // throws instead of guessing an index.
        if (activeSubtitleCueDurations.Count != activeSubtitlePages.Count)
        {
            throw new InvalidDataException("ORIGINAL_SPEECH_SUBTITLE_CUE_BINDING_MISSING");
        }

        // The voice clock counts only while it reports Active; otherwise time comes from the step
        // start, clamped at zero.
        var clock = speechPlaybackClock?.Invoke();
        var elapsed = clock is { Active: true } playback
            ? Math.Max(0.0, playback.ElapsedSeconds)
            : Math.Max(0.0, realtimeSeconds - activeStartedAt);
        var cueIndex = ArenaOriginalSpeechSectionDefinitionV01.CueIndexAt(
            activeSubtitleCueDurations,
            elapsed);
        return activeSubtitlePages[cueIndex];
    }

    /// <summary>
    /// A step lasts as long as the longer of its film and its speech. For example, 20 frames at 100
    /// ms give 2.0 s, and a 5.5 s speech section stretches the step to 5.5 s.
    /// </summary>
    public double ActiveDurationSeconds
    {
        get
        {
            if (activeDefinition == null)
            {
                return 0.0;
            }

            return Math.Max(
                activeDefinition.DecodedFrameCount * activeDefinition.SourceFrameDelayMilliseconds / 1000.0,
                activeSpeechSection?.DecodedDurationSeconds ?? 0.0);
        }
    }
    /// <summary>
    /// Gives the film source name without its extension, the same key used by the frame validator.
    /// </summary>
    public string ActiveSourceName => activeDefinition == null ? "" :
        Path.GetFileNameWithoutExtension(activeDefinition.SourceName);

    /// <summary>
    /// Text sections named by any pending cinematic are left in the queue, because they are shown
    /// as cinematic subtitles. The first other request is returned only if CompleteText accepts its
    /// EventId, and it comes back as a copy with player tokens resolved.
    /// </summary>
    public bool TryTakeViewportText(out ArenaQuestTextRequestV01 request)
    {
        request = null;
        var state = RequireState();
        var cinematicSections = state.Cinematics.Pending
            .SelectMany(value => value.SpeechSectionIds.Append(value.TextSectionId))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);
        var pending = state.PendingTextRequests.FirstOrDefault(
            value => !cinematicSections.Contains(value.SectionId));
        if (pending == null
            || !ArenaQuestRuntimeV01.CompleteText(state, pending.EventId))
        {
            return false;
        }

        request = new ArenaQuestTextRequestV01
        {
            EventId = pending.EventId,
            SectionId = pending.SectionId,
            Text = ResolvePlayerTokens(pending.Text, RequireGame().CharacterName),
            PresentationOwner = pending.PresentationOwner,
            OneTime = pending.OneTime
        };
        return true;
    }

    /// <summary>
    /// Audio tied to a pending cinematic's EventId is skipped here, because TryBeginNextCinematic
    /// hands it out. The pending object is returned as is, not copied, once CompleteAudio accepts
    /// it.
    /// </summary>
    public bool TryTakeStandaloneAudio(out ArenaQuestAudioRequestV01 request)
    {
        request = null;
        var state = RequireState();
        var cinematicEvents = state.Cinematics.Pending
            .Select(value => value.EventId)
            .ToHashSet(StringComparer.Ordinal);
        var pending = state.PendingAudioRequests.FirstOrDefault(
            value => !cinematicEvents.Contains(value.EventId));
        if (pending == null
            || !ArenaQuestRuntimeV01.CompleteAudio(state, pending.EventId))
        {
            return false;
        }

        request = pending;
        return true;
    }

    /// <summary>
    /// The callback receives the extension-free source name. The first cinematic whose imported
    /// frame count differs throws, with the expected count before the actual count in the message.
    /// </summary>
    public void ValidateImportedCinematicFrames(Func<string, int> frameCount)
    {
        if (frameCount == null)
        {
            throw new ArgumentNullException(nameof(frameCount));
        }

        foreach (var definition in registry.Cinematics)
        {
            var source = Path.GetFileNameWithoutExtension(definition.SourceName);
            var actual = frameCount(source);
            if (actual != definition.DecodedFrameCount)
            {
                throw new InvalidDataException(string.Format(
                    "QUEST_CINEMATIC_FRAME_COUNT_MISMATCH:{0}:{1}:{2}",
                    source,
                    definition.DecodedFrameCount,
                    actual));
            }
        }
    }

    /// <summary>
    /// Checks every clip of every listed speech section and throws on the first resource the
    /// callback reports as absent.
    /// </summary>
    public void ValidateImportedSpeechResources(Func<string, bool> resourceExists)
    {
        if (resourceExists == null)
        {
            throw new ArgumentNullException(nameof(resourceExists));
        }

        foreach (var clip in speechRegistry.Sections.SelectMany(value => value.Clips))
        {
            if (!resourceExists(clip.ResourceName))
            {
                throw new InvalidDataException(
                    "ORIGINAL_SPEECH_RESOURCE_MISSING:" + clip.ResourceName);
            }
        }
    }

    /// <summary>
    /// Save slots live under the per-user persistent data root, never inside packaged assets.
    /// </summary>
    public static string UserSaveRoot(string persistentDataPath)
    {
        if (string.IsNullOrWhiteSpace(persistentDataPath))
        {
            throw new ArgumentException(
                "OS-user persistent data path is required.",
                nameof(persistentDataPath));
        }

        return Path.Combine(persistentDataPath, UserSaveDirectoryName);
    }

    /// <summary>
    /// When a registry is given, main-stage support and main locations that the quest state has not
    /// revealed are first removed from the map, so the map cannot show them ahead of quest
    /// progress. The quest reveals, minus blank ids, are then merged in. The return value counts
    /// only entries added by that merge. For example, map {A,B} with B as an unrevealed stage
    /// location and quest reveals {A,C} gives {A,C} and returns 1.
    /// </summary>
    public static int ProjectDurableWorldMapReveals(
        ArenaQuestRuntimeStateV01 questState,
        ArenaWorldMapRuntimeStateV01 worldMap,
        ArenaQuestRegistryV01 registry = null)
    {
        if (questState == null)
        {
            throw new ArgumentNullException(nameof(questState));
        }

        if (worldMap == null)
        {
            throw new ArgumentNullException(nameof(worldMap));
        }

        if (registry != null)
        {
            foreach (var locationId in registry.MainStages.SelectMany(
                stage => new[] { stage.SupportLocationId, stage.MainLocationId }))
            {
                if (!questState.RevealedLocationIds.Contains(locationId))
                {
                    worldMap.RevealedLocationIds.Remove(locationId);
                }
            }
        }

        var before = worldMap.RevealedLocationIds.Count;
        worldMap.RevealedLocationIds.UnionWith(
            questState.RevealedLocationIds.Where(value => !string.IsNullOrWhiteSpace(value)));
        return worldMap.RevealedLocationIds.Count - before;
    }

    /// <summary>
    /// True only for a committed result with this exact code, compared case-sensitively.
    /// </summary>
    public static bool IsForcedJagarTravelQueued(ArenaQuestTransactionResultV01 result) =>
        result?.Committed == true
        && string.Equals(
            result.Code,
            "JAGAR_ENCOUNTER_FORCED_PLAYBACK_QUEUED",
            StringComparison.Ordinal);

    public static bool IsForcedJagarTravelCompleted(ArenaQuestTransactionResultV01 result) =>
        result?.Committed == true
        && string.Equals(
            result.Code,
            "JAGAR_ENCOUNTER_COMMITTED_AFTER_PLAYBACK",
            StringComparison.Ordinal);

    /// <summary>
    /// Backslashes become slashes and leading slashes are dropped before matching. A path is
    /// flagged when any segment equals the save directory name (ignoring case), or the file name
    /// has a save-slot prefix, a review-save suffix, or a .sav or .save extension. Blank input
    /// returns false.
    /// </summary>
    public static bool IsForbiddenPackagedSavePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var fileName = Path.GetFileName(normalized);
        var extension = Path.GetExtension(fileName);
        return normalized.Split('/').Any(value => value.Equals(
                UserSaveDirectoryName,
                StringComparison.OrdinalIgnoreCase))
            || fileName.StartsWith(
                "arena-game-start-save-slot-",
                StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(
                ".review-save.json",
                StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".sav", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".save", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps each known quest audio event to its XMI music source. Any other id throws with the id
    /// in the message.
    /// </summary>
    public static string OriginalAudioSourceFor(string audioEventId) => audioEventId switch
    {
        "ARENA-AUDIO-QUEST-CREDITS" => "CREDITS.XMI",
        "ARENA-AUDIO-QUEST-EVIL" => "EVIL.XMI",
        "ARENA-AUDIO-QUEST-EVIL-INTRO" => "EVLINTRO.XMI",
        "ARENA-AUDIO-QUEST-VISION" => "VISION.XMI",
        "ARENA-AUDIO-QUEST-WINGAME" => "WINGAME.XMI",
        _ => throw new InvalidDataException("QUEST_AUDIO_EVENT_UNBOUND:" + audioEventId)
    };

    /// <summary>
    /// Greedy word wrap. Line breaks become spaces and runs of spaces collapse. With a limit of 32,
    /// words of length 20, 10 and 5 give a 31-character page and a 5-character page. A single word
    /// longer than the limit gets its own page and is not split.
    /// </summary>
    public static IReadOnlyList<string> Paginate(
        string text,
        int maximumCharacters = 210)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // The size check runs after the blank check, so blank text with a small limit still
        // returns no pages.
        if (maximumCharacters < 32)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumCharacters));
        }

        var pages = new List<string>();
        var words = text
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        var current = new List<string>();
        var currentLength = 0;
        foreach (var word in words)
        {
            // Each word after the first on a page also costs one joining space.
            var separator = current.Count == 0 ? 0 : 1;
            var nextLength = word.Length + separator;
            if (current.Count > 0 && currentLength + nextLength > maximumCharacters)
            {
                pages.Add(string.Join(" ", current));
                current.Clear();
                currentLength = 0;
                // The word that opens a new page carries no separator, so its length alone is
                // counted.
                nextLength = word.Length;
            }

            current.Add(word);
            currentLength += nextLength;
        }

        if (current.Count > 0)
        {
            pages.Add(string.Join(" ", current));
        }

        return pages;
    }

    /// <summary>
    /// A blank name falls back to Champion. %pcn becomes the full trimmed name and %pcf its first
    /// space-separated word, so a name "A B" turns %pcf into A. Null text yields an empty string.
    /// </summary>
    public static string ResolvePlayerTokens(
        string text,
        string playerFullName)
    {
        var fullName = string.IsNullOrWhiteSpace(playerFullName)
            ? "Champion"
            : playerFullName.Trim();
        var firstName = fullName.Split(
            ' ',
            2,
            StringSplitOptions.RemoveEmptyEntries)[0];
        return (text ?? "")
            .Replace("%pcn", fullName, StringComparison.Ordinal)
            .Replace("%pcf", firstName, StringComparison.Ordinal);
    }

    private ArenaNewGameStateV01 RequireGame() =>
        game ?? throw new InvalidOperationException("QUEST_PRODUCT_RUNTIME_GAME_STATE_REQUIRED");

    private ArenaQuestRuntimeStateV01 RequireState() =>
        RequireGame().Universal.Engines.QuestRuntime;

    /// <summary>
    /// Builds the presentation for the current step. It finds the film definition and the optional
    /// speech section, and checks that the speech was recorded for this film. It pairs the speech
    /// with its pending text request by normalized section id, paginates the resolved text, and
    /// sizes the cue durations to the page count. A voiced step missing its film match, text or
    /// pages throws InvalidDataException.
    /// </summary>
    private void ProjectActiveStep(
        ArenaQuestRuntimeStateV01 state,
        IReadOnlyList<string> sequence,
        double realtimeSeconds)
    {
        activeDefinition = registry.Cinematic(sequence[activeSequenceIndex]);
        var speechId = activeCinematic.SpeechSectionIds[activeSequenceIndex];
        activeSpeechSection = string.IsNullOrWhiteSpace(speechId)
            ? null
            : speechRegistry.Section(speechId);
        if (activeSpeechSection != null
            && !string.Equals(
                Path.GetFileNameWithoutExtension(activeDefinition.SourceName),
                activeSpeechSection.FilmSourceName,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "ORIGINAL_SPEECH_FILM_BINDING_MISMATCH:"
                + activeSpeechSection.SectionId
                + ":"
                + activeDefinition.SourceName);
        }

        var text = activeSpeechSection == null
            ? null
            : state.PendingTextRequests.FirstOrDefault(value =>
                ArenaOriginalSpeechRegistryV01.NormalizeSectionId(value.SectionId)
                == activeSpeechSection.SectionId);
        if (activeSpeechSection != null && text == null)
        {
            throw new InvalidDataException(
                "ORIGINAL_SPEECH_TEXT_REQUEST_MISSING:"
                + activeSpeechSection.SectionId);
        }

        // A silent step paginates an empty string, which gives no pages with the default
        // paginator, so no subtitle shows.
        activeSubtitlePages = subtitlePaginator(
            ResolvePlayerTokens(text?.Text ?? "", RequireGame().CharacterName));
        if (activeSpeechSection != null && activeSubtitlePages.Count == 0)
        {
            throw new InvalidDataException(
                "ORIGINAL_SPEECH_SUBTITLE_PAGES_MISSING:"
                + activeSpeechSection.SectionId);
        }

        activeSubtitleCueDurations = activeSpeechSection == null
            ? Array.Empty<double>()
            : activeSpeechSection.ResolveSubtitleCueDurations(
                activeSubtitlePages.Count);
        // Restarting the clock here makes frames, subtitles and duration checks count from this
        // step, not from the start of the whole sequence.
        activeStartedAt = realtimeSeconds;
    }

    /// <summary>
    /// Returns every active field to its idle value, so CinematicActive becomes false.
    /// </summary>
    private void ResetTransientPresentation()
    {
        activeCinematic = null;
        activeDefinition = null;
        activeAudio = null;
        activeSubtitlePages = Array.Empty<string>();
        activeSubtitleCueDurations = Array.Empty<double>();
        activeSpeechSection = null;
        activeStartedAt = 0.0;
        activeSequenceIndex = 0;
    }

    /// <summary>
    /// Inserts an underscore before each capital after the first character, then upper-cases the
    /// result, so CinematicCompleted becomes CINEMATIC_COMPLETED.
    /// </summary>
    private static string ToUpperSnake(string value) =>
        string.Concat(value.Select((character, index) =>
            char.IsUpper(character) && index > 0
                ? "_" + character
                : character.ToString())).ToUpperInvariant();
}
