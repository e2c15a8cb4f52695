/*
 * Moves the player between world locations and handles the world-map search and journal screens.
 * ExecuteWorldTravel plans a trip and checks for a lethal interruption. It then loads the
 * destination, either as a registered map or as an artifact quest dungeon that
 * LoadArtifactDungeonRuntimeMap resolves through RequireArtifactDungeonRuntimeMap. The plan is
 * committed to the world and RPG state only after the loaded map passes its checks, and then time,
 * quest and arrival updates run. The dungeon path lazily builds a source catalog and binding
 * registry, reuses them across map ids, and caches each finished dungeon by map id. The search and
 * journal handlers run per GUI event and use frame-number fields so that a key is acted on once
 * per frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
    IArenaMapTransitionActivationSinkV01,
    IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Builds, or returns from artifactDungeonCache, the four-level runtime map for one artifact
    /// quest dungeon id. Map ids that are not artifact quest dungeons throw before any work is
    /// done. A map is added to the cache only after its four-level check passes, so a failed build
    /// is not cached and is attempted again on the next call.
    /// </summary>
    private ArenaArtifactDungeonRuntimeMapV01
        RequireArtifactDungeonRuntimeMap(string mapId)
    {
        if (!IsArtifactQuestDungeonMap(mapId))
        {
            throw new InvalidOperationException(
                "ARTIFACT_DUNGEON_QUEST_BINDING_REQUIRED:" + mapId);
        }

        // On a cache hit the earlier instance is returned as is, without rebuilding or rechecking.
        if (artifactDungeonCache.TryGetValue(mapId,
            out ArenaArtifactDungeonRuntimeMapV01 cached))
        {
            return cached;
        }

        // The catalog and binding registry are built on the first uncached call and shared by
        // every later dungeon id.
        artifactDungeonSourceCatalog ??=
            ArenaWorldMapSourceCatalogBuilderV01.Build(
                wildernessSourceRoot);
        artifactDungeonBindings ??=
            ArenaWorldDungeonLocationCompilerV01
                .BuildProceduralDungeonBindingRegistry(
                    wildernessSourceRoot,
                    artifactDungeonSourceCatalog);
        // Single requires exactly one binding whose destination is this map id; none or several
        // make LINQ throw.
        ArenaProceduralDungeonLocationBindingV01 binding =
            artifactDungeonBindings.Bindings.Single(value =>
                string.Equals(
                    value.DestinationMapId,
                    mapId,
                    StringComparison.Ordinal));
        // The override state holds only this binding's province and slot key. The production
        // catalog and the composition request below are therefore built with the four-level
        // override applied to this dungeon alone.
        ArenaProceduralDungeonFourLevelOverrideStateV01 fourLevelState =
            new(
                "ARENA_PROCEDURAL_DUNGEON_FOUR_LEVEL_OVERRIDE_STATE_V01",
                new[]
                {
                    new ArenaProceduralDungeonFourLevelOverrideKeyV01(
                        binding.ProvinceIndex,
                        binding.SourceSlot)
                });
        ArenaWorldMapSourceCatalogV01 productionCatalog =
            ArenaWorldDungeonLocationCompilerV01
                .BuildProceduralDungeonProductionCatalog(
                    artifactDungeonBindings,
                    artifactDungeonSourceCatalog,
                    fourLevelState);
        // Exactly one production record must carry the map id, or Single throws.
        ArenaWorldMapSourceRecordV01 sourceRecord =
            productionCatalog.Records.Single(value =>
                string.Equals(
                    value.MapId,
                    mapId,
                    StringComparison.Ordinal));
        ArenaRandomDungeonCompositionRequestV01 request =
            ArenaWorldDungeonLocationCompilerV01
                .BuildProceduralDungeonCompositionRequest(
                    binding,
                    artifactDungeonBindings,
                    artifactDungeonSourceCatalog,
                    fourLevelState);
        ArenaRandomDungeonCompositeResultV01 composite =
            ArenaRandomDungeonMapCompositorV01.Compose(
                wildernessSourceRoot,
                request);
        // The prepared layers from the compositor are imported under the request derived from the
        // production record, giving the normalized package.
        ArenaNormalizedMapPackage package =
            ArenaNormalizedMapImporterV02.ImportPreparedLayers(
                ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                    productionCatalog,
                    sourceRecord,
                    wildernessSourceRoot),
                composite.PreparedImport);
        // Requires four levels whose indexes, once sorted, are exactly 0,1,2,3, plus at least
        // three LEVEL_DOWN and three LEVEL_UP transitions. That is at least one of each kind per
        // adjacent level pair (0-1, 1-2, 2-3). Indexes 0,1,2,2 or only two LEVEL_UP transitions
        // fail.
        bool exactFourLevels =
            package.Levels.Count == 4 &&
            package.Levels.Select(value => value.LevelIndex)
                .OrderBy(value => value)
                .SequenceEqual(new[] { 0, 1, 2, 3 }) &&
            package.LevelTransitions.Count(value =>
                value.Kind == "LEVEL_DOWN") >= 3 &&
            package.LevelTransitions.Count(value =>
                value.Kind == "LEVEL_UP") >= 3;
        if (!exactFourLevels)
        {
            throw new InvalidOperationException(
                "ARTIFACT_DUNGEON_FOUR_LEVEL_OVERRIDE_POSTCONDITION_FAILED:" +
                mapId);
        }
        ArenaMapPackageManifestV01 manifest =
            ArenaMapPackageCompilerV02.BuildRuntimeManifest(
                sourceRecord,
                package);
        // The hash is taken over this same canonical JSON, so PackageSha256 matches the
        // PackageJson text handed to the loader.
        string packageJson =
            ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        ArenaArtifactDungeonRuntimeMapV01 runtimeMap = new()
        {
            MapId = mapId,
            LocationId = binding.LocationId,
            ArrivalAnchorId = binding.ArrivalAnchorId,
            Package = package,
            Manifest = manifest,
            PackageJson = packageJson,
            PackageSha256 = Sha256Utf8HexLower(packageJson)
        };
        artifactDungeonCache.Add(mapId, runtimeMap);
        return runtimeMap;
    }

    /// <summary>
    /// Works out the level, arrival anchor and exact arrival point for an artifact dungeon, then
    /// asks MapLoader to load the cached package with simulation installed. Saved state wins only
    /// when restoring without forced arrival placement. Otherwise a missing anchor falls back to
    /// the level's player start anchor, and a ":cell:" anchor is turned into a concrete arrival
    /// cell and point.
    /// </summary>
    private ArenaProductionMapLoadResultUnityV01
        LoadArtifactDungeonRuntimeMap(
            ArenaWorldRuntimeStateV01 world,
            string mapId,
            string requestedLevelId,
            string requestedArrivalId,
            ArenaMapPositionV01? explicitArrivalPoint,
            bool restoreExistingState,
            bool placePlayerAtArrival,
            string suppressTransitionCellId = "")
    {
        if (MapLoader == null)
        {
            throw new InvalidOperationException(
                "ARTIFACT_DUNGEON_MAP_LOADER_REQUIRED");
        }

        ArenaArtifactDungeonRuntimeMapV01 runtimeMap =
            RequireArtifactDungeonRuntimeMap(mapId);
        // Only a null level id falls back to the package's single starting level; Single throws if
        // there is not exactly one.
        string levelId = requestedLevelId ?? runtimeMap.Package.Levels.Single(
            value => value.IsStartingLevel).LevelId;
        string anchorId = requestedArrivalId ?? "";
        ArenaMapPositionV01? exactPoint = explicitArrivalPoint;
        // This branch needs all three conditions: restoring, not placing at arrival, and a saved
        // entry for the map. It replaces the level and point with the saved ones and derives the
        // anchor from the cell at the saved position.
        if (restoreExistingState && !placePlayerAtArrival &&
            world.Maps.TryGetValue(mapId,
                out ArenaPersistentMapStateV01 persisted))
        {
            levelId = persisted.LastLevelId;
            exactPoint = persisted.PlayerPosition;
            anchorId = CellIdAt(
                runtimeMap.Package,
                levelId,
                persisted.PlayerPosition,
                persisted);
        }
        else if (string.IsNullOrWhiteSpace(anchorId))
        {
            // Each level must have exactly one player start anchor for this fallback to succeed.
            anchorId = runtimeMap.Package.PlayerStartAnchors.Single(value =>
                string.Equals(
                    value.LevelId,
                    levelId,
                    StringComparison.Ordinal)).AnchorId;
        }
        // A cell-style anchor with no exact point is parsed into a cell destination and resolved
        // against the package into an arrival cell and point.
        if (!exactPoint.HasValue &&
            anchorId.Contains(":cell:", StringComparison.Ordinal))
        {
            ArenaMapCellDestinationV01 destination =
                ArenaMapTransitionDestinationRuntimeV01.ParseCell(
                    anchorId);
            ArenaMapTransitionArrivalV01 arrival =
                ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(
                    runtimeMap.Package,
                    destination);
            // The parsed destination cell becomes the suppressed transition cell unless the caller
            // already supplied one.
            if (string.IsNullOrWhiteSpace(suppressTransitionCellId))
            {
                suppressTransitionCellId = destination.CellId;
            }
            anchorId = arrival.ArrivalCellId;
            exactPoint = arrival.ArrivalPoint;
        }

        // A new map generation id is drawn for every load request.
        return MapLoader.LoadPackage(
            runtimeMap.Package,
            runtimeMap.Manifest,
            runtimeMap.PackageJson,
            world,
            new ArenaProductionMapLoadRequestV01(
                runtimeMap.MapId,
                runtimeMap.LocationId,
                levelId,
                anchorId,
                runtimeMap.PackageSha256,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                restoreExistingState,
                placePlayerAtArrival,
                exactPoint,
                suppressTransitionCellId),
            installSimulation: true);
    }
    /// <summary>
    /// Executes an original Arena travel action. Candidate topography is
    /// generated, imported, validated, and published before any RPG clock or
    /// world destination changes.
    /// </summary>
    private void ExecuteWorldTravel(
        ArenaWorldLocationDefinitionV02 destination,
        bool allowQuestInterception = true)
    {
        // Travel needs the game, the loader and the terrain data; missing any of them throws
        // before anything changes.
        if (game == null || MapLoader == null || travelTerrain == null)
        {
            throw new InvalidOperationException(
                "WORLD_TRAVEL_PRODUCT_STATE_REQUIRED");
        }

        ArenaWorldMapRuntimeStateV01 world = game.Universal.WorldMap;
        // Travelling to the current location changes no clock or position; the map just returns to
        // its summary state.
        if (string.Equals(
            world.CurrentLocationId,
            destination.LocationId,
            StringComparison.Ordinal))
        {
            world.State = ArenaWorldMapStateV01.TravelSummary;
            Status = "WORLD TRAVEL - ALREADY AT " + destination.DisplayName;
            AddMessage("You are already here.");
            return;
        }

        // The travel action is dispatched to quests first. If the result queues the forced Jagar
        // travel, the destination is stored in deferredQuestTravelLocationId and the map closes
        // without planning. Passing false skips this dispatch entirely.
        if (allowQuestInterception &&
            ArenaQuestNarrativeProductRuntimeV01.IsForcedJagarTravelQueued(
                DispatchQuestEvent(
                    ArenaQuestEventKindV01.TravelAction,
                    questEvent =>
                    {
                        questEvent.LocationId = destination.LocationId;
                    })))
        {
            deferredQuestTravelLocationId = destination.LocationId;
            world.State = ArenaWorldMapStateV01.Inactive;
            CloseSourcePanel();
            Status = "JAGAR ENCOUNTER — TRAVEL DEFERRED UNTIL PLAYBACK";
            return;
        }

        try
        {
            // Everything up to a commit call only plans and loads; world and RPG time change only
            // at CommitInterrupted or Commit.
            ArenaOriginalTravelPlanV03 plan =
                ArenaOriginalTravelRuntimeV03.Plan(
                    world,
                    game.Rpg,
                    travelLocations,
                    travelTerrain,
                    destination.LocationId);
            // A projected lethal interruption commits the interrupted variant and returns without
            // loading the destination map.
            ArenaOriginalTravelInterruptionV03 interruption =
                ArenaOriginalTravelRuntimeV03.ProjectLethalInterruption(world, game.Rpg, plan);
            if (interruption != null)
            {
                ArenaOriginalTravelCommitResultV03 interrupted =
                    ArenaOriginalTravelRuntimeV03.CommitInterrupted(world, game.Rpg, plan, interruption);
                if (!interrupted.Committed)
                {
                    throw new InvalidOperationException("WORLD_TRAVEL_INTERRUPTION_COMMIT_FAILED:" + interrupted.Code);
                }
                // After the committed time change, class day effects advance from the expected to
                // the projected minutes, spell effects advance by the minutes actually elapsed,
                // and vitals are reloaded from the RPG state. Universal time is mirrored to the
                // dungeon before the clock projection is presented.
                PlayableController?.AdvanceClassDayEffects(plan.ExpectedWorldMinutes, interruption.ProjectedWorldMinutes);
                PlayableController?.AdvanceActorSpellEffects(interruption.MinutesAdvanced);
                PlayableController?.RefreshCanonicalVitalsFromRpg();
                ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
                ArenaWorldClockProjectionV02 interruptedClock =
                    ArenaWorldClockProductProjectionV02.Project(game.Universal.Engines, world,
                        travelLocations, travelTerrain);
                MapLoader.ApplyWorldClockPresentation(interruptedClock);
                CloseSourcePanel();
                SynchronizeCanonicalPlayerState();
                AddMessage("You did not survive the journey.");
                Status = "WORLD TRAVEL INTERRUPTED BY DEATH";
                return;
            }
            // An unregistered destination map stops here before any state capture, load or commit.
            if (!MapLoader.HasRegisteredMap(plan.DestinationMapId))
            {
                AddMessage("That destination is not available.");
                world.State = ArenaWorldMapStateV01.TravelSummary;
                return;
            }

            // The arrival notice is built before loading, so a failure here lands in the catch
            // with nothing loaded or committed.
            IReadOnlyList<string> travelArrivalMessages =
                ArenaInProcessRegistryContentProviderV01
                    .RequireTravelArrivalNotice(
                        destination.DisplayName,
                        plan.ProjectedWorldMinutes,
                        plan.FinalTravelDays);
            ArenaWorldRuntimeStateV01 worldRuntime =
                game.Universal.WorldRuntime;
            // The current map's state is captured into the world runtime before the load. A saved
            // entry for the destination then switches the load to restore mode.
            MapLoader.CaptureCurrentState(worldRuntime);
            bool restorePersistent =
                worldRuntime.Maps.ContainsKey(
                    plan.DestinationMapId);
            // Artifact dungeons are loaded at their starting level with arrival placement forced,
            // so a saved position is not used even when restoring. Other destinations go through
            // the loader's registered-map path.
            ArenaProductionMapLoadResultUnityV01 loaded =
                IsArtifactQuestDungeonMap(plan.DestinationMapId)
                    ? LoadArtifactDungeonRuntimeMap(
                        worldRuntime,
                        plan.DestinationMapId,
                        null,
                        plan.DestinationArrivalAnchorId,
                        null,
                        restorePersistent,
                        true)
                    : MapLoader.LoadRegisteredMap(
                        worldRuntime,
                        plan.DestinationMapId,
                        arrivalAnchorId:
                            plan.DestinationArrivalAnchorId,
                        sessionId: activeSessionId,
                        worldInstanceGenerationId:
                            session.WorldInstanceGenerationId,
                        mapGenerationId:
                            NextMapGenerationId(),
                        restoreExistingState:
                            restorePersistent,
                        installSimulation: true);
            // The load must report PASS, match the plan's map and location ids, and leave no
            // unload residue. A mismatch throws into the catch, and Commit is not reached.
            if (!string.Equals(
                    loaded.Result,
                    "PASS",
                    StringComparison.Ordinal) ||
                !string.Equals(
                    loaded.MapId,
                    plan.DestinationMapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    loaded.LocationId,
                    plan.DestinationLocationId,
                    StringComparison.Ordinal) ||
                loaded.UnloadResidueCount != 0)
            {
                throw new InvalidOperationException(
                    "WORLD_TRAVEL_DESTINATION_LOAD_POSTCONDITION_FAILED");
            }
            ClearTransientAudioAfterDestinationLoad();

            // Commit runs only after the destination loaded and passed the checks above; a failed
            // commit throws and is reported by the catch.
            ArenaOriginalTravelCommitResultV03 commit =
                ArenaOriginalTravelRuntimeV03.Commit(world, game.Rpg, plan);
            if (!commit.Committed)
            {
                throw new InvalidOperationException(
                    "WORLD_TRAVEL_FOUNDATION_COMMIT_FAILED:" +
                    commit.Code);
            }
            // Same time update as the interrupted path, but driven by the full plan's projected
            // minutes and elapsed minutes.
            PlayableController?.AdvanceClassDayEffects(plan.ExpectedWorldMinutes, plan.ProjectedWorldMinutes);
            PlayableController?.AdvanceActorSpellEffects(plan.MinutesAdvanced);
            PlayableController?.RefreshCanonicalVitalsFromRpg();
            ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
            ArenaWorldClockProjectionV02 arrivalClock =
                ArenaWorldClockProductProjectionV02.Project(game.Universal.Engines, world,
                    travelLocations, travelTerrain);
            MapLoader.ApplyWorldClockPresentation(arrivalClock);
            // The automap package, projection and map id are cleared so none of them carries over
            // from the previous map.
            loadedWorldMapId = plan.DestinationMapId;
            currentAutomapPackage = null;
            currentAutomapProjection = null;
            currentAutomapPackageMapId = "";
            RefreshCitizenDialogueContext();
            PlayableController
                ?.SynchronizePlayerTransformProjection();
            SynchronizeCanonicalPlayerState();
            ApplyClassicWorldViewport(true);
            world.State = ArenaWorldMapStateV01.Inactive;
            CloseSourcePanel();
            // Arrival messages are stored first and shown only after the quest arrival events and
            // any story intro have been started.
            pendingTravelArrivalMessages = travelArrivalMessages;
            DispatchQuestEvent(
                ArenaQuestEventKindV01.ExactLocationArrival,
                questEvent =>
                {
                    questEvent.LocationId = loaded.LocationId;
                    questEvent.MapId = loaded.MapId;
                    questEvent.LevelId = loaded.LevelId;
                });
            DispatchQuestLocationArrival(loaded);
            TryBeginStoryLocationIntro(loaded.LocationId);
            PresentTravelArrivalMessages();
            Status =
                "WORLD TRAVEL ARRIVAL — " +
                destination.DisplayName;
        }
        catch (Exception exception)
        {
            // Any exception from planning through arrival returns the map to its summary state
            // with the message in Status.
            world.State = ArenaWorldMapStateV01.TravelSummary;
            Status = "WORLD TRAVEL FAILED: " + exception.Message;
            AddMessage("Travel could not be completed.");
        }
    }

    /// <summary>
    /// Returns false and leaves the map untouched when there are no results. Otherwise it clamps
    /// the result index into range and opens the Details view for that location. For example, index
    /// 5 with 3 results becomes 2.
    /// </summary>
    public static bool SelectWorldMapSearchResult(
        ArenaWorldMapRuntimeStateV01 map,
        IReadOnlyList<ArenaWorldLocationDefinitionV02> searchResults)
    {
        if (searchResults.Count == 0)
        {
            return false;
        }
        map.SearchResultIndex = Math.Clamp(
            map.SearchResultIndex,
            0,
            searchResults.Count - 1);
        map.SelectedLocationId =
            searchResults[map.SearchResultIndex].LocationId;
        map.State = ArenaWorldMapStateV01.Details;
        return true;
    }

    /// <summary>
    /// Starts search with empty text at index 0 and records the opening frame for
    /// HandleWorldMapSearchEntry.
    /// </summary>
    private void BeginWorldMapSearch(
        ArenaWorldMapRuntimeStateV01 map)
    {
        map.SearchText = "";
        map.SearchResultIndex = 0;
        map.State = ArenaWorldMapStateV01.Search;
        sourceWorldMapSearchOpenedFrame = Time.frameCount;
    }

    /// <summary>
    /// Handles one GUI event while search is open. The order of checks is: the opening frame, back,
    /// row navigation, confirm, then typed keys; each stops at the first that applies. During the
    /// frame search was opened, key-down events are consumed and ignored, so the key that opened
    /// search is not also handled as search input.
    /// </summary>
    private void HandleWorldMapSearchEntry(
        ArenaWorldMapRuntimeStateV01 map,
        IReadOnlyList<ArenaWorldLocationDefinitionV02> searchResults)
    {
        Event input = Event.current;
        if (sourceWorldMapSearchOpenedFrame == Time.frameCount)
        {
            if (input.type == EventType.KeyDown)
            {
                input.Use();
            }
            return;
        }
        if (ConsumeSourceMenuBack())
        {
            map.State = ArenaWorldMapStateV01.Options;
            map.SearchText = "";
            map.SearchResultIndex = 0;
            selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
            return;
        }

        int row = ConsumeSourceMenuNavigation(true);
        if (row != 0)
        {
            if (searchResults.Count > 0)
            {
                // Navigation wraps around. Adding the count keeps the value non-negative when
                // stepping back from 0: with 3 results, index 0 and row -1 give (0-1+3)%3 = 2.
                map.SearchResultIndex = (map.SearchResultIndex + row + searchResults.Count)
                    % searchResults.Count;
            }
            return;
        }
        if (ConsumeWorldMapConfirm(
                input,
                IntentDown(ArenaInputIntentV01.Confirm),
                Time.frameCount,
                ref sourceWorldMapConfirmFrame))
        {
            if (SelectWorldMapSearchResult(map, searchResults))
            {
                selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
            }
            return;
        }
        if (input.type != EventType.KeyDown ||
            !ApplyWorldMapSearchKey(
                map,
                searchResults,
                input.keyCode,
                input.character))
        {
            return;
        }
        if (map.State == ArenaWorldMapStateV01.Details)
        {
            selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
        }
        // Enter stamps sourceWorldMapConfirmFrame with this frame, the same ref field
        // ConsumeWorldMapConfirm receives.
        if (input.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
        {
            sourceWorldMapConfirmFrame = Time.frameCount;
        }
        input.Use();
    }

    /// <summary>
    /// Applies one key to the search state and returns true when the key was handled. Escape resets
    /// search and returns to Options, and Enter tries to select the current result. Backspace and
    /// printable ASCII characters from space to tilde edit the text. Every text change resets the
    /// result index to 0. A character typed once the text holds 64 characters, or any other key,
    /// returns false.
    /// </summary>
    public static bool ApplyWorldMapSearchKey(
        ArenaWorldMapRuntimeStateV01 map,
        IReadOnlyList<ArenaWorldLocationDefinitionV02> searchResults,
        KeyCode keyCode,
        char typed)
    {
        if (keyCode == KeyCode.Escape)
        {
            map.State = ArenaWorldMapStateV01.Options;
            map.SearchText = "";
            map.SearchResultIndex = 0;
            return true;
        }
        if (keyCode is KeyCode.Return or KeyCode.KeypadEnter)
        {
            SelectWorldMapSearchResult(map, searchResults);
            return true;
        }
        if (keyCode == KeyCode.Backspace)
        {
            // Backspace on empty text still counts as handled and resets the index.
            if (map.SearchText.Length > 0)
            {
                map.SearchText = map.SearchText[..^1];
            }
            map.SearchResultIndex = 0;
            return true;
        }
        if (typed >= ' ' && typed <= '~' &&
            map.SearchText.Length < 64)
        {
            map.SearchText += typed.ToString();
            map.SearchResultIndex = 0;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Starts at -1 so that paging keys are free on the first frame.
    /// </summary>
    private int sourceJournalKeyPageFrame = -1;

    /// <summary>
    /// Draws the journal and handles one GUI event for it. The page index is clamped to the current
    /// pages before composing: with 4 pages an index of 7 becomes 3, and with no pages it becomes
    /// 0. A right mouse click or back closes the panel.
    /// </summary>
    private void DrawSourceJournal()
    {
        string[] records = game.Journal.Entries
            .Select(ArenaOriginalJournalRuntimeV01.SourceRecord)
            .ToArray();
        IReadOnlyList<ArenaSourceJournalPageV01> pages =
            vanilla.SourceJournalPages(records);
        journalPageIndex = pages.Count == 0
            ? 0
            : Math.Clamp(journalPageIndex, 0, pages.Count - 1);
        vanilla.ComposeJournal(records, journalPageIndex);
        // Journal paging mirrors the source book-spread affordance while still
        // advancing only one original text page at a time.
        Event input = Event.current;
        if (input.type == EventType.MouseDown &&
            input.button == 1)
        {
            input.Use();
            CloseSourcePanel();
            return;
        }
        if (ConsumeSourceMenuBack())
        {
            CloseSourcePanel();
            return;
        }
        // Navigation is consumed on every call, and a negative or positive row pages even when
        // paging keys were already used this frame.
        int navigation = ConsumeSourceMenuNavigation(false);
        // Frame-wide key state is acted on once per frame, not once per GUI event.
        bool pagingKeysFree = sourceJournalKeyPageFrame != Time.frameCount;
        if ((pagingKeysFree &&
            (Input.GetKeyDown(KeyCode.LeftArrow) ||
            Input.GetKeyDown(KeyCode.PageUp))) ||
            navigation < 0)
        {
            sourceJournalKeyPageFrame = Time.frameCount;
            // Paging back stops at the first page.
            journalPageIndex = Math.Max(0, journalPageIndex - 1);
        }
        else if ((pagingKeysFree &&
            (IntentDown(ArenaInputIntentV01.Confirm) ||
            Input.GetKeyDown(KeyCode.Space) ||
            Input.GetKeyDown(KeyCode.RightArrow) ||
            Input.GetKeyDown(KeyCode.PageDown))) ||
            navigation > 0)
        {
            sourceJournalKeyPageFrame = Time.frameCount;
            // Paging forward on the last page closes the journal instead of moving past it.
            if (journalPageIndex + 1 < pages.Count)
            {
                journalPageIndex++;
            }
            else
            {
                CloseSourcePanel();
            }
        }
        else if (TryConsumeSourcePointerIn(
            ArenaClassicGameStartRendererV01.JournalMoreRectangle))
        {
            // The original MORE panel is a one-page advance; never skip unread
            // journal content under the same pointer activation.
            if (journalPageIndex + 1 < pages.Count)
            {
                journalPageIndex++;
            }
            else
            {
                CloseSourcePanel();
            }
        }
    }

}
