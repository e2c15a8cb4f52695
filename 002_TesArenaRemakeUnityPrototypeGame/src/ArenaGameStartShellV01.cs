/*
 * Holds the state and read-only view of a Unity MonoBehaviour that runs the game-start shell and
 * also serves as both the map-transition and the wilderness-gate activation sink. Scene references
 * come in through public fields. Private fields hold state for character creation, saves, launcher
 * options, input rebinding, service menus, the automap, narrative voice scheduling and wilderness
 * streaming. The public properties mostly pass through these fields or members such as session,
 * raceFlow and settings, giving diagnostic counts, generation ids and status strings. A few
 * properties combine several flags into one answer, such as whether the modern cursor is active or
 * the launcher can play.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Original source startup, creation, save, reviewed narrative travel, reviewed travel terrain,
    /// and classic dialog presentation layered over the supplied Unity gameplay systems.
    /// </summary>
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01
        , IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Unity serializes public fields on a MonoBehaviour, so these controller and loader
        /// references can be assigned in the Inspector rather than found at runtime.
        /// </summary>
        public ArenaStartingDungeonPlayableController PlayableController;
        public DevRoomOperatorController OperatorController;
        public ArenaProductionMapLoaderV01 MapLoader;
        public bool ReviewGuideAvailable;
        /// <summary>
        /// The initial screen is SourceIntroduction, which is not one of the screens
        /// LauncherVisible accepts. At this value the launcher therefore counts as visible only
        /// while in-game settings are open.
        /// </summary>
        public ArenaGameStartScreenV01 ScreenState = ArenaGameStartScreenV01.SourceIntroduction;

        private ArenaGlobalRpgRegistryV01 registry;
        private ArenaItemCatalogV01 itemCatalog;
        private ArenaStartingLoadoutRegistryV01 loadouts;
        private ArenaCharacterCreationDraftV01 draft;
        private ArenaNewGameStateV01 game;
        private long messageEventSequence;
        private long statusTransactionSequence;
        private int hudMessageScrollOffset;
        private int quizIndex;
        private int questionnaireScrollLine;
        private int selectedSpellIndex;
        /// <summary>
        /// A nullable byte keeps "no spell" separate from spell id 0, which a plain byte could not
        /// express.
        /// </summary>
        private byte? inspectedSpellId;
        private int inspectedSpellPage;
        /// <summary>
        /// Nullable for the same reason as inspectedSpellId: null means no delete is pending, while
        /// 0 stays a valid id.
        /// </summary>
        private byte? pendingSpellDeleteId;
        private bool pendingSpellDeleteForPurchase;
        private bool spellDeleteAccepted;
        private bool choosingSpellReplacement;
        private int selectedSpellReplacement;
        private byte? acceptedSpellReplacementId;
        private int selectedSaveSlot;
        private bool dosImportMenuVisible;
        private int selectedDosImportSlot;
        private int selectedInventoryRow;
        private int selectedRestOption;
        private bool restDurationEntryActive;
        private float restElapsedMessageExpiresAt;
        private ArenaRestCampSequenceV01 activeRestSequence;
        private int restPresentationCycle;
        private float restNextPresentationAt;
        private int journalPageIndex;
        private float introStarted;
        private float stateEntered;
        private int directClassFirstVisible;
        private int activeAttributeIndex;
        /// <summary>
        /// Starts at Vector2.zero, so any scroll view fed from this field begins at its top-left.
        /// </summary>
        private Vector2 scroll = Vector2.zero;
        private int holidayNoticeRenderedFrames;
        /// <summary>
        /// Starts at None, meaning no world-map button is selected.
        /// </summary>
        private ArenaSourceWorldMapButtonV01 selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
        private bool inGameSettingsOpen;
        private bool launcherOriginalOptionsView;
        private ArenaLauncherPageV01 launcherPage;
        private ArenaLauncherInstallValidationV01 launcherInstallValidation;
        /// <summary>
        /// Defaults the launcher display mode to windowed borderless until another mode is chosen.
        /// </summary>
        private ArenaLauncherDisplayModeV01 launcherDisplayMode = ArenaLauncherDisplayModeV01.WindowedBorderless;
        private bool launcherVSync;
        private int launcherResolutionPage;
        private int launcherBindingScrollOffset;
        private ArenaInputBindingSlotV01 launcherBindingSlot;
        private bool launcherPathEditing;
        private bool overwritePending;
        private bool deleteSavePending;
        private bool deleteSaveRejected;
        private bool mainMenuLoadVisible;
        private bool classicGestureActive;
        private Vector2 classicGestureLastPosition;
        private bool interactionCursorEnabled;
        private ArenaNewGameStateV01 interactionCursorGame;
        private bool controllerVirtualPointerInitialized;
        private bool controllerVirtualPointerActive;
        private Vector3 controllerPhysicalPointerLastPosition;
        private bool controllerPhysicalPointerInitialized;
        private bool controllerTextEntryInitiatedByController;
        private bool lastTextEntryInputWasController;
        private int controllerTextEntrySelection;
        private bool settingsReturnToGameplay;
        /// <summary>
        /// Nullable so that "not rebinding" is distinct from every real intent value.
        /// </summary>
        private ArenaInputIntentV01? rebindingIntent;
        private ArenaInputBindingSlotV01 rebindingSlot;
        private int rebindingStartedFrame;
        private bool rebindingWaitForRelease;
        private bool rebindingFinishWaitForRelease;
        /// <summary>
        /// Nullable in the same way as rebindingIntent; null means no binding conflict is waiting.
        /// </summary>
        private ArenaInputIntentV01? pendingConflictIntent;
        private ArenaInputBindingSlotV01 pendingConflictSlot;

        private ArenaRpgRngV01 characterCreationSessionRng;
        private long attributeTraceTransactionSequence;
        private ArenaGameStartGameplayAdapterV06 gameplayAdapter;
        private long activeSessionId;
        private long activeCharacterId;
        private long mapLoadGeneration;
        private bool transitionInProgress;
        /// <summary>
        /// Starts as a shared empty array rather than null, so a read before any travel sees zero
        /// messages instead of a null reference.
        /// </summary>
        private IReadOnlyList<string> pendingTravelArrivalMessages = Array.Empty<string>();
        private long acceptedTransitionSequence;
        /// <summary>
        /// The service menu stage starts at LegacyAll.
        /// </summary>
        private ArenaSourceServiceMenuStageV01 activeServiceMenuStage = ArenaSourceServiceMenuStageV01.LegacyAll;
        private bool sourceServiceFrameUsesGameplayOverlay;
        private ArenaServiceMenuEntryV01 activeServiceNegotiationEntry;
        private ArenaServiceMenuEntryV01 pendingInnDurationEntry;
        private ArenaCommerceNegotiationSessionV01 activeServiceNegotiation;
        private bool activeServiceNegotiationChoiceOpen;
        private int activeServiceNegotiationChoice;
        private ArenaServiceMenuEntryV01 pendingServicePurchaseEntry;
        private uint? pendingServicePurchasePrice;
        private ArenaCustomSpellSpecificationV01 activeSpellmakerDraft;
        private bool spellmakerNameEntryActive;
        private bool spellmakerEditorOpen;
        private bool spellmakerResetRequested;
        private bool spellmakerResetAccepted;
        private int selectedSpellmakerControl;

        private float damagePresentationUntil;
        private int damagePresentationSequence;
        private bool damageCameraActive;
        private Camera pointScaledWorldCamera;
        private ArenaPointScaledWorldPresentationV01 pointScaledWorldPresentation;
        private ArenaNewGameStateV01 damageObservedGame;
        private int damageObservedHealth;
        private ArenaAutomapPackageV02 currentAutomapPackage;
        private ArenaAutomapProjectionV02 currentAutomapProjection;
        private ArenaNormalizedMapPackage automapProjectionSource;
        private ArenaPersistentMapStateV01 automapProjectionState;
        private ArenaAutomapPackageV02 automapProjectionPackage;
        private ArenaNewGameStateV01 enhancedHudGame;
        private int enhancedHudTab;
        private float enhancedHudRefreshAt;
        private ArenaAutomapProjectionV02 enhancedHudMap;
        private ArenaNormalizedMapPackage enhancedHudMapSource;
        private ArenaPersistentMapStateV01 enhancedHudMapState;
        private ArenaAutomapPackageV02 enhancedHudMapPackage;
        private int enhancedHudMapRadius;
        private float enhancedHudMapRefreshAt;
        private Vector2Int? automapZoomAnchor;
        private Vector2Int? automapDragStart;
        private Vector2 automapDragStartMouse;
        private Vector2 automapDragStartPan;
        private Vector2 automapDragCellsPerPixel;
        private bool automapDragMoved;
        private bool automapAnnotationEntryActive;
        private int automapAnnotationScrollOffset;
        private ArenaQuestStageDefinitionV01 activeStoryLocationIntro;
        private bool raceConfirmationPending;
        private bool raceDescriptionPending;
        private float attributePressedUntil;
        private float pausePressedUntil;
        private float deathStarted;
        private bool deathReturningToMenu;

        private bool classicDialogClosing;
        private float classicDialogCloseStarted;
        /// <summary>
        /// Defaults to ClimateStage until a different pending state is stored.
        /// </summary>
        private ArenaGameStartScreenV01 pendingClassicState = ArenaGameStartScreenV01.ClimateStage;

        private GUIStyle titleStyle;
        private GUIStyle headingStyle;
        private GUIStyle wrapStyle;
        private ArenaClassicGameStartRendererV01 vanilla;
        private ArenaDirectCinematicSequenceOwnerV07 directCinematicOwner;
        private ArenaDirectCinematicStartupSegmentV07 directStartupSegment;
        private ArenaDirectCinematicNewGameSegmentV07 directNewGameSegment;
        private Texture2D directCinematicStill;
        private ArenaApplicationStartupStillV07? directStartupStillIdentity;
        private bool directVisionVoiceScheduled;
        private bool directCinematicFailureReported;
        /// <summary>
        /// At most two voice requests are allowed ahead, judging by the constant alone.
        /// </summary>
        private const int SourceVoiceLookaheadLimit = 2;
        /// <summary>
        /// Times here are in seconds, so 0.05 is a 50 ms lead and 0.5 is a half-second window.
        /// </summary>
        private const double SourceVoiceScheduleLeadSeconds = 0.05;
        private const double SourceVoiceSuccessorPublishWindowSeconds = 0.5;
        private const double SourceVoiceDurationToleranceSeconds = 0.05;
        private CancellationTokenSource riaVoiceCancellation;
        /// <summary>
        /// This delegate takes a string and a cancellation token and returns a task that yields a
        /// speech clip product. Its signature matches an asynchronous, cancellable request.
        /// </summary>
        private Func<string, CancellationToken, Task<ArenaNarrativeSpeechClipProductV01>>
            sourceVoiceRequestOverride;
        private long riaVoiceGeneration;
        /// <summary>
        /// Both the current phase and the phase saved before a pause start at Idle.
        /// </summary>
        private SourceVoicePhase riaVoicePhase = SourceVoicePhase.Idle;
        private SourceVoicePhase riaVoicePhaseBeforePause = SourceVoicePhase.Idle;
        private int riaVoiceNextRequestIndex;
        private int riaVoiceNextScheduleIndex;
        private double riaVoiceCompletedDuration;
        private double riaVoiceScheduledStartDsp;
        private Action<long> riaVoiceFirstScheduled;
        private bool riaVoiceApplicationPaused;
        private SourceVoicePublication riaVoiceActivePublication;
        private SourceVoicePublication riaVoiceSuccessorPublication;
        private ArenaOriginalTravelTerrainV01 travelTerrain;
        private long pendingLevelUpFanfareSessionId;
        private double pendingLevelUpFanfareRetryAt;
        /// <summary>
        /// Upper limit on cached wilderness windows; WildernessCachedWindowCount reports the
        /// current count.
        /// </summary>
        private const int WildernessWindowCacheLimit = 6;
        /// <summary>
        /// A radius of 2 covers a square of 2*2+1 = 5 cells per side, which is the 5x5 area named
        /// below.
        /// </summary>
        public const int WildernessOmnidirectionalPreloadRadius = 2;
        public const int WildernessImmediateRuntimePreparedRadius = 1;
        public const int WildernessRuntimePreparedCacheLimit = 1;
        // One complete census step strictly outside the reviewed 5x5 radius.
        public const int WildernessPredictivePreparedDepth = WildernessOmnidirectionalPreloadRadius + 2;
        public const int WildernessRuntimePreparationBatchSize = 16;
        /// <summary>
        /// The budget is in milliseconds, so 2.0 means two milliseconds of work.
        /// </summary>
        public const double WildernessRuntimePreparationBudgetMilliseconds = 2.0;
        /// <summary>
        /// The lead distance is in arena units, the same unit as the 64-unit seam arrival inset.
        /// </summary>
        private const int WildernessRuntimePreparationLeadArenaUnits = 4096;
        public const int WildernessSeamArrivalInsetArenaUnits = 64;
        private const int WildernessPrewarmQueueLimit = 8;
        /// <summary>
        /// A field initializer runs when the component object is constructed, so the authority is
        /// captured before any Unity message such as Awake runs.
        /// </summary>
        private WildernessWindowCompileAuthority wildernessCompileAuthority =
            WildernessWindowCompileAuthority.Capture();
        private WildernessWindowPrewarmRequest activeWildernessPrewarmRequest;
        private Task<ArenaWildernessRuntimeWindowV01> activeWildernessPrewarmTask;
        private Task<ArenaWildernessStreamingSourceV02> wildernessStreamingSourceTask;
        private Task wildernessPresentationPrewarmTask;
        private bool wildernessPresentationPrewarmObserved;
        private ArenaWildernessStreamingSourceV02 wildernessStreamingSource;
        private ArenaWildernessStreamingRuntimeV02 wildernessStreamingRuntime;
        private long wildernessStreamingSourceGeneration;
        private long wildernessPrewarmGeneration;
        private int wildernessPrewarmCompletedCount;
        private int wildernessPrewarmFailureCount;
        private IEnumerator activeWildernessRuntimePreparation;
        private ArenaPreparedProductionMapUnityV01 activeWildernessRuntimePreparedResult;
        private ArenaWorldMapSourceCatalogV01 artifactDungeonSourceCatalog;
        private ArenaProceduralDungeonLocationBindingRegistryV01 artifactDungeonBindings;
        /// <summary>
        /// Both heading fields start at int.MinValue rather than 0, so an actual heading of 0
        /// cannot be mistaken for a stored one.
        /// </summary>
        private int cachedWildernessRuntimeSelectionHeadingX = int.MinValue;
        private int cachedWildernessRuntimeSelectionHeadingY = int.MinValue;
        private ArenaPoint2 wildernessTraversalSamplePoint;
        private bool wildernessTraversalSamplePointValid;
        private ArenaWildernessGateRuntimeV01 pendingSettlementGate;
        private Collider pendingSettlementGateEntrant;
        private long pendingSettlementGateSessionId;
        private long pendingSettlementGateCharacterId;
        private ArenaDescriptiveTextRegistryV01 descriptiveTextRegistry;
        private ArenaQuestNarrativeProductRuntimeV01 questNarrative;
        /// <summary>
        /// Gives callers read access to the narrative runtime without letting them replace it.
        /// </summary>
        public ArenaQuestNarrativeProductRuntimeV01 QuestNarrativeRuntime => questNarrative;
        private ArenaQuestDialogueRequestV01 activeQuestDialogue;
        private int sourceDialoguePage;
        private bool sourceQuestDialogueChoicesVisible;
        private float sourceDialoguePresentationStarted;
        private float activeDescriptiveTextExpiresAt;
        private ArenaDescriptiveTextEntryV01 activeDescriptiveRiddle;
        private bool descriptiveRiddleCorrect;
        private ArenaOriginalAudioProductRuntimeV01 originalAudio;
        private bool originalAudioContextHostile;
        private ArenaNewGameStateV01 originalAudioCombatGame;
        private float originalAudioCombatHoldUntil;
        private ArenaWorldClockProjectionV02 originalAudioClockProjection;
        private bool originalAudioPlayerWasWet;
        private bool originalAudioWetStateInitialized;
        private ArenaAtlasReviewControllerV01 atlasReview;
        private bool atlasReviewInterfaceOpen;
        private const string MainQuestEndingReturnTransitionId = "ARENA-MAIN-QUEST-ENDING-RETURN-V01";
        private ArenaNewGameStateV01 failedMainQuestEndingReturn;
        private bool keyboardRaceSelection;
        private Vector3 keyboardRaceMouseOrigin;
        /// <summary>
        /// These flags are static, so every instance of this component shares them and their values
        /// last across scene reloads within the same process.
        /// </summary>
        private static bool linuxLeftTriggerTouched;
        private static bool linuxRightTriggerTouched;

        private const string MusicVolumePreference = "TES_ARENA_MUSIC_VOLUME_V01";
        private const string EffectsVolumePreference = "TES_ARENA_SOUND_VOLUME_V01";
        private const string FootstepsVolumePreference = "TES_ARENA_FOOTSTEPS_VOLUME_V01";
        /// <summary>
        /// One launcher page shows up to 12 resolution rows. For example, 30 resolutions would fill
        /// pages of 12, 12 and 6.
        /// </summary>
        public const int LauncherResolutionRowsPerPage = 12;
        /// <summary>
        /// One launcher page shows up to six binding rows.
        /// </summary>
        public const int LauncherBindingRowsPerPage = 6;
        public const string ControllerLookHorizontalAxis = "Arena Right Stick X";
        public const string ControllerLookVerticalAxis = "Arena Right Stick Y";
        public const string ControllerTriggerAxis = "Arena Trigger Axis";
        public const string ControllerDPadHorizontalAxis = "Arena DPad X";
        public const string ControllerDPadVerticalAxis = "Arena DPad Y";
        public const string ControllerMoveHorizontalAxis = "Arena Left Stick X";
        public const string ControllerMoveVerticalAxis = "Arena Left Stick Y";
        /// <summary>
        /// Ticks per second of the timer rate, as a double, so 20 ticks last about 20 / 18.2065 ≈
        /// 1.0985 seconds.
        /// </summary>
        public const double SourcePitTimerTicksPerSecond = 18.2065;
        /// <summary>
        /// Rest presentation constants: 20 ticks per cycle, three cycles per in-game hour, and a
        /// cycle length of 0.0625 seconds. The last is kept separately from the tick rate above.
        /// </summary>
        public const int SourceRestPresentationTicksPerCycle = 20;
        public const int SourceRestPresentationCyclesPerHour = 3;
        public const float SourceRestPresentationCycleSeconds = 0.0625f;
        public const string RuntimeId = "ARENA-GAME-START-SHELL-V01";
        public const string LaterDungeonDeathText = "You were a fool to confront me, and now have paid the ultimate price. Even now my servants go to fetch your mortal husk. You will serve me well through my years as Emperor, once I have made you undead. Perhaps I will even let you retain some of your memories, so that the price of your failure has meaning to you....";

        private int launcherSelectedModIndex;
        private int launcherModsScrollOffset;

        /// <summary>
        /// True only when every listed condition holds at once. Those conditions are: the cursor is
        /// enabled, a game exists, the profile is Modern or ModernController, the screen is
        /// Gameplay, no panel is open, no rest sequence is running, the launcher is hidden, no
        /// transition is in progress, there is no loading message, there is no persistence error,
        /// and the input state is Gameplay. A single failing condition, such as an active
        /// transition, makes it false.
        /// </summary>
        private bool ModernInteractionCursorActive =>
            interactionCursorEnabled && game != null &&
            (settings.ControlProfile is ArenaControlProfileV01.Modern or ArenaControlProfileV01.ModernController) &&
            ScreenState == ArenaGameStartScreenV01.Gameplay && activePanel.Length == 0 && activeRestSequence == null &&
            !LauncherVisible && !transitionInProgress && loadingOperationMessage.Length == 0 &&
            persistenceError.Length == 0 && gameplayInputState == ArenaGameplayInputStateV03.Gameplay;
        /// <summary>
        /// Blinks once per second of real time. The fractional part of realtimeSinceStartup picks
        /// the text: at 12.3 s it is under 0.5 and gives "___", while at 12.7 s it gives three
        /// spaces. Both strings are three characters long, so the prompt width stays the same.
        /// </summary>
        private static string RebindingPrompt => Time.realtimeSinceStartup % 1f < 0.5f ? "___" : "   ";
        public ArenaNewGameStateV01 GameState => game;
        /// <summary>
        /// The launcher counts as visible only when it is open and either in-game settings are open
        /// or the screen is the first screen (Intro, where Awake opens it) or the climate or province
        /// stage. Opening it on any other screen does not make it visible.
        /// </summary>
        public bool LauncherVisible => launcherOpen && (inGameSettingsOpen || ScreenState is ArenaGameStartScreenV01.Intro or ArenaGameStartScreenV01.ClimateStage or ArenaGameStartScreenV01.ProvinceStage);
        /// <summary>
        /// Comparing with == true turns a null validation result into false. The renderer must also
        /// exist, and loadoutBlocker must be empty before play is allowed.
        /// </summary>
        public bool LauncherCanPlay => launcherInstallValidation?.CanPlay == true && vanilla != null && loadoutBlocker.Length == 0;
        public string LauncherOriginalArenaPath => launcherOriginalArenaPath;
        /// <summary>
        /// When no validation has been stored, this falls back to the
        /// "ORIGINAL_ARENA_PATH_REQUIRED" disposition.
        /// </summary>
        public string LauncherInstallDisposition => launcherInstallValidation?.Disposition ?? "ORIGINAL_ARENA_PATH_REQUIRED";
        /// <summary>
        /// The exact inverse of ProductionProfile: development controls are exposed whenever the
        /// production profile is off.
        /// </summary>
        public bool DevelopmentControlsExposed => !ProductionProfile;
        /// <summary>
        /// Derived from the selected slot through SlotPath on each read. SaveDirectory, by
        /// contrast, returns the savePath field directly.
        /// </summary>
        public string SavePath => SlotPath(selectedSaveSlot);
        public string SaveDirectory => savePath;
        public bool ClassicOriginalUiReady => classicUi.Ready;
        public int ClassicOriginalTextureCount => classicUi.TextureCount;
        /// <summary>
        /// Has a private setter, so only this class can change the count, while any caller can read
        /// it.
        /// </summary>
        public int SuppressedPredecessorReviewOverlays { get; private set; }
        public int HoveredRaceId => raceFlow.HoveredRaceId;
        public int PendingRaceId => raceFlow.PendingRaceId;
        public int CommittedRaceId => raceFlow.CommittedRaceId;
        public int RaceCommitCount => raceFlow.CommitCount;
        public int MapHitTestsDuringRaceDialogs => raceFlow.MapHitTestsDuringDialogs;
        public int RaceSelectionReplacementsDuringDialogs =>
            raceFlow.SelectionReplacementsDuringDialogs;
        public int RaceFlowLoopCount => raceFlow.LoopCount;
        public long GameSessionGenerationId => session.GameSessionGenerationId;
        public long CharacterGenerationId => session.CharacterGenerationId;
        public long WorldInstanceGenerationId => session.WorldInstanceGenerationId;
        /// <summary>
        /// Reports the larger of the session's map generation and the local mapLoadGeneration. For
        /// example, session 5 and local 7 report 7.
        /// </summary>
        public long MapInstanceGenerationId => Math.Max(session.MapInstanceGenerationId, mapLoadGeneration);
        public bool TransitionInProgress => transitionInProgress;
        public long AcceptedTransitionSequence => acceptedTransitionSequence;
        public int WildernessCachedWindowCount => wildernessWindowCache.Count;
        public int WildernessPrewarmCompletedCount => wildernessPrewarmCompletedCount;
        public int WildernessPrewarmFailureCount => wildernessPrewarmFailureCount;
        /// <summary>
        /// Returns an empty string rather than null when no prewarm request is active.
        /// </summary>
        public string WildernessPrewarmActiveMapId =>
            activeWildernessPrewarmRequest?.MapId ?? "";
        public int WildernessRuntimePreparedCount => wildernessRuntimePreparedCache.Count;
        public string WildernessRuntimePreparationMapId =>
            activeWildernessRuntimePreparationMapId;
        /// <summary>
        /// The status is chosen in order. First comes the streaming runtime's Result; the ?? also
        /// falls through when that Result is null. Next, a non-null source task gives
        /// "COMPILING_SOURCE". Last, an empty wildernessStreamingFailure gives "NOT_CONFIGURED",
        /// otherwise "FAILED:" plus the failure text.
        /// </summary>
        public string WildernessContinuousStreamingResult =>
            wildernessStreamingRuntime?.Result ??
            (wildernessStreamingSourceTask != null
                ? "COMPILING_SOURCE"
                : wildernessStreamingFailure.Length == 0
                    ? "NOT_CONFIGURED"
                    : "FAILED:" + wildernessStreamingFailure);
        /// <summary>
        /// Reports 0 when no streaming runtime exists.
        /// </summary>
        public int WildernessContinuousVisibleBlockCount =>
            wildernessStreamingRuntime?.VisibleBlockCount ?? 0;
        /// <summary>
        /// Reports 0 when no streaming runtime exists, like the visible block count.
        /// </summary>
        public int WildernessContinuousCollisionProxyCount =>
            wildernessStreamingRuntime?.CollisionProxyCount ?? 0;

        public ArenaGameStartCinematicActionV01 PendingCinematicAction => session.PendingCinematicAction;
        public ArenaGameplayInputStateV03 GameplayInputState => gameplayInputState;
        public long AcceptedAttackTransactionCount => attackInputEdge.AcceptedAttackCount;
        public int PlayerMessageEventCount => messageEvents.Events.Count;
        public int WorldProvinceCount => travelLocations.Provinces.Count;
        /// <summary>
        /// Counts every location that is not a bootstrap location. Each read walks the whole list
        /// again through LINQ Count, so the cost grows with the number of locations.
        /// </summary>
        public int WorldLocationSlotCount =>
            travelLocations.Locations.Count(value => !value.IsBootstrapLocation);
        /// <summary>
        /// Counts only locations flagged as travel destinations, with the same full walk on every
        /// read.
        /// </summary>
        public int WorldTravelDestinationCount =>
            travelLocations.Locations.Count(value => value.IsTravelDestination);
        public bool AtlasReviewInterfaceOpen => atlasReviewInterfaceOpen;
        /// <summary>
        /// These development trace members always return an empty path or zero, whatever the
        /// shell's state.
        /// </summary>
        public string DevelopmentAttributeTracePath => "";
        public string DevelopmentLifecycleTracePath => "";
        public int DevelopmentLifecycleTraceAcceptedEventCount => 0;
    }
}
