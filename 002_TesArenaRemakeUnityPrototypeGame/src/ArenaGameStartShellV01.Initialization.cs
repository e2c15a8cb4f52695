using System;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using Object = UnityEngine.Object;
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using FoundationArenaCharacterRaceV01 = TesArenaRemake.Foundation.RpgSystems.ArenaCharacterRaceV01;
#endif
// not built: an alias of a type the other file series used; no file declares it and nothing here uses it
#if ARENA_REBUILT_DUPLICATE_COPY
using FoundationArenaGenderV01 = TesArenaRemake.Foundation.RpgSystems.ArenaGenderV01;
#endif

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        private void Awake()
        {
            // The boot guard runs before any scene lookup or sink registration.
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            // `is null` skips Unity's overloaded null check, so a serialized reference to a
            // destroyed object is kept rather than replaced. The `!=` test below does use Unity's
            // check.
            if (PlayableController is null) PlayableController = FindAnyObjectByType<ArenaStartingDungeonPlayableController>();
            if (OperatorController is null) OperatorController = FindAnyObjectByType<DevRoomOperatorController>();
            if (MapLoader is null) MapLoader = FindAnyObjectByType<ArenaProductionMapLoaderV01>();
            if (MapLoader != null)
            {
                // Both sinks are cleared in OnDestroy only if they still point at this shell, so a
                // sink set later by another owner is left alone.
                MapLoader.TransitionActivationSink = this;
                MapLoader.WildernessGateActivationSink = this;
            }
            string streamingRoot = ArenaRuntimeContentRootV01.ResolveStreamingAssets(
                Application.streamingAssetsPath);
            InitializeModRuntimeHost();
            wildernessSourceRoot = ArenaDirectSourceRuntimeV01.Active
                ? ArenaDirectSourceRuntimeV01.OriginalSourceRoot
                : Path.Combine(streamingRoot, "ArenaOriginalRuntimeSourceV01");
            // An existing audio component on this object is reused, so only one is ever added.
            originalAudio = GetComponent<ArenaOriginalAudioProductRuntimeV01>() ?? gameObject.AddComponent<ArenaOriginalAudioProductRuntimeV01>();
            if (PlayableController != null)
            {
                PlayableController.ReviewOnlyLoadoutEnabled = false;
                PlayableController.ReviewPresentationEnabled = false;
                PlayableController.InventoryVisible = false;
                PlayableController.CombatTelemetryVisible = false;
                PlayableController.ExternalProductInput = true;
                PlayableController.QuestItemInteractionHandler = HandleQuestItemAnchorInteraction;
                PlayableController.QuestActorInteractionHandler = HandleQuestActorInteraction;
                PlayableController.QuestRoleInteractionHandler = HandleQuestRoleInteraction;
                PlayableController.QuestRumorInteractionHandler = HandleArtifactRumorInteraction;
                PlayableController.QuestWorkRumorInteractionHandler = HandleTavernWorkRumorInteraction;
                PlayableController.QuestTopicProvider = ActiveCitizenQuestTopics;
                PlayableController.QuestTopicResponseHandler = ResolveCitizenQuestTopic;
                PlayableController.SpellAudioEventHandler = PlaySemanticAudioEvent;
                PlayableController.GuardResponseAudioEventHandler = PlaySemanticAudioEvent;
                PlayableController.CombatAudioEventHandler = PlaySemanticAudioEvent;
                PlayableController.DoorAudioEventHandler = ProjectOriginalAudioForStatus;
                // The controller is wired but left disabled here. Awake never enables it.
                PlayableController.enabled = false;
            }
            DisableProductionDevelopmentObjects();
            if (OperatorController != null) OperatorController.ExternalProductInput = true;
            if (OperatorController != null && PlayableController != null)
            {
                gameplayAdapter = new ArenaGameStartGameplayAdapterV06(OperatorController, PlayableController);
            }
            SuppressPredecessorReviewPresentation();
            if (ProductionProfile) { DevelopmentGuideVisible = false; }
            savePath = ArenaQuestNarrativeProductRuntimeV01.UserSaveRoot(Application.persistentDataPath);
            Directory.CreateDirectory(savePath);
            controlSettingsPath = Path.Combine(Application.persistentDataPath, "arena-controls-v01.json");
            launcherSettingsPath = Path.Combine(Application.persistentDataPath, "arena-launcher-v01.json");
            LoadPersistentControlSettings();
            LoadPersistentAudioSettings();
            classicUi.Load();
            // A failure here is recorded but does not stop Awake. vanilla stays null when the
            // registry or terrain load throws, and TryEnsureQuestNarrative then fails because it
            // needs vanilla's subtitle paginator.
            try
            {
                TextAsset locationRegistryAsset = ArenaHydratedGameStartAssetsV01.LoadJsonTextAsset(
                    "ArenaClassicUI/ARENA_WORLD_LOCATION_REGISTRY_V02",
                    "GameStart/ClassicOriginal/Resources/ArenaClassicUI/ARENA_WORLD_LOCATION_REGISTRY_V02.json");
                if (locationRegistryAsset == null)
                {
                    throw new InvalidOperationException("WORLD_LOCATION_REGISTRY_V02_RESOURCE_MISSING");
                }
                travelLocations = ArenaWorldLocationRegistryV02.LoadCanonical(locationRegistryAsset.text);

                byte[] terrainBytes = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("TERRAIN.IMG");
                if (terrainBytes == null)
                {
                    throw new InvalidOperationException("TERRAIN_IMG_RESOURCE_MISSING");
                }
                travelTerrain = ArenaOriginalTravelTerrainV01.LoadCanonical(terrainBytes);
                vanilla = new ArenaClassicGameStartRendererV01(classicUi);
            }
            catch (Exception ex)
            {
                // loadoutBlocker keeps this message unless TryLoadAuthority fails too and
                // overwrites it. Status is replaced again further down.
                loadoutBlocker = ex.Message;
                Status = "CLASSIC SOURCE COMPOSITOR BLOCKED: " + ex.Message;
                UnityEngine.Debug.LogError(Status + "\n" + ex);
            }
            TryLoadAuthority();
            // TryLoadAuthority assigns registry before parsing anything else, so registry can be
            // non-null and bound even when a later authority step failed.
            if (gameplayAdapter != null && registry != null) gameplayAdapter.BindInspectionRegistry(registry);
            itemCatalog = ArenaItemUnityAdapterV01.LoadCatalog();
            LoadPersistentLauncherSettings();
            ApplyLauncherDisplaySettings();
            // These calls repeat the audio setup from TryLoadAuthority because launcher settings
            // are only loaded at the line above. Example: master 0.5 and music 0.8 give a music
            // gain of 0.4. Footsteps are not scaled by master.
            originalAudio?.ConfigureMusicOutput(settings.MusicOutputMode, settings.MidiOutputDeviceId);
            originalAudio?.ApplyGains(settings.MasterVolume * settings.MusicVolume, settings.MasterVolume * settings.EffectsVolume, settings.FootstepsVolume);
            ScreenState = ArenaGameStartScreenV01.Intro;
            introStarted = Time.realtimeSinceStartup;
            // Both timers start from the same unscaled instant, so the intro and the first screen
            // state measure identical elapsed time.
            stateEntered = introStarted;
            launcherOpen = true;
            launcherPage = ArenaLauncherPageV01.Home;
            // The cursor is unlocked for the launcher but hidden.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = false;
            Status = LauncherCanPlay ? "LAUNCHER READY" : LauncherInstallStatusText();
            classicInput.EnterState(false);
        }

        private void OnDestroy()
        {
            // Unity calls OnDisable before OnDestroy, so the cancel runs under SHELL_DISABLED
            // first and then again with this reason.
            CancelEarlyDirectBootstrapV01("SHELL_DESTROYED");
            // A sink is cleared only if this shell is still the one registered, mirroring the
            // registration in Awake.
            if (MapLoader != null && ReferenceEquals(MapLoader.TransitionActivationSink, this))
            {
                MapLoader.TransitionActivationSink = null;
            }
            if (MapLoader != null && ReferenceEquals(MapLoader.WildernessGateActivationSink, this))
            {
                MapLoader.WildernessGateActivationSink = null;
            }
            if (PlayableController != null)
            {
                PlayableController.QuestItemInteractionHandler = null;
                PlayableController.QuestActorInteractionHandler = null;
                PlayableController.QuestRoleInteractionHandler = null;
                PlayableController.QuestRumorInteractionHandler = null;
                PlayableController.QuestWorkRumorInteractionHandler = null;
                PlayableController.QuestTopicProvider = null;
                PlayableController.QuestTopicResponseHandler = null;
                PlayableController.SpellAudioEventHandler = null;
                PlayableController.GuardResponseAudioEventHandler = null;
                PlayableController.CombatAudioEventHandler = null;
                PlayableController.DoorAudioEventHandler = null;
            }
            atlasReview?.CloseForSessionBoundary();
            ObserveAbandonedWildernessPrewarmTask();
            ObserveAbandonedWildernessStreamingSourceTask();
            StopRiaVoice();
            directCinematic.Dispose();
            questNarrative?.Unbind();
            originalAudio?.Shutdown();
            vanilla?.Dispose();
        }

        private void OnDisable() => CancelEarlyDirectBootstrapV01("SHELL_DISABLED");

        public void SuppressPredecessorReviewPresentation()
        {
            // The count is reset so it reflects only this pass. Inactive objects are included, and
            // the visit order is unspecified.
            SuppressedPredecessorReviewOverlays = 0;
            foreach (var runtime in Object.FindObjectsByType<ArenaPopulationReviewRuntime>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                runtime.enabled = false;
                SuppressedPredecessorReviewOverlays += 1;
            }
            foreach (var hud in Object.FindObjectsByType<DevRoomResponsiveHud>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                hud.enabled = false;
                // Disabling the HUD component leaves its canvases drawing, so every child canvas,
                // including inactive ones, is turned off as well.
                foreach (var canvas in hud.GetComponentsInChildren<Canvas>(true)) { canvas.enabled = false; }
                SuppressedPredecessorReviewOverlays += 1;
            }
        }

        /// <summary>
        /// Any failure is caught and recorded in loadoutBlocker and Status. Fields assigned before
        /// the failing step keep their new values.
        /// </summary>
        private void TryLoadAuthority()
        {
            try
            {
                ArenaOriginalAudioRegistryV01 audioRegistry;
                if (ArenaDirectSourceRuntimeV01.Active)
                {
                    ArenaExactVisualContentProviderV01.RequireGameStartAuthority();
                    registry = ArenaGlobalRpgRegistryV01.LoadFromAuthenticatedArtifacts(
                        fileName => ArenaDirectContentRequestV01.RequireAsset(
                            "StreamingAssets/ArenaGlobalRpgV01/" + fileName).ArtifactPath);
                    questions = ArenaOriginalCharacterDataParserV01.ParseQuestions(
                        ArenaDirectContentRequestV01.RequireAsset("StreamingAssets/ArenaGameStartV01/QUESTION.TXT").ArtifactPath);
                    classVectors = ArenaOriginalCharacterDataParserV01.ParseClassVectors(
                        ArenaDirectContentRequestV01.RequireAsset("StreamingAssets/ArenaGameStartV01/CLASSES.DAT").ArtifactPath);
                    // JSON property names match case-insensitively. A document that deserializes
                    // to null is treated as an error.
                    loadouts = JsonSerializer.Deserialize<ArenaStartingLoadoutRegistryV01>(
                        File.ReadAllText(ArenaDirectContentRequestV01.RequireAsset(
                            "StreamingAssets/ArenaGameStartV01/ARENA_STARTING_LOADOUT_REGISTRY_V01.json").ArtifactPath),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? throw new InvalidDataException("Loadout registry is empty.");
                }
                else
                {
                    string streamingRoot = ArenaRuntimeContentRootV01.ResolveStreamingAssets(
                        Application.streamingAssetsPath);
                    string root = Path.Combine(streamingRoot, "ArenaGlobalRpgV01");
                    string gameStartRoot = Path.Combine(streamingRoot, "ArenaGameStartV01");
                    registry = ArenaGlobalRpgRegistryV01.Load(root);
                    questions = ArenaOriginalCharacterDataParserV01.ParseQuestions(Path.Combine(gameStartRoot, "QUESTION.TXT"));
                    classVectors = ArenaOriginalCharacterDataParserV01.ParseClassVectors(Path.Combine(gameStartRoot, "CLASSES.DAT"));
                    loadouts = JsonSerializer.Deserialize<ArenaStartingLoadoutRegistryV01>(File.ReadAllText(Path.Combine(gameStartRoot, "ARENA_STARTING_LOADOUT_REGISTRY_V01.json")),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Loadout registry is empty.");
                }
                // Validation runs against the registry just loaded and is stricter or looser
                // depending on ProductionProfile.
                loadouts.Validate(registry, ProductionProfile);
                audioRegistry = ArenaDirectSourceRuntimeV01.Active
                    ? ArenaRuntimeAudioContentProviderV01.RequireStartupRegistry()
                    : ArenaOriginalAudioRegistryV01.Load(File.ReadAllText(Path.Combine(
                        Path.Combine(ArenaRuntimeContentRootV01.ResolveStreamingAssets(Application.streamingAssetsPath), "ArenaOriginalAudioV01"),
                        "ARENA_ORIGINAL_AUDIO_REGISTRY_V01.json")));
                originalAudio?.Bind(audioRegistry);
                // At this point settings may still hold values from before
                // LoadPersistentLauncherSettings. Awake applies the gains again afterwards.
                originalAudio?.ApplyGains(settings.MasterVolume * settings.MusicVolume, settings.MasterVolume * settings.EffectsVolume, settings.FootstepsVolume);
                if (ProductionProfile) { settings.HudProfile = ArenaHudProfileV01.Modern; }
                Status = "SOURCE-BACKED GAME-START AUTHORITY READY";
            }
            catch (Exception ex) { loadoutBlocker = ex.Message; Status = "GAME-START AUTHORITY BLOCKED: " + ex.Message; UnityEngine.Debug.LogError(Status + "\n" + ex); }
        }

        private bool TryEnsureDescriptiveTextRegistry()
        {
            // The result is cached after the first success.
            if (descriptiveTextRegistry != null) return true;
            // A recorded failure message makes every later call return false without retrying.
            if (descriptiveTextAuthorityBlocker.Length != 0) return false;
            try
            {
                // In direct-source mode maps load lazily, and a map with no descriptive entry
                // yields null text instead of throwing.
                descriptiveTextRegistry = ArenaDirectSourceRuntimeV01.Active
                    ? ArenaDescriptiveTextRegistryV01.CreateOnDemand(mapId =>
                        ArenaNarrativeContentProviderV01.HasDescriptiveMap(mapId)
                            ? File.ReadAllText(ArenaNarrativeContentProviderV01.RequireDescriptiveMap(mapId))
                            : null)
                    : ArenaDescriptiveTextRegistryV01.Load(File.ReadAllText(Path.Combine(
                        Path.Combine(ArenaRuntimeContentRootV01.ResolveStreamingAssets(
                            Application.streamingAssetsPath), "ArenaNonQuestDescriptiveTextV01"),
                        "ARENA_NONQUEST_DESCRIPTIVE_TEXT_REGISTRY_V01.json")));
                return true;
            }
            catch (Exception ex)
            {
                descriptiveTextAuthorityBlocker = ex.Message;
                Status = "DESCRIPTIVE TEXT AUTHORITY BLOCKED: " + ex.Message;
                UnityEngine.Debug.LogError(Status + "\n" + ex);
                return false;
            }
        }

        private bool TryEnsureQuestNarrative()
        {
            // The runtime is created once, and a failure is remembered the same way as for
            // descriptive text.
            if (questNarrative != null) return true;
            if (questNarrativeAuthorityBlocker.Length != 0) return false;
            try
            {
                ArenaQuestNarrativeProductRuntimeV01 runtime = ArenaDirectSourceRuntimeV01.Active
                    ? ArenaQuestNarrativeProductRuntimeV01.LoadOnDemand(
                        () => File.ReadAllText(ArenaNarrativeContentProviderV01.RequireQuestCore()),
                        sectionId => File.ReadAllText(ArenaNarrativeContentProviderV01.RequireSpeechSection(sectionId)))
                    : ArenaQuestNarrativeProductRuntimeV01.LoadCanonical(
                        ArenaRuntimeContentRootV01.ResolveStreamingAssets(Application.streamingAssetsPath));
                runtime.ConfigureSubtitlePaginator(
                    (vanilla ?? throw new InvalidOperationException("CLASSIC_SUBTITLE_PAGINATOR_REQUIRED")).SourceCinematicSubtitlePages);
                // The clock reports elapsed presentation time together with whether the Ria voice
                // phase is active with known segment durations.
                runtime.ConfigureSpeechPlaybackClock(() =>
                    (RiaPresentationElapsedSeconds(),
                     riaVoicePhase == SourceVoicePhase.Playing && riaVoiceSequenceDurations.Length != 0));
                if (!ArenaDirectSourceRuntimeV01.Active)
                {
                    // Frame counts are checked only for imported content, not in direct-source
                    // mode.
                    runtime.ValidateImportedCinematicFrames(source =>
                        classicUi.Frames(source).Length);
                }
                // The runtime is bound here only if a game already exists when it is first
                // created.
                if (game != null)
                {
                    runtime.Bind(game);
                    RefreshQuestDungeonNames(game, runtime.Registry);
                }
                // The runtime is assigned only after every configuration step succeeds, so a
                // partly configured runtime is never cached.
                questNarrative = runtime;
                return true;
            }
            catch (Exception ex)
            {
                questNarrativeAuthorityBlocker = ex.Message;
                Status = "QUEST NARRATIVE AUTHORITY BLOCKED: " + ex.Message;
                UnityEngine.Debug.LogError(Status + "\n" + ex);
                return false;
            }
        }
    }
}
