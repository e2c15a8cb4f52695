/*
 * Runs the world-map travel flow, world-map search input, journal paging and the rest/wait panel
 * with its timed rest sequence. Travel plans the journey and checks for a lethal interruption. It
 * then loads the destination, either an artifact dungeon through LoadArtifactDungeonRuntimeMap or
 * a registered map, and checks the load result before it commits travel and advances clocks and
 * effects. Search input passes keys to ApplyWorldMapSearchKey and selection to
 * SelectWorldMapSearchResult. Resting flows from DrawSourceRest through ExecuteSourceRest into
 * activeRestSequence, which UpdateSourceRestSequence steps one hour per three presentation cycles,
 * sharing restHours, selectedRestOption and the rest timer fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.WorldRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Resolves the level, arrival id and arrival point in a fixed order, then builds a load
        /// request and hands the package to MapLoader. A saved position wins only when restoring
        /// without placing the player at arrival. Otherwise the requested arrival id is used, or
        /// the level's single start anchor. The result is returned unchecked; ExecuteWorldTravel
        /// verifies it.
        /// </summary>
        TesArenaRemake.UnityPrototype.WorldRuntime.ArenaProductionMapLoadResultUnityV01 LoadArtifactDungeonRuntimeMap(
            TesArenaRemake.Foundation.GameStart.ArenaWorldRuntimeStateV01 world,
            string mapId,
            string requestedLevelId,
            string requestedArrivalId,
            TesArenaRemake.Foundation.GameStart.ArenaMapPositionV01? explicitArrivalPoint,
            bool restoreExistingState,
            bool placePlayerAtArrival,
            string suppressTransitionCellId = "")
        {
            // Fails before any package lookup or id resolution takes place.
            if (MapLoader == null) throw new InvalidOperationException("ARTIFACT_DUNGEON_MAP_LOADER_REQUIRED");
            var artifact = RequireArtifactDungeonRuntimeMap(mapId);
            // A null level means the package's single starting level. Single throws when there is
            // no starting level or more than one.
            var levelId = requestedLevelId ?? artifact.Package.Levels.Single(value => value.IsStartingLevel).LevelId;
            var arrivalId = requestedArrivalId ?? "";
            var arrivalPoint = explicitArrivalPoint;
            // Restoring without placing at arrival replaces the level, the arrival point (even an
            // explicit one) and the arrival id with the persisted values. The id becomes the cell
            // under the saved position.
            if (restoreExistingState && !placePlayerAtArrival && world.Maps.TryGetValue(mapId, out var persistedState))
            {
                levelId = persistedState.LastLevelId;
                arrivalPoint = persistedState.PlayerPosition;
                arrivalId = CellIdAt(artifact.Package, levelId, persistedState.PlayerPosition);
            }
            else if (string.IsNullOrWhiteSpace(arrivalId))
            {
                // Runs only when no arrival id was given. It picks the one player start anchor
                // whose level id matches ordinally, and Single throws on zero or several matches.
                arrivalId = artifact.Package.PlayerStartAnchors.Single(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal)).AnchorId;
            }
            // A cell-form arrival id with no point is parsed and resolved to a concrete arrival
            // cell and point. The parsed cell becomes the suppressed transition cell unless the
            // caller already supplied one.
            if (!arrivalPoint.HasValue && arrivalId.Contains(":cell:", StringComparison.Ordinal))
            {
                var destination = TesArenaRemake.Foundation.GameStart.ArenaMapTransitionDestinationRuntimeV01.ParseCell(arrivalId);
                var resolved = TesArenaRemake.Foundation.GameStart.ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(artifact.Package, destination);
                if (string.IsNullOrWhiteSpace(suppressTransitionCellId)) suppressTransitionCellId = destination.CellId;
                arrivalId = resolved.ArrivalCellId;
                arrivalPoint = resolved.ArrivalPoint;
            }
            // Each request consumes a fresh map generation id from NextMapGenerationId. It is
            // paired with the package hash, the active session id and the session's world instance
            // generation.
            var request = new TesArenaRemake.Foundation.GameStart.ArenaProductionMapLoadRequestV01(
                artifact.MapId,
                artifact.LocationId,
                levelId,
                arrivalId,
                artifact.PackageSha256,
                activeSessionId,
                session.WorldInstanceGenerationId,
                NextMapGenerationId(),
                restoreExistingState,
                placePlayerAtArrival,
                arrivalPoint,
                suppressTransitionCellId);
            return MapLoader.LoadPackage(
                artifact.Package,
                artifact.Manifest,
                artifact.PackageJson,
                world,
                request);
        }

        /// <summary>
        /// Order matters: an early exit if already at the destination, then quest interception,
        /// planning, a lethal-interruption check, an availability check, capture of the current
        /// map, the destination load with postcondition checks, and only then the travel commit.
        /// Any exception inside the try returns the map to Travel state with a failure status.
        /// </summary>
        void ExecuteWorldTravel(TesArenaRemake.Foundation.GameStart.ArenaWorldLocationDefinitionV02 destination, bool allowQuestInterception = true)
        {
            // These checks sit outside the try, so a missing dependency propagates to the caller
            // instead of being reported as a travel failure.
            if (game == null || MapLoader == null || travelTerrain == null)
                throw new InvalidOperationException("WORLD_TRAVEL_PRODUCT_STATE_REQUIRED");
            var map = game.Universal.WorldMap;
            // Travelling to the current location ordinally matches here; no time passes and the
            // map returns to Travel state.
            if (string.Equals(map.CurrentLocationId, destination.LocationId, StringComparison.Ordinal))
            {
                map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Travel;
                Status = "WORLD TRAVEL - ALREADY AT " + destination.SourceName;
                AddMessage("You are already here.");
                return;
            }
            // The TravelToLocation quest event is dispatched on every attempt when interception is
            // allowed. Travel stops only when the returned result shows a forced Jagar travel
            // queued. The destination is then kept in deferredQuestTravelLocationId and the map
            // drops to Overview.
            if (allowQuestInterception && ArenaQuestNarrativeProductRuntimeV01.IsForcedJagarTravelQueued(DispatchQuestEvent(
                TesArenaRemake.Foundation.GameStart.ArenaQuestEventKindV01.TravelToLocation,
                questEvent => questEvent.LocationId = destination.LocationId)))
            {
                deferredQuestTravelLocationId = destination.LocationId;
                map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Overview;
                CloseSourcePanel();
                Status = "JAGAR ENCOUNTER — TRAVEL DEFERRED UNTIL PLAYBACK";
                return;
            }
            try
            {
                // The plan is computed from the world map, RPG state, known locations and terrain;
                // nothing is committed yet.
                var plan = TesArenaRemake.Foundation.GameStart.ArenaOriginalTravelRuntimeV03.Plan(
                    map,
                    game.Rpg,
                    travelLocations,
                    travelTerrain,
                    destination.LocationId);
                // A non-null projection means the journey ends in death. The interrupted commit
                // replaces the normal path and no destination map is loaded.
                var interruption = TesArenaRemake.Foundation.GameStart.ArenaOriginalTravelRuntimeV03
                    .ProjectLethalInterruption(map, game.Rpg, plan);
                if (interruption != null)
                {
                    var interrupted = TesArenaRemake.Foundation.GameStart.ArenaOriginalTravelRuntimeV03
                        .CommitInterrupted(map, game.Rpg, plan, interruption);
                    if (!interrupted.Committed)
                        throw new InvalidOperationException("WORLD_TRAVEL_INTERRUPTION_COMMIT_FAILED:" + interrupted.Code);
                    // Class-day effects span from the expected to the projected minute, and spell
                    // effects advance by the minutes actually travelled. Vitals, dungeon time and
                    // the clock presentation are then refreshed in the same order as a successful
                    // arrival.
                    PlayableController?.AdvanceClassDayEffects(plan.ExpectedWorldMinutes, interruption.ProjectedWorldMinutes);
                    PlayableController?.AdvanceActorSpellEffects(interruption.MinutesAdvanced);
                    PlayableController?.RefreshCanonicalVitalsFromRpg();
                    TesArenaRemake.Foundation.GameStart.ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
                    var interruptedProjection = TesArenaRemake.Foundation.GameStart.ArenaWorldClockProductProjectionV02.Project(
                        game.Universal.Engines, map, travelLocations, travelTerrain);
                    MapLoader.ApplyWorldClockPresentation(interruptedProjection);
                    CloseSourcePanel();
                    SynchronizeCanonicalPlayerState();
                    AddMessage("You did not survive the journey.");
                    Status = "WORLD TRAVEL INTERRUPTED BY DEATH";
                    return;
                }
                // An unregistered destination leaves the map in Travel state with nothing
                // committed and no load attempted.
                if (!MapLoader.HasRegisteredMap(plan.DestinationMapId))
                {
                    AddMessage("That destination is not available.");
                    map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Travel;
                    return;
                }
                // Product panel work is only a preflight; do not mutate journal, auto-map, world clock, terrain, or RPG travel state unless load/commit succeeds.
                var arrivalMessages = TesArenaRemake.Foundation.GameStart.ArenaInProcessRegistryContentProviderV01
                    .RequireTravelArrivalNotice(destination.SourceName, plan.ProjectedWorldMinutes, plan.FinalTravelDays);
                var world = game.Universal.WorldRuntime;
                // The current map is captured into the world runtime before the switch. The check
                // below then treats a destination with a saved entry as a restore.
                MapLoader.CaptureCurrentState(world);
                var restoreExistingState = world.Maps.ContainsKey(plan.DestinationMapId);
                // Both branches place the player at the plan's arrival anchor. For artifact
                // dungeons, passing true means the persisted-position branch in
                // LoadArtifactDungeonRuntimeMap is skipped even when restoring.
                var loaded = IsArtifactQuestDungeonMap(plan.DestinationMapId)
                    ? LoadArtifactDungeonRuntimeMap(
                        world,
                        plan.DestinationMapId,
                        requestedLevelId: null,
                        requestedArrivalId: plan.DestinationArrivalAnchorId,
                        explicitArrivalPoint: null,
                        restoreExistingState,
                        true)
                    : MapLoader.LoadRegisteredMap(
                        world,
                        plan.DestinationMapId,
                        requestedLevelId: null,
                        requestedArrivalId: plan.DestinationArrivalAnchorId,
                        arrivalPoint: null,
                        activeSessionId,
                        session.WorldInstanceGenerationId,
                        NextMapGenerationId(),
                        restoreExistingState,
                        placePlayerAtArrival: true,
                        useSourcePostTravelBlock: true);
                // A load must report exactly "PASS", land on the planned map and location, and
                // leave no unload residue. Any mismatch throws into the catch below before the
                // travel commit.
                if (!string.Equals(loaded.Result, "PASS", StringComparison.Ordinal) ||
                    !string.Equals(loaded.MapId, plan.DestinationMapId, StringComparison.Ordinal) ||
                    !string.Equals(loaded.LocationId, plan.DestinationLocationId, StringComparison.Ordinal) ||
                    loaded.UnloadResidueCount != 0)
                    throw new InvalidOperationException("WORLD_TRAVEL_DESTINATION_LOAD_POSTCONDITION_FAILED");
                // Transient audio is cleared only after the destination load has been verified.
                ClearTransientAudioAfterDestinationLoad();
                // The commit advances travel state, with the guildhall step deferred.
                var committed = TesArenaRemake.Foundation.GameStart.ArenaOriginalTravelRuntimeV03.Commit(
                    map,
                    game.Rpg,
                    plan,
                    deferGuildhall: true);
                if (!committed.Committed)
                    throw new InvalidOperationException("WORLD_TRAVEL_FOUNDATION_COMMIT_FAILED:" + committed.Code);
                // After a normal arrival, class-day effects run from the expected to the projected
                // minute and spell effects by the minutes advanced. This matches the interrupted
                // path.
                PlayableController?.AdvanceClassDayEffects(plan.ExpectedWorldMinutes, plan.ProjectedWorldMinutes);
                PlayableController?.AdvanceActorSpellEffects(plan.MinutesAdvanced);
                PlayableController?.RefreshCanonicalVitalsFromRpg();
                TesArenaRemake.Foundation.GameStart.ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
                var updatedProjection = TesArenaRemake.Foundation.GameStart.ArenaWorldClockProductProjectionV02.Project(
                    game.Universal.Engines, map, travelLocations, travelTerrain);
                MapLoader.ApplyWorldClockPresentation(updatedProjection);
                // The cached automap package, projection and map id are reset so nothing from the
                // previous map is reused.
                loadedWorldMapId = plan.DestinationMapId;
                currentAutomapPackage = null;
                currentAutomapProjection = null;
                currentAutomapPackageMapId = "";
                RefreshCitizenDialogueContext();
                PlayableController?.SynchronizePlayerTransformProjection();
                SynchronizeCanonicalPlayerState();
                ApplyClassicWorldViewport(true);
                map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Overview;
                CloseSourcePanel();
                // Arrival messages are stored now and presented only after the quest events below
                // have been dispatched.
                pendingTravelArrivalMessages = arrivalMessages;
                // The event uses the loaded ids, which the postcondition check has already tied to
                // the plan's map and location.
                DispatchQuestEvent(
                    TesArenaRemake.Foundation.GameStart.ArenaQuestEventKindV01.LocationEntered,
                    questEvent =>
                    {
                        questEvent.LocationId = loaded.LocationId;
                        questEvent.MapId = loaded.MapId;
                        questEvent.LevelId = loaded.LevelId;
                    });
                DispatchQuestLocationArrival(loaded);
                TryBeginStoryLocationIntro(loaded.LocationId);
                PresentTravelArrivalMessages();
                Status = "WORLD TRAVEL ARRIVAL — " + destination.SourceName;
            }
            catch (Exception exception)
            {
                // Any failure after the early checks lands here, which returns the map to Travel
                // state and tells the player travel failed.
                map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Travel;
                Status = "WORLD TRAVEL FAILED: " + exception.Message;
                AddMessage("Travel could not be completed.");
            }
        }
        /// <summary>
        /// Clamps the stored index into the result list before selecting; for example, index 5 with
        /// 3 results becomes 2. An empty list returns false and leaves the state unchanged.
        /// </summary>
        public static bool SelectWorldMapSearchResult(
            TesArenaRemake.Foundation.GameStart.ArenaWorldMapRuntimeStateV01 map,
            IReadOnlyList<TesArenaRemake.Foundation.GameStart.ArenaWorldLocationDefinitionV02> searchResults)
        {
            if (searchResults.Count == 0) return false;
            map.SearchResultIndex = Math.Clamp(map.SearchResultIndex, 0, searchResults.Count - 1);
            map.SelectedLocationId = searchResults[map.SearchResultIndex].LocationId;
            map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.LocationSelected;
            return true;
        }

        /// <summary>
        /// Handles one search-entry input per call, checking back, then navigation, then confirm,
        /// then a typed key. Each handled route returns, so one event never triggers two actions.
        /// </summary>
        void HandleWorldMapSearchEntry(
            TesArenaRemake.Foundation.GameStart.ArenaWorldMapRuntimeStateV01 map,
            IReadOnlyList<TesArenaRemake.Foundation.GameStart.ArenaWorldLocationDefinitionV02> searchResults)
        {
            var input = UnityEngine.Event.current;
            if (ConsumeSourceMenuBack())
            {
                // Backing out clears the query and index and returns to the Destination state.
                map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Destination;
                map.SearchText = "";
                map.SearchResultIndex = 0;
                selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
                return;
            }
            var intent = ConsumeSourceMenuNavigation(true);
            if (intent != 0)
            {
                if (searchResults.Count > 0)
                    map.SearchResultIndex = (map.SearchResultIndex + intent + searchResults.Count) % searchResults.Count;
                return;
            }
            // The confirm check shares sourceWorldMapConfirmFrame by reference with the Return-key
            // path below, which records the frame when Enter is handled as a key.
            if (ConsumeWorldMapConfirm(
                input,
                IntentDown(TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01.Activate),
                UnityEngine.Time.frameCount,
                ref sourceWorldMapConfirmFrame))
            {
                if (SelectWorldMapSearchResult(map, searchResults)) selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
                return;
            }
            // Only KeyDown events that ApplyWorldMapSearchKey reports as handled reach the code
            // below; other events are left unused.
            if (input.type != EventType.KeyDown || !ApplyWorldMapSearchKey(map, searchResults, input.keyCode, input.character))
                return;
            if (map.State == TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.LocationSelected)
                selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
            if (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter)
                sourceWorldMapConfirmFrame = UnityEngine.Time.frameCount;
            input.Use();
        }

        /// <summary>
        /// Returns true when the key was handled: Escape resets to Destination, Return/Enter
        /// selects (even when there are no results), Backspace trims, and printable ASCII 32–126
        /// appends. Every edit resets the result index to 0.
        /// </summary>
        public static bool ApplyWorldMapSearchKey(
            TesArenaRemake.Foundation.GameStart.ArenaWorldMapRuntimeStateV01 map,
            IReadOnlyList<TesArenaRemake.Foundation.GameStart.ArenaWorldLocationDefinitionV02> searchResults,
            KeyCode keyCode,
            char typed)
        {
            if (keyCode == KeyCode.Escape)
            {
                map.State = TesArenaRemake.Foundation.GameStart.ArenaWorldMapStateV01.Destination;
                map.SearchText = "";
                map.SearchResultIndex = 0;
                return true;
            }
            if (keyCode == KeyCode.Return || keyCode == KeyCode.KeypadEnter)
            {
                SelectWorldMapSearchResult(map, searchResults);
                return true;
            }
            if (keyCode == KeyCode.Backspace)
            {
                // On an empty query Backspace changes no text but still resets the index and
                // counts as handled.
                if (map.SearchText.Length > 0) map.SearchText = map.SearchText[..^1];
                map.SearchResultIndex = 0;
                return true;
            }
            // The query is capped at 64 characters; a 65th printable character returns false, so
            // the event is not consumed.
            if (typed >= 32 && typed <= 126 && map.SearchText.Length < 64)
            {
                map.SearchText += typed.ToString();
                map.SearchResultIndex = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the journal pages from the entries on every call, then handles one navigation
        /// input. Moving forward past the last page, by key, intent or the "more" rectangle, closes
        /// the panel.
        /// </summary>
        void DrawSourceJournal()
        {
            var records = game.Journal.Entries.Select(TesArenaRemake.Foundation.GameStart.ArenaOriginalJournalRuntimeV01.SourceRecord).ToArray();
            var pages = vanilla.SourceJournalPages(records);
            // The index is clamped before composing so ComposeJournal always receives a valid
            // page. For example, index 5 with 2 pages becomes 1, and no pages gives 0.
            journalPageIndex = pages.Count == 0 ? 0 : Math.Clamp(journalPageIndex, 0, pages.Count - 1);
            vanilla.ComposeJournal(records, journalPageIndex);
            var input = UnityEngine.Event.current;
            // A right mouse click closes the journal and consumes the event.
            if (input.type == EventType.MouseDown && input.button == 1)
            {
                input.Use();
                CloseSourcePanel();
                return;
            }
            if (ConsumeSourceMenuBack()) { CloseSourcePanel(); return; }
            var sourceNavigation = ConsumeSourceMenuNavigation(false);
            if (UnityEngine.Input.GetKeyDown(KeyCode.LeftArrow) || UnityEngine.Input.GetKeyDown(KeyCode.PageUp) || sourceNavigation < 0)
            {
                // Paging back stops at the first page rather than closing.
                journalPageIndex = Math.Max(0, journalPageIndex - 1);
                return;
            }
            if (IntentDown(TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01.Activate) ||
                UnityEngine.Input.GetKeyDown(KeyCode.Space) ||
                UnityEngine.Input.GetKeyDown(KeyCode.RightArrow) ||
                UnityEngine.Input.GetKeyDown(KeyCode.PageDown) ||
                sourceNavigation > 0)
            {
                if (journalPageIndex + 1 < pages.Count) journalPageIndex++;
                else CloseSourcePanel();
                return;
            }
            // A pointer press inside the "more" rectangle acts like forward navigation.
            if (!TryConsumeSourcePointerIn(ArenaClassicGameStartRendererV01.JournalMoreRectangle)) return;
            if (journalPageIndex + 1 < pages.Count) journalPageIndex++;
            else CloseSourcePanel();
        }

        /// <summary>
        /// Has two modes. In duration entry, digits typed here set restHours before resting. In
        /// option choice, option 0 opens duration entry and option 1 waits at once with the current
        /// restHours.
        /// </summary>
        void DrawSourceRest()
        {
            if (restDurationEntryActive)
            {
                vanilla.ComposeRestDurationEntry(restDurationEntry);
                var entryEvent = UnityEngine.Event.current;
                if (IntentDown(TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01.Back)) { CancelSourceRestDurationEntry(); return; }
                if (IntentDown(TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01.Activate))
                {
                    // A valid entry sets the hours, resets the option to 0 (Rest), leaves entry
                    // mode and starts resting. An invalid entry is cleared and entry mode stays
                    // active.
                    if (TesArenaRemake.Foundation.GameStart.ArenaRestDurationSequenceV01.TryParseSourceEntry(restDurationEntry, out var parsedHours))
                    { restHours = parsedHours; selectedRestOption = 0; restDurationEntryActive = false; restDurationEntry = ""; ExecuteSourceRest(); }
                    else restDurationEntry = "";
                    return;
                }
                if (entryEvent.type == EventType.MouseDown && entryEvent.button == 1) { entryEvent.Use(); CancelSourceRestDurationEntry(); return; }
                if (entryEvent.type != EventType.KeyDown) return;
                if (entryEvent.keyCode == KeyCode.Escape) { entryEvent.Use(); CancelSourceRestDurationEntry(); return; }
                // Backspace removes the last digit and is consumed even when the entry is empty.
                if (entryEvent.keyCode == KeyCode.Backspace) { if (restDurationEntry.Length > 0) restDurationEntry = restDurationEntry[..^1]; entryEvent.Use(); return; }
                // The Enter key repeats the Activate-intent logic but also consumes the event.
                if (entryEvent.keyCode == KeyCode.Return || entryEvent.keyCode == KeyCode.KeypadEnter) { if (TesArenaRemake.Foundation.GameStart.ArenaRestDurationSequenceV01.TryParseSourceEntry(restDurationEntry, out var parsedHours)) { restHours = parsedHours; selectedRestOption = 0; restDurationEntryActive = false; restDurationEntry = ""; ExecuteSourceRest(); } else restDurationEntry = ""; entryEvent.Use(); return; }
                var typed = entryEvent.character;
                // Only digits are accepted and at most two, so "99" is the longest entry.
                // TryParseSourceEntry decides which values are valid.
                if (typed >= '0' && typed <= '9' && restDurationEntry.Length < 2) { restDurationEntry += typed; entryEvent.Use(); }
                return;
            }
            vanilla.ComposeRestCampOptions();
            var input = UnityEngine.Event.current;
            if (IntentDown(TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01.Back)) { CloseSourcePanel(); return; }
            if (IntentDown(TesArenaRemake.Foundation.GameStart.ArenaInputIntentV01.Activate))
            { if (selectedRestOption == 0) BeginRestDurationEntry(); else ExecuteSourceRest(); return; }
            if (input.type == EventType.MouseDown && input.button == 1) { input.Use(); CloseSourcePanel(); return; }
            if (input.type == EventType.KeyDown)
            {
                if (input.keyCode == KeyCode.Escape) { input.Use(); CloseSourcePanel(); return; }
                if (input.keyCode == KeyCode.Return || input.keyCode == KeyCode.KeypadEnter) { input.Use(); if (selectedRestOption == 0) BeginRestDurationEntry(); else ExecuteSourceRest(); return; }
            }
            var sourceNavigation = ConsumeSourceMenuNavigation(false);
            // Navigation clamps between the two options without wrapping; for example, moving down
            // from option 1 stays on 1.
            if (sourceNavigation != 0) { selectedRestOption = Math.Clamp(selectedRestOption + sourceNavigation, 0, 1); return; }
            if (!TryConsumeSourcePointer(out var point)) return;
            // A pointer hit selects and acts immediately; results other than 0 or 1 are ignored.
            var option = ArenaClassicGameStartRendererV01.RestCampOptionAt(point);
            if (option == 0) { selectedRestOption = 0; BeginRestDurationEntry(); }
            else if (option == 1) { selectedRestOption = 1; ExecuteSourceRest(); }
        }

        void BeginRestDurationEntry()
        {
            restDurationEntryActive = true;
            restDurationEntry = "";
        }

        /// <summary>
        /// Leaves entry mode and discards partial digits while keeping the rest panel open.
        /// </summary>
        void CancelSourceRestDurationEntry()
        {
            restDurationEntryActive = false;
            restDurationEntry = "";
        }

        /// <summary>
        /// Option 1 maps to Wait and anything else to Rest. The universal clock is mirrored into
        /// the dungeon before BeginRest, and the controller state is copied back into game.Dungeon.
        /// A sequence that finishes at once closes the panel. Otherwise it becomes
        /// activeRestSequence, simulation is paused and presentation timing begins.
        /// </summary>
        void ExecuteSourceRest()
        {
            // Without a controller or game, the call returns silently and the panel stays open.
            if (PlayableController == null || game == null) return;
            var mode = selectedRestOption == 1
                ? TesArenaRemake.Foundation.PlayableRuntime.ArenaRestModeV02.Wait
                : TesArenaRemake.Foundation.PlayableRuntime.ArenaRestModeV02.Rest;
            TesArenaRemake.Foundation.GameStart.ArenaCanonicalWorldTimeV01.MirrorUniversalToDungeon(game);
            var sequence = PlayableController.BeginRest(registry, game.Rpg, mode, restHours);
            game.Dungeon = PlayableController.State;
            if (sequence.IsComplete)
            {
                // A sequence reported complete must carry a result; Disease outcomes show no
                // message here.
                var completed = sequence.Result ?? throw new InvalidOperationException("REST_SEQUENCE_RESULT_MISSING");
                if (completed.Outcome != TesArenaRemake.Foundation.PlayableRuntime.ArenaRestOutcomeV02.Disease)
                    AddMessage(completed.Message);
                CloseSourcePanel();
                return;
            }
            CloseSourcePanel();
            activeRestSequence = sequence;
            restPresentationCycle = 0;
            // The first timing cycle ends one SourceRestPresentationCycleSeconds from now in real
            // time.
            restNextPresentationAt = UnityEngine.Time.realtimeSinceStartup + SourceRestPresentationCycleSeconds;
            restElapsedMessage = SourceElapsedRestMessage(0);
            // Expiry stays 0 while resting; it is set to a real deadline only when the sequence
            // finishes.
            restElapsedMessageExpiresAt = 0;
            ApplyProductSimulationPause(true);
            Status = "RESTING — 0 HOURS PASSED";
        }

        /// <summary>
        /// Returns false only when no rest is active. Otherwise it advances real-time cycles and
        /// performs one rest step on every third cycle, so one hour passes per three cycle lengths
        /// of real time.
        /// </summary>
        bool UpdateSourceRestSequence()
        {
            var sequence = activeRestSequence;
            if (sequence == null) return false;
            if (PlayableController == null || game == null)
                throw new InvalidOperationException("ACTIVE_REST_PRODUCT_RUNTIME_MISSING");
            if (UnityEngine.Time.realtimeSinceStartup < restNextPresentationAt) return true;
            restPresentationCycle++;
            restNextPresentationAt = UnityEngine.Time.realtimeSinceStartup + SourceRestPresentationCycleSeconds;
            if (restPresentationCycle < 3) return true;
            restPresentationCycle = 0;
            // The minute is captured before AdvanceRest so that class-day effects and weather can
            // span exactly the committed hour.
            var previousMinute = game.Universal.WorldMap.WorldMinutes;
            var step = PlayableController.AdvanceRest(sequence);
            game.Dungeon = PlayableController.State;
            if (step.AdvancedHour)
            {
                // Each advanced hour applies 60 minutes of spell effects. CommitRestTime then
                // moves the world clock before the new WorldMinutes is read.
                PlayableController.AdvanceActorSpellEffects(60);
                TesArenaRemake.Foundation.GameStart.ArenaCanonicalWorldTimeV01.CommitRestTime(game);
                PlayableController.AdvanceClassDayEffects(previousMinute, game.Universal.WorldMap.WorldMinutes);
                TesArenaRemake.Foundation.GameStart.ArenaOriginalWeatherRuntimeV01.AdvanceAcrossTime(game.Universal.WorldMap, game.Rpg, previousMinute, game.Universal.WorldMap.WorldMinutes);
                var projection = TesArenaRemake.Foundation.GameStart.ArenaWorldClockProductProjectionV02.Project(
                    game.Universal.Engines,
                    game.Universal.WorldMap,
                    travelLocations,
                    travelTerrain);
                MapLoader?.ApplyWorldClockPresentation(projection);
            }
            restElapsedMessage = SourceElapsedRestMessage(step.CompletedHours);
            // The plural follows the count: 1 gives "1 HOUR PASSED", 2 gives "2 HOURS PASSED".
            Status = "RESTING — " + step.CompletedHours + " HOUR" + (step.CompletedHours == 1 ? "" : "S") + " PASSED";
            if (!step.SequenceComplete) return true;
            // On completion the sequence and timers are cleared, and the elapsed message is kept
            // for one more cycle length.
            var result = step.Result ?? throw new InvalidOperationException("REST_SEQUENCE_RESULT_MISSING");
            activeRestSequence = null;
            restPresentationCycle = 0;
            restNextPresentationAt = 0;
            restElapsedMessageExpiresAt = UnityEngine.Time.realtimeSinceStartup + SourceRestPresentationCycleSeconds;
            // Completed and Resumed outcomes raise the RestCompleted quest event without a
            // message. Other outcomes except Disease show their message, and the status always
            // shows the result message.
            if (result.Outcome == TesArenaRemake.Foundation.PlayableRuntime.ArenaRestOutcomeV02.Completed ||
                result.Outcome == TesArenaRemake.Foundation.PlayableRuntime.ArenaRestOutcomeV02.Resumed)
                DispatchQuestEvent(TesArenaRemake.Foundation.GameStart.ArenaQuestEventKindV01.RestCompleted);
            else if (result.Outcome != TesArenaRemake.Foundation.PlayableRuntime.ArenaRestOutcomeV02.Disease)
                AddMessage(result.Message);
            // Unpauses the simulation that ExecuteSourceRest paused when the timed sequence began.
            ApplyProductSimulationPause(false);
            Status = result.Message;
            return true;
        }

        /// <summary>
        /// Uses the singular only for exactly one; for example, 0 gives "0 hours passed..." and 1
        /// gives "1 hour passed...".
        /// </summary>
        static string SourceElapsedRestMessage(int completedHours)
        {
            return completedHours == 1 ? "1 hour passed..." : completedHours + " hours passed...";
        }
    }
}
