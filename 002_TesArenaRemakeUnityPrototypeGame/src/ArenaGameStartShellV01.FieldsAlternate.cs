/*
 * Holds the per-instance state of the game start shell and a set of input helpers that turn named
 * bindings into pressed, held and strength readings. Bindings can be keyboard keys, mouse buttons,
 * the mouse wheel, "+"-joined chords, or controller sticks, triggers and d-pad directions read as
 * raw axes. Analog bindings get press edges from a once-per-frame sample in
 * RefreshAnalogBindingEdges, which BindingDown reads back from a cache, so that sample must run in
 * a frame before analog presses can register. Smaller helpers resolve the selected spell's name,
 * parse a portrait index, fit a centered frame to the screen and build GUI styles lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Diagnostics;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.WorldTime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.SaveLoad;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        public bool DevelopmentGuideVisible = true;
        public bool ProductionProfile = true;
        public string Status = "APPLICATION INITIALIZING";
        /// <summary>
        /// These lists start as empty arrays rather than null, so code that reads them before any
        /// data is loaded sees zero entries.
        /// </summary>
        IReadOnlyList<ArenaQuestionV01> questions = Array.Empty<ArenaQuestionV01>();
        IReadOnlyList<ArenaQuestionnaireClassVectorV01> classVectors = Array.Empty<ArenaQuestionnaireClassVectorV01>();
        ArenaGameSettingsV01 settings = new ArenaGameSettingsV01();
        readonly List<string> messages = new List<string>();
        readonly List<float> messageExpiry = new List<float>();
        readonly Foundation.GameStart.ArenaPlayerMessageQueueV03 messageEvents = new Foundation.GameStart.ArenaPlayerMessageQueueV03();
        readonly ArenaAttackInputEdgeV03 attackInputEdge = new ArenaAttackInputEdgeV03();
        readonly ArenaModernAttackSelectionRuntimeV01 modernAttackSelection = new();
        string modernAttackWeaponId = "";
        readonly List<char> quizAnswers = new List<char>();
        IReadOnlyList<ArenaQuestionV01> selectedQuestions = Array.Empty<ArenaQuestionV01>();
        string persistenceError = "";
        readonly Dictionary<int, SaveSlotMetadata> saveSlotMetadata = new Dictionary<int, SaveSlotMetadata>();
        int restHours = 8;
        string restDurationEntry = "";
        string restElapsedMessage = "";
        /// <summary>
        /// Frame stamps start at -1 so no real Time.frameCount value, which is never negative,
        /// matches one before it has been recorded.
        /// </summary>
        int sourceMenuNavigationFrame = -1;
        int sourceMenuBackFrame = -1;
        int sourceWorldMapConfirmFrame = -1;
        int directClassSelected = -1;
        string activePanel = "";
        string sourceBuildingNoticeText = "";
        int sourceBuildingNoticeOpenedFrame = -1;
        string holidayNoticeMapId = "";
        string savePath = "";
        string controlSettingsPath = "";
        string launcherSettingsPath = "";
        bool launcherOpen = true;
        string launcherOriginalArenaPath = "";
        int launcherFrameRateLimit = -1;
        string loadoutBlocker = "";
        int classicDirectionalArrowFrame = -1;
        Vector2 controllerVirtualPointer = new Vector2(160f, 100f);
        /// <summary>
        /// Keys are compared ignoring case, so "LeftStickUp" and "LEFTSTICKUP" share one entry.
        /// This map keeps each analog binding's active state from its last sample, and
        /// analogBindingDown keeps the rising edge computed from it.
        /// </summary>
        readonly Dictionary<string, bool> analogBindingPrevious = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, bool> analogBindingDown = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stamp of the frame in which analog edges were last sampled, used to limit sampling to
        /// once per frame.
        /// </summary>
        int analogBindingSampleFrame = -1;
        int rebindingUiBlockedUntilFrame = -1;
        string pendingConflictBinding = "";
        int raceHoverId = -1;
        int raceDialogFrozenId = -1;
        readonly ArenaClassicInputOwnershipV01 classicInput = new ArenaClassicInputOwnershipV01();
        readonly ArenaClassicRaceFlowV01 raceFlow = new ArenaClassicRaceFlowV01();
        readonly ArenaGameSessionTransientStateV01 session = new ArenaGameSessionTransientStateV01();
        Func<ArenaRpgRngV01> characterCreationSessionRngFactory = ArenaRpgRngV01.CreateProductionStream;
        ArenaGameplayInputStateV03 gameplayInputState = ArenaGameplayInputStateV03.Active;
        readonly ArenaEarlyDirectBootstrapOwnershipV01 earlyDirectBootstrap = new ArenaEarlyDirectBootstrapOwnershipV01();
        string loadingOperationMessage = "";
        string loadedWorldMapId = "";
        string selectedItemInformation = "";
        string pendingInnDurationText = "";
        string activeServiceNegotiationOffer = "";
        string pendingServicePurchaseNegotiationId = "";
        bool pendingServicePurchaseAccept = true;
        string spellmakerStatus = "";
        string lastPlayableStatus = "";
        string hudTooltip = "";
        string currentAutomapPackageMapId = "";
        string lastAutomapRevealMapId = "";
        string lastAutomapRevealLevelId = "";
        /// <summary>
        /// int.MinValue marks that no reveal cell has been recorded yet, so the first real cell
        /// always differs from it.
        /// </summary>
        int lastAutomapRevealCellX = int.MinValue;
        int lastAutomapRevealCellY = int.MinValue;
        ArenaAutomapUnsupportedWarningLatchV02 automapUnsupportedWarningLatch = new ArenaAutomapUnsupportedWarningLatchV02();
        string automapAnnotationEntry = "";
        Vector2Int automapAnnotationCell = new Vector2Int(-1, -1);
        string selectedAutomapAnnotationId = "";
        string activeStoryLocationIntroSource = "";
        int attributePressedIndex = -1;
        string pendingClassicStatus = "";
        readonly ArenaClassicUiResourcesV01 classicUi = new ArenaClassicUiResourcesV01();
        readonly ArenaDirectCinematicFamilyRuntimeV07 directCinematic = new ArenaDirectCinematicFamilyRuntimeV07();
        readonly ArenaDirectCinematicSequenceClockV07 directCinematicClock = new ArenaDirectCinematicSequenceClockV07();
        readonly List<AudioSource> riaVoiceSources = new List<AudioSource>();
        readonly List<AudioClip> riaVoiceClips = new List<AudioClip>();
        /// <summary>
        /// Voice work is keyed by sequence index in sorted dictionaries, so enumerating them visits
        /// pending, ready and failed entries in index order.
        /// </summary>
        readonly SortedDictionary<int, Task<SourceVoicePreparedClip>> riaVoicePending = new SortedDictionary<int, Task<SourceVoicePreparedClip>>();
        readonly SortedDictionary<int, SourceVoicePreparedClip> riaVoiceReady = new SortedDictionary<int, SourceVoicePreparedClip>();
        readonly SortedDictionary<int, Exception> riaVoiceFailures = new SortedDictionary<int, Exception>();
        string[] riaVoiceSequenceNames = Array.Empty<string>();
        double[] riaVoiceSequenceDurations = Array.Empty<double>();
        string riaVoiceStatusPrefix = "";
        int riaVoiceActiveIndex = -1;
        int riaVoiceTerminalFailureIndex = -1;
        int activeQuestSpeechSequenceIndex = -1;
        string pendingLevelUpFanfareTransactionId = "";
        string deathSpeechSectionId = "1402";
        string deathSourceName = "VISION";
        IReadOnlyList<string> deathTextPages = EarlyDungeonDeathTextPages;
        IReadOnlyList<double> deathSubtitleCueDurations = Array.Empty<double>();
        double deathMediaDuration = 15.4536572f;
        ArenaWorldLocationRegistryV02 travelLocations = new ArenaWorldLocationRegistryV02();
        string wildernessSourceRoot = "";
        int appliedViewportCameraId = -1;
        int appliedViewportWidth = -1;
        int appliedViewportHeight = -1;
        ArenaHudProfileV01 appliedViewportHudProfile = (ArenaHudProfileV01)(-1);
        float appliedViewportFieldOfView = -1f;
        float appliedViewportNearClip = -1f;
        float appliedViewportFarClip = -1f;
        /// <summary>
        /// Wilderness caches compare map ids ordinally, which is exact and case-sensitive, and pair
        /// with linked lists that hold the insertion order of their keys.
        /// </summary>
        readonly Dictionary<string, ArenaWildernessRuntimeWindowV01> wildernessWindowCache = new Dictionary<string, ArenaWildernessRuntimeWindowV01>(StringComparer.Ordinal);
        readonly LinkedList<string> wildernessWindowCacheOrder = new LinkedList<string>();
        readonly LinkedList<WildernessWindowPrewarmRequest> wildernessPrewarmQueue = new LinkedList<WildernessWindowPrewarmRequest>();
        readonly HashSet<string> wildernessPrewarmQueuedMapIds = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, Exception> wildernessPrewarmFailures = new Dictionary<string, Exception>(StringComparer.Ordinal);
        string wildernessFailureAuthorityIdentity = "";
        string wildernessPresentationPrewarmFailure = "";
        string wildernessStreamingSourceLocationId = "";
        string wildernessStreamingFailure = "";
        readonly Dictionary<string, ArenaPreparedProductionMapUnityV01> wildernessRuntimePreparedCache = new Dictionary<string, ArenaPreparedProductionMapUnityV01>(StringComparer.Ordinal);
        readonly LinkedList<string> wildernessRuntimePreparedOrder = new LinkedList<string>();
        string activeWildernessRuntimePreparationMapId = "";
        readonly Dictionary<string, ArenaWildernessInteriorRuntimeMapV01> wildernessInteriorCache = new Dictionary<string, ArenaWildernessInteriorRuntimeMapV01>(StringComparer.Ordinal);
        readonly Dictionary<string, ArenaArtifactDungeonRuntimeMapV01> artifactDungeonCache = new Dictionary<string, ArenaArtifactDungeonRuntimeMapV01>(StringComparer.Ordinal);
        string cachedSettlementWildernessGateMapId = "";
        ArenaWildernessGateRuntimeV01[] cachedSettlementWildernessGates = Array.Empty<ArenaWildernessGateRuntimeV01>();
        string cachedWildernessRuntimeSelectionSourceMapId = "";
        int cachedWildernessRuntimeSelectionCellX = int.MinValue;
        int cachedWildernessRuntimeSelectionCellY = int.MinValue;
        string cachedWildernessRuntimeSelectionTargetMapId = "";
        string wildernessTraversalSampleMapId = "";
        Vector2Int wildernessTraversalHeading = Vector2Int.zero;
        string pendingSettlementGateMapId = "";
        string pendingSettlementGateLevelId = "";
        string pendingSettlementGateDestinationMapId = "";
        string descriptiveTextAuthorityBlocker = "";
        string questNarrativeAuthorityBlocker = "";
        string sourceDialoguePresentationKey = "";
        string deferredQuestTravelLocationId = "";
        readonly Dictionary<string, Dictionary<string, int>> generatedQuestSourceRowsByParentMap = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        readonly Queue<ArenaDescriptiveTextEntryV01> descriptiveTextQueue = new Queue<ArenaDescriptiveTextEntryV01>();
        readonly Queue<string> descriptiveTextPageQueue = new Queue<string>();
        string activeDescriptiveText = "";
        string lastDescriptiveTextCell = "";
        string descriptiveRiddleAnswer = "";
        string descriptiveRiddleResponse = "";
        readonly HashSet<string> originalAudioDiagnosticLatches = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, ArenaAiState> originalAudioActorStates = new Dictionary<string, ArenaAiState>(StringComparer.Ordinal);
        readonly HashSet<string> originalAudioActiveActorIds = new HashSet<string>(StringComparer.Ordinal);
        readonly List<string> originalAudioStaleActorIds = new List<string>();
        string originalAudioActorMapIdentity = "";
        string originalAudioSoundTableMapId = "";
        string originalAudioSoundTableLevelId = "";
        string originalAudioContextMapId = "";
        string originalAudioContextMapFamily = "";
        string originalAudioContextDisplayName = "";
        string originalAudioContextLocationId = "";
        /// <summary>
        /// Minimum-value sentinels mark an audio context or clock that has not been recorded, so
        /// any real minute or weather value compares as different.
        /// </summary>
        long originalAudioContextWorldMinutes = long.MinValue;
        int originalAudioContextWeather = int.MinValue;
        string originalAudioContextPanel = "";
        string originalAudioClockLocationId = "";
        long originalAudioClockWorldMinutes = long.MinValue;
        string originalAudioCellMapId = "";
        string originalAudioCellLevelId = "";
        int originalAudioCellX = int.MinValue;
        int originalAudioCellY = int.MinValue;
        string originalPregameAudioCueIdentity = "";

        /// <summary>
        /// Keyboard-only profiles never get the pointer. Any other profile gets it while the
        /// launcher is shown, on any screen other than Walkaround, or while a panel is open. For
        /// example, a controller profile in Walkaround with no panel and the launcher hidden gets
        /// false.
        /// </summary>
        static bool ShouldEnableControllerVirtualPointer(
            ArenaControlProfileV01 profile,
            bool launcherVisible,
            ArenaGameStartScreenV01 screenState,
            string panel)
        {
            return profile != ArenaControlProfileV01.KeyboardOnly
                && (
                    launcherVisible
                    || screenState != ArenaGameStartScreenV01.Walkaround
                    || !string.IsNullOrEmpty(panel));
        }

        void RefreshAnalogBindingEdges()
        {
            // Without this guard a second call in the same frame would find previous already equal
            // to active and clear every edge set by the first call.
            if (analogBindingSampleFrame == Time.frameCount)
                return;
            analogBindingSampleFrame = Time.frameCount;
            foreach (string binding in AnalogControllerBindings)
            {
                // The 0.5 threshold matches the one BindingHeld uses, so an analog binding counts
                // as down exactly when it starts counting as held.
                bool active = TryAnalogBindingStrength(binding, out float strength) && strength >= 0.5f;
                bool previous = analogBindingPrevious.GetValueOrDefault(binding);
                // Rising edge: true only in the frame the input crosses from below 0.5 to 0.5 or
                // above. For example, a stick held at 0.9 reports true once and then false in
                // every following frame.
                analogBindingDown[binding] = active && !previous;
                analogBindingPrevious[binding] = active;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: wheel, numbered mouse button, chord, analog, Alt, then a
        /// plain key. The wheel reports a per-frame delta, so any scroll in that direction during
        /// the frame counts as a press.
        /// </summary>
        bool BindingDown(string binding)
        {
            if (binding.Equals("MouseWheelUp", StringComparison.OrdinalIgnoreCase))
                return Input.mouseScrollDelta.y > 0f;
            if (binding.Equals("MouseWheelDown", StringComparison.OrdinalIgnoreCase))
                return Input.mouseScrollDelta.y < 0f;
            if (binding.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(binding.AsSpan(5), out int mouseButton))
                return Input.GetMouseButtonDown(mouseButton);
            // A chord such as "LeftControl+S" fires when every part is held and at least one part
            // went down this frame. Holding the whole chord does not repeat it, while pressing S
            // with control already held does fire it.
            string[] parts = binding.Split('+');
            if (parts.Length > 1)
                return parts.All(BindingHeld) && parts.Any(BindingDown);
            // Analog bindings return the edge cached by RefreshAnalogBindingEdges. If the refresh
            // has not run this frame, the value is the one from its last sample.
            if (TryAnalogBindingStrength(binding, out _))
                return analogBindingDown.GetValueOrDefault(binding);
            // "Alt" is not a single KeyCode, so either Alt key going down counts.
            if (binding.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                return Input.GetKeyDown(KeyCode.LeftAlt) || Input.GetKeyDown(KeyCode.RightAlt);
            // A name that does not resolve to a KeyCode is never down.
            return TryBindingKey(binding, out KeyCode key) && Input.GetKeyDown(key);
        }

        /// <summary>
        /// Held state uses the same binding grammar as BindingDown but polls current state instead
        /// of edges. The recursion ends because each part of a split chord has no "+" left.
        /// </summary>
        static bool BindingHeld(string binding)
        {
            string[] parts = binding.Split('+');
            if (parts.Length > 1)
                return parts.All(BindingHeld);
            if (TryAnalogBindingStrength(binding, out float analog))
                return analog >= 0.5f;
            if (binding.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (binding.StartsWith("Mouse", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(binding.AsSpan(5), out int mouseButton))
                return Input.GetMouseButton(mouseButton);
            return TryBindingKey(binding, out KeyCode key) && Input.GetKey(key);
        }

        /// <summary>
        /// A chord is only as strong as its weakest part. For example, "LeftTrigger+West" with the
        /// trigger at 0.7 and West held gives min(0.7, 1) = 0.7. Digital inputs read as 1 when held
        /// and 0 otherwise.
        /// </summary>
        static float BindingStrength(string binding)
        {
            string[] parts = binding.Split('+');
            if (parts.Length > 1)
                return parts.Select(BindingStrength).DefaultIfEmpty(0f).Min();
            if (TryAnalogBindingStrength(binding, out float analog))
                return analog;
            return BindingHeld(binding) ? 1f : 0f;
        }

        /// <summary>
        /// Every controller axis is read on each call whatever the binding is, and each axis name
        /// must exist in the Unity Input Manager, or GetAxisRaw throws. Names are trimmed and
        /// matched ignoring case.
        /// </summary>
        static bool TryAnalogBindingStrength(string binding, out float strength)
        {
            float lx = Input.GetAxisRaw(ControllerMoveHorizontalAxis);
            float ly = Input.GetAxisRaw(ControllerMoveVerticalAxis);
            float rx = Input.GetAxisRaw(ControllerLookHorizontalAxis);
            float ry = Input.GetAxisRaw(ControllerLookVerticalAxis);
            float dpadX = Input.GetAxisRaw(ControllerDPadHorizontalAxis);
            float dpadY = Input.GetAxisRaw(ControllerDPadVerticalAxis);
            float triggers = Input.GetAxisRaw(ControllerTriggerAxis);
            // Each direction keeps only its half of the axis. A left stick Y of -0.8 gives
            // LEFTSTICKDOWN 0.8 and LEFTSTICKUP 0. The bare names UP, DOWN, LEFT and RIGHT read
            // the right stick, not arrow keys, which use the ArrowUp-style names. Both triggers
            // share one axis: positive values are the left trigger and negative values the right.
            strength = binding.Trim().ToUpperInvariant() switch
            {
                "LEFTSTICKUP" => Mathf.Max(0f, ly),
                "LEFTSTICKDOWN" => Mathf.Max(0f, -ly),
                "LEFTSTICKLEFT" => Mathf.Max(0f, -lx),
                "LEFTSTICKRIGHT" => Mathf.Max(0f, lx),
                "RIGHTSTICK" => Mathf.Max(Mathf.Abs(rx), Mathf.Abs(ry)),
                "RIGHT" => Mathf.Max(0f, rx),
                "LEFT" => Mathf.Max(0f, -rx),
                "UP" => Mathf.Max(0f, ry),
                "DOWN" => Mathf.Max(0f, -ry),
                "LEFTTRIGGER" => Mathf.Max(0f, triggers),
                "RIGHTTRIGGER" => Mathf.Max(0f, -triggers),
                "DPADUP" => Mathf.Max(0f, dpadY),
                "DPADDOWN" => Mathf.Max(0f, -dpadY),
                "DPADLEFT" => Mathf.Max(0f, -dpadX),
                "DPADRIGHT" => Mathf.Max(0f, dpadX),
                _ => -1f
            };
            // -1 is the no-match result, so unknown names report false with strength 0 and fall
            // through to the digital paths in the callers.
            if (strength < 0f)
            {
                strength = 0f;
                return false;
            }
            // Raw values above 1 are capped, so a stick reading of 1.2 yields 1.
            strength = Mathf.Clamp01(strength);
            return true;
        }

        /// <summary>
        /// Only the exact, case-sensitive names "MouseX" and "MouseY" map to Unity's "Mouse X" and
        /// "Mouse Y" axes. Any other binding contributes no axis movement.
        /// </summary>
        static float BindingAxis(string binding)
        {
            return binding switch
            {
                "MouseX" => Input.GetAxisRaw("Mouse X"),
                "MouseY" => Input.GetAxisRaw("Mouse Y"),
                _ => 0f
            };
        }

        static bool TryBindingKey(string binding, out KeyCode key)
        {
            // Friendly names are rewritten to KeyCode member names, and controller face buttons
            // are named by position. For example, "East.Menu" becomes JoystickButton1. This switch
            // is case-sensitive, so "arrowup" is not rewritten and then fails to parse.
            string normalized = binding switch
            {
                "ArrowUp" => "UpArrow",
                "ArrowDown" => "DownArrow",
                "ArrowLeft" => "LeftArrow",
                "ArrowRight" => "RightArrow",
                "Enter" => "Return",
                "South.Gameplay" or "South.Menu" => "JoystickButton0",
                "East.Gameplay" or "East.Menu" => "JoystickButton1",
                "West" => "JoystickButton2",
                "North" => "JoystickButton3",
                "View" => "JoystickButton6",
                "Menu" => "JoystickButton7",
                "LeftStickButton" => "JoystickButton8",
                "RightStickButton" => "JoystickButton9",
                _ => binding
            };
            // Unmatched names pass through unchanged and are parsed ignoring case, so "space"
            // resolves to KeyCode.Space. Enum.TryParse also accepts numeric strings.
            return Enum.TryParse(normalized, ignoreCase: true, out key);
        }

        string SelectedSpellName()
        {
            // The pattern rejects both a null game and a selected spell id with no value, and both
            // show as "NONE".
            if (game?.SelectedSpellId is not byte spellId)
                return "NONE";
            try
            {
                // A spell id that ResolveKnownSpell rejects with InvalidOperationException also
                // shows as "NONE" rather than stopping the GUI pass.
                return ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, game.Rpg, spellId).OriginalName;
            }
            catch (InvalidOperationException)
            {
                return "NONE";
            }
        }

        static int ParsePortrait(string value)
        {
            // The portrait index is taken from the second-to-last dash-separated part. "a-3-b"
            // gives 3 and "a-12-b" is clamped to 9. A value with fewer than two parts, or a
            // non-numeric part, gives 0.
            string[] parts = value.Split('-');
            return parts.Length >= 2 && int.TryParse(parts[^2], out int portrait)
                ? Math.Clamp(portrait, 0, 9)
                : 0;
        }

        /// <summary>
        /// The requested size is capped at the screen size minus 24 pixels and the frame is
        /// centered. On an 800x600 screen, a 1000x400 request becomes 776x400 at x = 12 and y =
        /// 100.
        /// </summary>
        static Rect FitFrame(float width, float height)
        {
            return new Rect(
                (Screen.width - Math.Min(width, Screen.width - 24)) / 2f,
                (Screen.height - Math.Min(height, Screen.height - 24)) / 2f,
                Math.Min(width, Screen.width - 24),
                Math.Min(height, Screen.height - 24));
        }

        /// <summary>
        /// GUI.skin can only be used during OnGUI, so this must be called from there. The
        /// titleStyle check makes later calls return at once after the three styles are created.
        /// </summary>
        void EnsureStyles()
        {
            if (titleStyle != null)
                return;
            titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 28,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                wordWrap = true
            };
            headingStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
            wrapStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                wordWrap = true
            };
        }
    }
}
