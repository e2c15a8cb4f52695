/*
 * Runs the source-style world map panel on each GUI pass. It draws the map from the shared runtime
 * map state, then handles input in a fixed order: tab clicks, search entry, travel confirmation,
 * on-screen buttons, back, pointer picks, and finally navigation and confirm. The map's State
 * field works as a step-by-step flow: province overview, province selected, location identified,
 * horse choice, travel confirmation, executing and completed. Travel is dispatched only when the
 * destination matches the stored selection, and a per-frame guard stops one confirm press from
 * being consumed twice. Artifact quest dungeons are also compiled here on demand, checked for four
 * levels, and cached with a SHA-256 of their canonical JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Draws first and then acts on input. Most handled branches return at once, so one input is
    /// not passed on to a later branch in the same pass.
    /// </summary>
    private void DrawSourceWorldMap()
    {
        vanilla.BeginWorldMapPresentation();
        var map = game.Universal.WorldMap;
        // SingleOrDefault throws if two provinces share an id. It gives null when no province is
        // chosen, for example after Exit clears SelectedProvinceId, and both location lists below
        // are then empty.
        ArenaProvinceDefinitionV01? province = travelLocations.Provinces
            .SingleOrDefault(value => value.ProvinceId == map.SelectedProvinceId);
        // The empty-text search gives the list that is drawn on the map and used for pointer picks
        // and Up/Down cycling. The second search uses the typed text and only matters in the
        // search state.
        IReadOnlyList<ArenaWorldLocationDefinitionV02> filteredLocations = province is null
            ? Array.Empty<ArenaWorldLocationDefinitionV02>()
            : travelLocations.Search(province.ProvinceId, string.Empty, map.RevealedLocationIds);
        IReadOnlyList<ArenaWorldLocationDefinitionV02> searchResults = province is null
            ? Array.Empty<ArenaWorldLocationDefinitionV02>()
            : travelLocations.Search(province.ProvinceId, map.SearchText, map.RevealedLocationIds);
        // Looked up across all locations, not only the selected province, so a stale id from
        // elsewhere still resolves.
        ArenaWorldLocationDefinitionV02? selected = travelLocations.Locations
            .SingleOrDefault(value => value.LocationId == map.SelectedLocationId);
        // While searching, the highlighted result replaces the stored selection. The clamp turns
        // an index of 7 with 3 results into 2, and a negative index into 0.
        if (map.State == ArenaWorldMapStateV01.SearchResults)
        {
            selected = searchResults.Count == 0
                ? null
                : searchResults[Math.Clamp(map.SearchResultIndex, 0, searchResults.Count - 1)];
        }

        // The three travel states share one text built from a live travel plan, so the distance
        // and arrival time follow the current selection.
        string legend = map.State switch {
            ArenaWorldMapStateV01.ProvinceOverview =>
                "Choose a province. Click or use movement and Confirm.",
            ArenaWorldMapStateV01.ProvinceSelected =>
                "Choose a location. The scroll button opens Search.",
            ArenaWorldMapStateV01.SearchResults =>
                searchResults.Count == 0 ? "No matching revealed location." :
                $"{searchResults.Count} match(es). Up/Down select, Enter to Confirm.",
            ArenaWorldMapStateV01.LocationIdentified => WorldMapTravelInformation(selected),
            ArenaWorldMapStateV01.HorseChoice => WorldMapTravelInformation(selected),
            ArenaWorldMapStateV01.TravelConfirmation => WorldMapTravelInformation(selected),
            ArenaWorldMapStateV01.TravelExecuting => "Preparing the source destination map...",
            ArenaWorldMapStateV01.TravelCompleted => "Travel complete. Confirm returns to gameplay.",
            _ => "World map"
        };
        MapTabHover(out bool mapHovered, out bool worldHovered);
        // -1 means no province is under the pointer; hover is only tracked on the province
        // overview.
        int hoverProvince = -1;
        if (map.State == ArenaWorldMapStateV01.ProvinceOverview && vanilla.TryPointer(out Vector2Int hoverPointer))
            hoverProvince = vanilla.Compositor.RaceMap.ProvinceAt(hoverPointer.x, hoverPointer.y);
        ArenaSourceWorldMapButtonV01 hoveredButton = ArenaSourceWorldMapButtonV01.None;
        // The travel, search and exit buttons are only hover-tested once a province is chosen,
        // matching the click handling below.
        if (province != null && vanilla.TryPointer(out Vector2Int buttonPointer))
            hoveredButton = ArenaClassicGameStartRendererV01.SourceWorldMapButtonAt(buttonPointer);
        vanilla.ComposeWorldMap(map, province, selected, filteredLocations, legend,
            mapHovered, worldHovered, hoverProvince, hoveredButton, selectedWorldMapButton);
        // Leaving for the local map clears the button highlight so it does not persist when the
        // world map is reopened.
        if (vanilla.Click(ArenaClassicGameStartRendererV01.MapLocalTabRectangle, classicInput))
        {
            selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
            SwitchSourcePanel("AUTOMAP");
            return;
        }
        // A click on the world tab is swallowed with no effect, since this panel is already
        // showing.
        if (vanilla.Click(ArenaClassicGameStartRendererV01.MapWorldTabRectangle, classicInput)) return;
        // While searching, the search handler owns all input, so back, pointer and navigation
        // handling below never run in this state.
        if (map.State == ArenaWorldMapStateV01.SearchResults)
        {
            HandleWorldMapSearchEntry(map, searchResults);
            return;
        }
        // Confirm in the confirmation state is handled before the buttons. Travel is queued as a
        // loading operation, and the shared frame stamp makes any later confirm check in the same
        // frame return false.
        if (map.State == ArenaWorldMapStateV01.TravelConfirmation &&
            ConsumeWorldMapConfirm(Event.current, IntentDown(ArenaInputIntentV01.Confirm), Time.frameCount, ref sourceWorldMapConfirmFrame))
        {
            if (selected is null)
            {
                Status = "WORLD MAP — CHOOSE A LOCATION BEFORE TRAVELING";
                AddMessage("Choose a location before traveling.");
                return;
            }
            // Dispatch moves the state to TravelExecuting before the work is queued, so the legend
            // shows the preparing text while loading.
            DispatchWorldMapTravelConfirmation(map, selected, destination =>
                QueueLoadingOperation("Travelling", () => ExecuteWorldTravel(destination, true)));
            return;
        }
        if (province is not null && vanilla.TryPointer(out Vector2Int buttonPoint))
        {
            // The pointer position is read again here; clicking requires both a button under the
            // pointer and a click inside that button's rectangle.
            ArenaSourceWorldMapButtonV01 button = ArenaClassicGameStartRendererV01.SourceWorldMapButtonAt(buttonPoint);
            if (button != ArenaSourceWorldMapButtonV01.None &&
                vanilla.Click(ArenaClassicGameStartRendererV01.WorldMapButtonRectangle(button), classicInput))
            {
                // Remembered so the composer can draw the pressed button on the next pass.
                selectedWorldMapButton = button;
                switch (button)
                {
                    case ArenaSourceWorldMapButtonV01.Travel:
                        if (selected is null)
                        {
                            Status = "WORLD MAP — CHOOSE A LOCATION BEFORE TRAVELING";
                            AddMessage("Choose a location before traveling.");
                            return;
                        }
                        // Storing the id makes it match the selection exactly, which
                        // DispatchWorldMapTravelConfirmation requires before it will travel.
                        map.SelectedLocationId = selected.LocationId;
                        // The Travel button goes straight to confirmation from any state that
                        // shows the buttons; the Confirm key in HorseChoice only prompts.
                        map.State = ArenaWorldMapStateV01.TravelConfirmation;
                        Status = "WORLD MAP — ENTER TO CONFIRM TRAVEL";
                        return;
                    case ArenaSourceWorldMapButtonV01.Search:
                        // Each entry to search starts from empty text and the first result.
                        map.SearchText = string.Empty;
                        map.SearchResultIndex = 0;
                        map.State = ArenaWorldMapStateV01.SearchResults;
                        return;
                    case ArenaSourceWorldMapButtonV01.Exit:
                        // Exit clears both ids, so on the next pass the province resolves to null
                        // and the buttons stop responding.
                        map.State = ArenaWorldMapStateV01.ProvinceOverview;
                        map.SelectedProvinceId = string.Empty;
                        map.SelectedLocationId = string.Empty;
                        selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
                        return;
                }
            }
        }
        // Back steps one stage back in the flow. The overview and the completed stage close the
        // panel, and TravelExecuting falls back to HorseChoice the same way confirmation does.
        if (ConsumeSourceMenuBack())
        {
            switch (map.State)
            {
                case ArenaWorldMapStateV01.ProvinceOverview:
                    CloseSourcePanel();
                    break;
                case ArenaWorldMapStateV01.ProvinceSelected:
                    map.State = ArenaWorldMapStateV01.ProvinceOverview;
                    map.SelectedProvinceId = string.Empty;
                    map.SelectedLocationId = string.Empty;
                    break;
                case ArenaWorldMapStateV01.LocationIdentified:
                    map.State = ArenaWorldMapStateV01.ProvinceSelected;
                    map.SelectedLocationId = string.Empty;
                    break;
                case ArenaWorldMapStateV01.HorseChoice:
                    map.State = ArenaWorldMapStateV01.LocationIdentified;
                    break;
                case ArenaWorldMapStateV01.TravelConfirmation:
                case ArenaWorldMapStateV01.TravelExecuting:
                    map.State = ArenaWorldMapStateV01.HorseChoice;
                    break;
                case ArenaWorldMapStateV01.TravelCompleted:
                    CloseSourcePanel();
                    break;
            }
            return;
        }
        if (TryConsumeSourcePointer(out Vector2Int point))
        {
            // Any map click clears the button highlight, even one that hits nothing.
            selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
            if (map.State == ArenaWorldMapStateV01.ProvinceOverview)
            {
                // The race map gives a province index for the pixel, matched to a definition by
                // ProvinceIndex and not by id. A miss leaves the state unchanged and falls through
                // to navigation.
                int hitProvinceIndex = vanilla.Compositor.RaceMap.ProvinceAt(point.x, point.y);
                ArenaProvinceDefinitionV01? hit = travelLocations.Provinces
                    .SingleOrDefault(value => value.ProvinceIndex == hitProvinceIndex);
                if (hit is not null)
                {
                    map.SelectedProvinceId = hit.ProvinceId;
                    map.SelectedLocationId = string.Empty;
                    map.State = ArenaWorldMapStateV01.ProvinceSelected;
                    return;
                }
            }
            else if ((map.State == ArenaWorldMapStateV01.ProvinceSelected ||
                      map.State == ArenaWorldMapStateV01.LocationIdentified ||
                      map.State == ArenaWorldMapStateV01.HorseChoice ||
                      map.State == ArenaWorldMapStateV01.TravelConfirmation))
            {
                // Picking a location from a later stage, including confirmation, resets the flow
                // to LocationIdentified for the new pick.
                ArenaWorldLocationDefinitionV02? hit = SelectVisibleWorldLocationAt(filteredLocations, point);
                if (hit is not null)
                {
                    map.SelectedLocationId = hit.LocationId;
                    map.State = ArenaWorldMapStateV01.LocationIdentified;
                    return;
                }
            }
        }
        // Menu navigation is signed, with negative meaning up. Up takes precedence when both
        // directions are present.
        int menuNavigation = ConsumeSourceMenuNavigation();
        bool up = menuNavigation < 0 || IntentDown(ArenaInputIntentV01.MoveUp);
        bool down = menuNavigation > 0 || IntentDown(ArenaInputIntentV01.MoveDown);
        if (map.State == ArenaWorldMapStateV01.ProvinceOverview && (up || down))
        {
            // Cycles with wrap-around. With 9 provinces, up from index 0 gives (0-1+9)%9 = 8. With
            // nothing selected, FindIndex gives -1, so down gives 0 and up gives 7.
            int index = travelLocations.Provinces.FindIndex(value => value.ProvinceId == map.SelectedProvinceId);
            int delta = up ? -1 : 1;
            ArenaProvinceDefinitionV01 next = travelLocations.Provinces[
                (index + delta + travelLocations.Provinces.Count) % travelLocations.Provinces.Count];
            map.SelectedProvinceId = next.ProvinceId;
        }
        else if (map.State == ArenaWorldMapStateV01.ProvinceSelected &&
                 IntentDown(ArenaInputIntentV01.Search))
        {
            map.SearchText = string.Empty;
            map.SearchResultIndex = 0;
            map.State = ArenaWorldMapStateV01.SearchResults;
        }
        else if (map.State == ArenaWorldMapStateV01.LocationIdentified && (up || down))
        {
            if (filteredLocations.Count != 0)
            {
                // The same wrap arithmetic is used over the drawn locations. An unknown current id
                // gives -1, so down lands on the first location.
                int index = filteredLocations.ToList().FindIndex(value => value.LocationId == map.SelectedLocationId);
                int delta = up ? -1 : 1;
                map.SelectedLocationId = filteredLocations[
                    (index + delta + filteredLocations.Count) % filteredLocations.Count].LocationId;
            }
        }
        else if (ConsumeWorldMapConfirm(Event.current, IntentDown(ArenaInputIntentV01.Confirm), Time.frameCount, ref sourceWorldMapConfirmFrame)) switch (map.State)
        {
            case ArenaWorldMapStateV01.ProvinceOverview when province is not null:
                map.State = ArenaWorldMapStateV01.ProvinceSelected;
                break;
            case ArenaWorldMapStateV01.ProvinceSelected:
                // Enters the first drawn location. If the province has no revealed locations, the
                // state stays put.
                ArenaWorldLocationDefinitionV02? firstLocation = filteredLocations.FirstOrDefault();
                if (firstLocation is not null)
                {
                    map.SelectedLocationId = firstLocation.LocationId;
                    map.State = ArenaWorldMapStateV01.LocationIdentified;
                }
                break;
            case ArenaWorldMapStateV01.LocationIdentified:
                map.State = ArenaWorldMapStateV01.HorseChoice;
                break;
            case ArenaWorldMapStateV01.HorseChoice:
                // Confirm does not leave this stage; only the Travel button moves on to
                // confirmation.
                Status = "WORLD MAP — SELECT THE HORSE TO TRAVEL";
                AddMessage("Select the horse to begin your journey.");
                break;
            case ArenaWorldMapStateV01.TravelConfirmation:
                if (selected is null)
                {
                    Status = "WORLD MAP — CHOOSE A LOCATION BEFORE TRAVELING";
                    AddMessage("Choose a location before traveling.");
                    break;
                }
                // This path runs travel directly, without the loading queue used by the earlier
                // confirmation branch.
                DispatchWorldMapTravelConfirmation(map, selected, destination =>
                    ExecuteWorldTravel(destination, true));
                break;
            case ArenaWorldMapStateV01.TravelCompleted:
                CloseSourcePanel();
                break;
        }
    }

    /// <summary>
    /// Accepts a Return or keypad Enter KeyDown, or the bound Confirm intent. It refuses used
    /// events and any second call with the same frame number. For example, a second call in frame
    /// 120 returns false even for a fresh event. A KeyDown event is marked used so other GUI
    /// handlers ignore it.
    /// </summary>
    public static bool ConsumeWorldMapConfirm(
        Event current,
        bool boundConfirm,
        int frame,
        ref int consumedFrame)
    {
        bool keyboard = current.type == EventType.KeyDown &&
                        (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
        if (current.type == EventType.Used || (!keyboard && !boundConfirm) ||
            consumedFrame == frame)
            return false;
        consumedFrame = frame;
        if (current.type == EventType.KeyDown) current.Use();
        return true;
    }

    /// <summary>
    /// Does nothing and returns false unless the map is in confirmation and the destination id
    /// equals SelectedLocationId under ordinal comparison. The state is already TravelExecuting
    /// when the callback runs.
    /// </summary>
    public static bool DispatchWorldMapTravelConfirmation(
        ArenaWorldMapRuntimeStateV01 map,
        ArenaWorldLocationDefinitionV02 destination,
        Action<ArenaWorldLocationDefinitionV02> executeTravel)
    {
        if (map.State != ArenaWorldMapStateV01.TravelConfirmation ||
            destination is null ||
            !string.Equals(map.SelectedLocationId, destination.LocationId, StringComparison.Ordinal))
            return false;
        map.State = ArenaWorldMapStateV01.TravelExecuting;
        executeTravel(destination);
        return true;
    }

    private string WorldMapTravelInformation(ArenaWorldLocationDefinitionV02? location)
    {
        // Falls back to a generic prompt while the game or terrain data is not loaded, or when
        // nothing is selected.
        if (location is null || game is null || travelTerrain is null)
            return "Choose a location, then select the horse to travel.";
        if (string.Equals(game.Universal.WorldMap.CurrentLocationId, location.LocationId, StringComparison.Ordinal))
            return "You are here. The sextant searches; Exit returns to Tamriel.";
        try
        {
            // Plans the trip from the current map and RPG state to get the distance and the
            // projected world minutes for arrival. A planning failure of this exception type is
            // shown as unavailable instead of escaping into drawing.
            var terrain = ArenaOriginalTravelRuntimeV03.Plan(
                game.Universal.WorldMap, game.Rpg, travelLocations, travelTerrain, location.LocationId);
            string arrival = ArenaOriginalWorldClockRuntimeV01.FormatDateTime(terrain.ProjectedWorldMinutes);
            string action = game.Universal.WorldMap.State == ArenaWorldMapStateV01.TravelConfirmation
                ? "Enter to Confirm travel."
                : "Select the horse to travel.";
            return $"{location.LocationClass}; {terrain.DistanceKilometers} km. Arrive {arrival}. {action}";
        }
        catch (InvalidOperationException)
        {
            return "This location is not currently available for travel.";
        }
    }

    /// <summary>
    /// True only when some artifact-recovery quest instance names this map as its primary or
    /// secondary target. A blank id or a missing game gives false.
    /// </summary>
    private bool IsArtifactQuestDungeonMap(string mapId) =>
        game is not null &&
        !string.IsNullOrWhiteSpace(mapId) &&
        game.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(value =>
            value.Family == ArenaQuestFamilyV01.ArtifactRecovery &&
            (value.TargetMapId == mapId || value.SecondaryTargetMapId == mapId));

    /// <summary>
    /// Gives 64 lowercase hex characters with no separators, hashed over the UTF-8 bytes.
    /// </summary>
    private static string Sha256Utf8HexLower(string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)))
            .Replace("-", string.Empty).ToLowerInvariant();
    }

    private ArenaArtifactDungeonRuntimeMapV01 RequireArtifactDungeonRuntimeMap(string mapId)
    {
        // Only quest-bound dungeon maps may be compiled here; any other id throws with the id
        // appended.
        if (!IsArtifactQuestDungeonMap(mapId))
            throw new InvalidOperationException("ARTIFACT_DUNGEON_QUEST_BINDING_REQUIRED:" + mapId);
        if (artifactDungeonCache.TryGetValue(mapId, out var cached)) return cached;
        // The source catalog and binding registry are built once and reused for every later
        // dungeon.
        artifactDungeonSourceCatalog ??= ArenaWorldMapSourceCatalogBuilderV01.Build(wildernessSourceRoot);
        artifactDungeonBindings ??= ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonBindingRegistry(
            wildernessSourceRoot, artifactDungeonSourceCatalog);
        // Single throws unless exactly one binding targets this map, and the production record
        // lookup below does the same.
        var binding = artifactDungeonBindings.Bindings.Single(value =>
            string.Equals(value.DestinationMapId, mapId, StringComparison.Ordinal));
        // The override names only this binding's province and slot, so only this dungeon is built
        // in the four-level form.
        var overrideState = new ArenaProceduralDungeonFourLevelOverrideStateV01(
            "ARENA_PROCEDURAL_DUNGEON_FOUR_LEVEL_OVERRIDE_STATE_V01",
            new[] { new ArenaProceduralDungeonFourLevelOverrideKeyV01(binding.ProvinceIndex, binding.SourceSlot) });
        var productionCatalog = ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonProductionCatalog(
            artifactDungeonBindings, artifactDungeonSourceCatalog, overrideState);
        var sourceRecord = productionCatalog.Records.Single(value =>
            string.Equals(value.MapId, mapId, StringComparison.Ordinal));
        var request = ArenaWorldDungeonLocationCompilerV01.BuildProceduralDungeonCompositionRequest(
            binding, artifactDungeonBindings, artifactDungeonSourceCatalog, overrideState);
        var result = ArenaRandomDungeonMapCompositorV01.Compose(wildernessSourceRoot, request, null);
        var package = ArenaNormalizedMapImporterV02.ImportPreparedLayers(
            ArenaWorldMapSourceCatalogBuilderV01.ToImportRequest(
                productionCatalog, sourceRecord, wildernessSourceRoot),
            result.PreparedImport);
        // Checks that the levels are exactly 0 to 3 and that there are at least three down and
        // three up transitions, one for each adjacent pair. Otherwise it throws before anything is
        // cached.
        if (package.Levels.Count != 4 ||
            !package.Levels.Select(value => value.LevelIndex).OrderBy(value => value)
                .SequenceEqual(new[] { 0, 1, 2, 3 }) ||
            package.LevelTransitions.Count(value => value.Kind == "LEVEL_DOWN") < 3 ||
            package.LevelTransitions.Count(value => value.Kind == "LEVEL_UP") < 3)
            throw new InvalidOperationException("ARTIFACT_DUNGEON_FOUR_LEVEL_OVERRIDE_POSTCONDITION_FAILED:" + mapId);
        var manifest = ArenaMapPackageCompilerV02.BuildRuntimeManifest(sourceRecord, package);
        string json = ArenaNormalizedMapImporterV02.SerializeCanonical(package);
        var record = new ArenaArtifactDungeonRuntimeMapV01 {
            MapId = mapId,
            LocationId = binding.LocationId,
            ArrivalAnchorId = binding.ArrivalAnchorId,
            Package = package,
            Manifest = manifest,
            PackageJson = json,
            PackageSha256 = Sha256Utf8HexLower(json)
        };
        // Added only after every check passes, so a failed build is not cached and is attempted
        // again on the next call.
        artifactDungeonCache.Add(mapId, record);
        return record;
    }
}
