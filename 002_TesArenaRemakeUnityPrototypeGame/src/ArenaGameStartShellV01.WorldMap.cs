/*
 * Drives two map panels of the game-start shell: typed notes on the automap, and the world-map
 * travel flow. Automap keystrokes build a text buffer that is either committed as an annotation in
 * the shared universal state or discarded, and either path resets the shared drag and entry
 * fields. The world-map routine composes the frame first and then reads input in a fixed priority:
 * tab clicks, search entry, travel confirmation, map buttons, back, pointer picks, navigation and
 * finally confirm, most of them returning once handled. The map's state value decides which inputs
 * apply, moving from geographic overview through province, location, travel information and
 * confirmation to traveling. Public static helpers cover location hit-testing, once-per-frame
 * confirm detection and travel dispatch, so they can be called without a shell instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Input is checked in priority order: pointer button 1 or the Activate intent commits, and
        /// Cancel discards. Only after that are raw KeyDown events read, so a bound intent wins
        /// over the same key seen as a raw event.
        /// </summary>
        void HandleAutomapAnnotationEntry()
        {
            var current = Event.current;
            if (TryConsumeSourcePointer(1, out _))
            {
                CommitAutomapAnnotation();
                return;
            }
            if (IntentDown(ArenaInputIntentV01.Activate))
            {
                CommitAutomapAnnotation();
                return;
            }
            if (IntentDown(ArenaInputIntentV01.Cancel))
            {
                CancelAutomapAnnotation();
                return;
            }
            if (current.type != EventType.KeyDown) return;
            // Use() marks the event consumed so later GUI handlers in the same pass ignore it.
            if (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter) { current.Use(); CommitAutomapAnnotation(); }
            else if (current.keyCode == KeyCode.Escape) { current.Use(); CancelAutomapAnnotation(); }
            else if (current.keyCode == KeyCode.Backspace) { if (automapAnnotationEntry.Length != 0) automapAnnotationEntry = automapAnnotationEntry[..^1]; current.Use(); }
            else
            {
                var character = current.character;
                // Control characters are skipped, and the buffer is capped at 64 characters; once
                // the cap is reached, further characters are neither added nor consumed.
                if (!char.IsControl(character) && automapAnnotationEntry.Length < 64) { automapAnnotationEntry += character; current.Use(); }
            }
        }

        void CommitAutomapAnnotation()
        {
            // A note is stored only when a game exists, the text is not blank, and a cell was
            // chosen; (-1,-1) is the no-cell marker set by CancelAutomapAnnotation.
            if (game != null && !string.IsNullOrWhiteSpace(automapAnnotationEntry) && automapAnnotationCell.x >= 0 && automapAnnotationCell.y >= 0)
            {
                var automap = game.Automap; long sequence; string id;
                // The automap's VisitSequence is incremented before use, so each note gets a fresh
                // number; e.g. 41 becomes 42 and the ID ends in ":00000042", because D8 zero-pads
                // to eight digits.
                sequence = ++automap.VisitSequence;
                id = string.Format("AUTOMAP-NOTE:{0}:{1}:{2:D8}", game.Automap.MapId, game.Automap.LevelId, sequence);
                game.Universal.AutomapAnnotations.Add(new ArenaAutomapAnnotationV01
                {
                    StableId = id,
                    MapId = game.Automap.MapId,
                    Level = game.Automap.Level,
                    Location = new ArenaPoint2(ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(automapAnnotationCell.x), ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(automapAnnotationCell.y)),
                    Text = automapAnnotationEntry.Trim()
                });
                // The new note becomes the selection, which is what
                // RemoveSelectedAutomapAnnotation acts on.
                selectedAutomapAnnotationId = id;
            }
            // Passing false keeps the zoom anchor and the just-set selection while the entry
            // fields are reset.
            CancelAutomapAnnotation(false);
        }

        /// <summary>
        /// Resets drag and entry state and marks the projection dirty so it is rebuilt. The zoom
        /// anchor, selected note and scroll offset are cleared only when clearSelection is true.
        /// </summary>
        void CancelAutomapAnnotation(bool clearSelection = true)
        {
            automapDragStart = null;
            automapDragMoved = false;
            automapProjectionDirty = true;
            if (clearSelection) automapZoomAnchor = null;
            automapAnnotationEntryActive = false;
            automapAnnotationEntry = string.Empty;
            automapAnnotationCell = new Vector2Int(-1, -1);
            if (clearSelection) { selectedAutomapAnnotationId = string.Empty; automapAnnotationScrollOffset = 0; }
        }

        void RemoveSelectedAutomapAnnotation()
        {
            // Does nothing without a game or a selected note.
            if (game == null || selectedAutomapAnnotationId.Length == 0) return;
            // Removes every annotation with the selected StableId, not just the first match.
            game.Universal.AutomapAnnotations.RemoveAll(value => value.StableId == selectedAutomapAnnotationId);
            automapProjectionDirty = true;
            selectedAutomapAnnotationId = string.Empty;
        }

        /// <summary>
        /// The hit box is 18 by 13 cells anchored 9 left and 7 above the location. RectInt.Contains
        /// includes the minimum edge and excludes the maximum, so x spans WorldX-9..WorldX+8. The
        /// nearest hit by squared distance wins, and ties go to the lower SourceSlot. Example:
        /// locations at (100,50) and (110,50) with the pointer at (105,50) both hit at distance 25,
        /// so the slot decides. Returns null when nothing contains the point.
        /// </summary>
        public static ArenaWorldLocationDefinitionV02 SelectVisibleWorldLocationAt(
            IReadOnlyList<ArenaWorldLocationDefinitionV02> visibleLocations,
            Vector2Int logical)
        {
            if (visibleLocations == null) throw new ArgumentNullException("visibleLocations");
            return visibleLocations.Where(value =>
            {
                var rectangle = new RectInt(value.WorldX - 9, value.WorldY - 7, 18, 13);
                return rectangle.Contains(logical);
            }).OrderBy(value =>
            {
                int differenceX = value.WorldX - logical.x; int differenceY = value.WorldY - logical.y;
                return differenceX * differenceX + differenceY * differenceY;
            }).ThenBy(value => value.SourceSlot).FirstOrDefault();
        }

        void DrawSourceWorldMap()
        {
            vanilla.BeginWorldMapPresentation();
            var map = game.Universal.WorldMap;
            // SingleOrDefault yields null when no province is selected, and throws if two
            // provinces share the selected ID.
            var province = travelLocations.Provinces.SingleOrDefault(value => value.ProvinceId == map.SelectedProvinceId);
            // Both lists come from the same revealed-only Search call; the first uses empty search
            // text and the second uses the typed text. Both are empty when no province is
            // selected.
            var provinceLocations = province == null ? Array.Empty<ArenaWorldLocationDefinitionV02>() : (IReadOnlyList<ArenaWorldLocationDefinitionV02>)travelLocations.Search(province.ProvinceId, string.Empty, map.RevealedLocationIds);
            var searchResults = province == null ? Array.Empty<ArenaWorldLocationDefinitionV02>() : (IReadOnlyList<ArenaWorldLocationDefinitionV02>)travelLocations.Search(province.ProvinceId, map.SearchText, map.RevealedLocationIds);
            var destination = travelLocations.Locations.SingleOrDefault(value => value.LocationId == map.SelectedLocationId);
            // While searching, the highlighted result replaces the selected location. The index is
            // clamped, so index 7 with 3 results picks the third; no results gives null.
            if (map.State == ArenaWorldMapStateV01.Searching) destination = searchResults.Count == 0 ? null : searchResults[Math.Clamp(map.SearchResultIndex, 0, searchResults.Count - 1)];
            var placeName = map.State switch
            {
                ArenaWorldMapStateV01.GeographicOverview => "Choose a province. Click or use movement and Confirm.",
                ArenaWorldMapStateV01.ProvinceMap => "Choose a location. The scroll button opens Search.",
                ArenaWorldMapStateV01.Searching => searchResults.Count == 0 ? "No matching revealed location." : string.Format("{0} match(es). Up/Down select, Enter to Confirm.", searchResults.Count),
                ArenaWorldMapStateV01.LocationMap => WorldMapTravelInformation(destination),
                ArenaWorldMapStateV01.TravelInformation => WorldMapTravelInformation(destination),
                ArenaWorldMapStateV01.ConfirmingTravel => WorldMapTravelInformation(destination),
                ArenaWorldMapStateV01.Traveling => "Preparing the source destination map...",
                ArenaWorldMapStateV01.ArrivalInformation => "Travel complete. Confirm returns to gameplay.",
                _ => "World map"
            };
            // Tab hover flags only affect how the frame is drawn.
            MapTabHover(out bool mapActionHovered, out bool mapBodyHovered);
            int hoveredProvince = -1;
            // The province under the pointer is looked up only on the geographic overview.
            if (map.State == ArenaWorldMapStateV01.GeographicOverview && vanilla.TryPointer(out var overviewPointer))
                hoveredProvince = vanilla.Compositor.RaceMap.ProvinceAt(overviewPointer.x, overviewPointer.y);
            var hoveredButton = ArenaSourceWorldMapButtonV01.None; if (province != null && vanilla.TryPointer(out var mapPointer)) hoveredButton = ArenaClassicGameStartRendererV01.SourceWorldMapButtonAt(mapPointer);
            // Composition happens before any input is read, so this frame shows the state as it
            // was before this frame's input.
            vanilla.ComposeWorldMap(map, province, destination, provinceLocations, placeName, mapActionHovered, mapBodyHovered, hoveredProvince, hoveredButton, selectedWorldMapButton);
            // The local tab switches to the automap panel; a click on the world tab, which is
            // already open, is consumed with no effect.
            if (vanilla.Click(ArenaClassicGameStartRendererV01.MapLocalTabRectangle, classicInput)) { selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None; SwitchSourcePanel("AUTOMAP"); return; }
            if (vanilla.Click(ArenaClassicGameStartRendererV01.MapWorldTabRectangle, classicInput)) return;
            // In Searching state all remaining input goes to the search handler.
            if (map.State == ArenaWorldMapStateV01.Searching) { HandleWorldMapSearchEntry(map, searchResults); return; }
            // Travel confirmed here is queued behind a "Travelling" loading operation, whereas the
            // confirm switch below calls ExecuteWorldTravel directly.
            if (map.State == ArenaWorldMapStateV01.ConfirmingTravel && ConsumeWorldMapConfirm(Event.current, IntentDown(ArenaInputIntentV01.Activate), Time.frameCount, ref sourceWorldMapConfirmFrame))
            {
                if (destination == null) { Status = "WORLD MAP — CHOOSE A LOCATION BEFORE TRAVELING"; AddMessage("Choose a location before traveling.", ArenaPlayerMessageTypeV03.System); return; }
                DispatchWorldMapTravelConfirmation(map, destination, selectedDestination => QueueLoadingOperation("Travelling", () => ExecuteWorldTravel(selectedDestination, true)));
                return;
            }
            // Map buttons respond only once a province is selected.
            if (province != null && vanilla.TryPointer(out var traveling))
            {
                var action = ArenaClassicGameStartRendererV01.SourceWorldMapButtonAt(traveling);
                if (action != ArenaSourceWorldMapButtonV01.None && vanilla.Click(ArenaClassicGameStartRendererV01.WorldMapButtonRectangle(action), classicInput))
                {
                    selectedWorldMapButton = action;
                    switch (action)
                    {
                        case ArenaSourceWorldMapButtonV01.Travel:
                            if (destination == null) { Status = "WORLD MAP — CHOOSE A LOCATION BEFORE TRAVELING"; AddMessage("Choose a location before traveling.", ArenaPlayerMessageTypeV03.System); return; }
                            // Setting SelectedLocationId to the destination makes the ID check in
                            // DispatchWorldMapTravelConfirmation pass on the next confirm.
                            map.SelectedLocationId = destination.LocationId; map.State = ArenaWorldMapStateV01.ConfirmingTravel; Status = "WORLD MAP — ENTER TO CONFIRM TRAVEL"; return;
                        case ArenaSourceWorldMapButtonV01.Search: BeginWorldMapSearch(map); return;
                        // Exit returns to the overview and clears the province, location and
                        // button selection.
                        case ArenaSourceWorldMapButtonV01.Exit: map.State = ArenaWorldMapStateV01.GeographicOverview; map.SelectedProvinceId = string.Empty; map.SelectedLocationId = string.Empty; selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None; return;
                    }
                }
            }
            // Back steps one state backward: Traveling and ConfirmingTravel both drop to
            // TravelInformation, while the overview and ArrivalInformation close the panel.
            if (ConsumeSourceMenuBack())
            {
                switch (map.State)
                {
                    case ArenaWorldMapStateV01.GeographicOverview: CloseSourcePanel(); break;
                    case ArenaWorldMapStateV01.ProvinceMap: map.State = ArenaWorldMapStateV01.GeographicOverview; map.SelectedProvinceId = string.Empty; map.SelectedLocationId = string.Empty; break;
                    case ArenaWorldMapStateV01.LocationMap: map.State = ArenaWorldMapStateV01.ProvinceMap; map.SelectedLocationId = string.Empty; break;
                    case ArenaWorldMapStateV01.TravelInformation: map.State = ArenaWorldMapStateV01.LocationMap; break;
                    case ArenaWorldMapStateV01.ConfirmingTravel:
                    case ArenaWorldMapStateV01.Traveling: map.State = ArenaWorldMapStateV01.TravelInformation; break;
                    case ArenaWorldMapStateV01.ArrivalInformation: CloseSourcePanel(); break;
                    default: break;
                }
                return;
            }
            // A pointer press clears the highlighted button; a press that hits nothing falls
            // through to navigation and confirm.
            if (TryConsumeSourcePointer(out var pointer))
            {
                selectedWorldMapButton = ArenaSourceWorldMapButtonV01.None;
                if (map.State == ArenaWorldMapStateV01.GeographicOverview)
                {
                    // On the overview, the province index comes from the race map at the pointer
                    // and is matched to a province by ProvinceIndex, not ProvinceId.
                    int hitProvinceIndex = vanilla.Compositor.RaceMap.ProvinceAt(pointer.x, pointer.y);
                    var clickedProvince = travelLocations.Provinces.SingleOrDefault(value => value.ProvinceIndex == hitProvinceIndex);
                    if (clickedProvince != null) { map.SelectedProvinceId = clickedProvince.ProvinceId; map.SelectedLocationId = string.Empty; map.State = ArenaWorldMapStateV01.ProvinceMap; return; }
                }
                else if (map.State is ArenaWorldMapStateV01.ProvinceMap or ArenaWorldMapStateV01.LocationMap or ArenaWorldMapStateV01.TravelInformation or ArenaWorldMapStateV01.ConfirmingTravel)
                {
                    // A location hit jumps to LocationMap even from TravelInformation or
                    // ConfirmingTravel, which leaves a pending confirmation.
                    var clicked = SelectVisibleWorldLocationAt(provinceLocations, pointer);
                    if (clicked != null) { map.SelectedLocationId = clicked.LocationId; map.State = ArenaWorldMapStateV01.LocationMap; return; }
                }
            }
            int navigation = ConsumeSourceMenuNavigation(false);
            // Menu navigation and bound intents are merged; when both directions register, up
            // wins.
            bool upPressed = navigation < 0 || IntentDown(ArenaInputIntentV01.Up);
            bool downPressed = navigation > 0 || IntentDown(ArenaInputIntentV01.Down);
            if (map.State == ArenaWorldMapStateV01.GeographicOverview && (upPressed || downPressed))
            {
                int index = travelLocations.Provinces.FindIndex(value => value.ProvinceId == map.SelectedProvinceId);
                int step = upPressed ? -1 : 1;
                // The index wraps both ways. When no province is selected, FindIndex gives -1, so
                // down picks index 0, while up with 5 provinces gives (-1-1+5)%5 = 3.
                var next = travelLocations.Provinces[(index + step + travelLocations.Provinces.Count) % travelLocations.Provinces.Count];
                map.SelectedProvinceId = next.ProvinceId;
            }
            else if (map.State == ArenaWorldMapStateV01.ProvinceMap && IntentDown(ArenaInputIntentV01.Search))
                BeginWorldMapSearch(map);
            else if (map.State == ArenaWorldMapStateV01.LocationMap && (upPressed || downPressed))
            {
                if (provinceLocations.Count != 0)
                {
                    // Uses the same wrap as the province list; the count check above keeps the
                    // modulo from running on an empty list.
                    int index = provinceLocations.ToList().FindIndex(value => value.LocationId == map.SelectedLocationId);
                    int step = upPressed ? -1 : 1;
                    map.SelectedLocationId = provinceLocations[(index + step + provinceLocations.Count) % provinceLocations.Count].LocationId;
                }
            }
            else if (ConsumeWorldMapConfirm(Event.current, IntentDown(ArenaInputIntentV01.Activate), Time.frameCount, ref sourceWorldMapConfirmFrame))
            {
                switch (map.State)
                {
                    // From the overview, confirm works only when navigation has already chosen a
                    // province.
                    case ArenaWorldMapStateV01.GeographicOverview when province != null:
                        map.State = ArenaWorldMapStateV01.ProvinceMap;
                        break;
                    case ArenaWorldMapStateV01.ProvinceMap:
                        // Confirm on a province map selects its first listed location; with no
                        // locations nothing changes.
                        var first = provinceLocations.FirstOrDefault();
                        if (first != null) { map.SelectedLocationId = first.LocationId; map.State = ArenaWorldMapStateV01.LocationMap; }
                        break;
                    case ArenaWorldMapStateV01.LocationMap:
                        map.State = ArenaWorldMapStateV01.TravelInformation;
                        break;
                    // Confirm here does not travel; travel starts from the horse (Travel) button,
                    // which moves to ConfirmingTravel.
                    case ArenaWorldMapStateV01.TravelInformation:
                        Status = "WORLD MAP — SELECT THE HORSE TO TRAVEL";
                        AddMessage("Select the horse to begin your journey.", ArenaPlayerMessageTypeV03.System);
                        break;
                    case ArenaWorldMapStateV01.ConfirmingTravel:
                        if (destination == null) { Status = "WORLD MAP — CHOOSE A LOCATION BEFORE TRAVELING"; AddMessage("Choose a location before traveling.", ArenaPlayerMessageTypeV03.System); break; }
                        DispatchWorldMapTravelConfirmation(map, destination, selectedDestination =>
                            ExecuteWorldTravel(selectedDestination, true));
                        break;
                    case ArenaWorldMapStateV01.ArrivalInformation: CloseSourcePanel(); break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Returns true at most once per frame. Both the ConfirmingTravel check and the general
        /// confirm in DrawSourceWorldMap call this, so Enter on frame 120 sets consumedFrame to 120
        /// and any second call that frame returns false. Despite its name, pointerConfirm is true
        /// only for the Return or keypad Enter key.
        /// </summary>
        public static bool ConsumeWorldMapConfirm(
            Event current, bool boundConfirm, int frame, ref int consumedFrame)
        {
            bool pointerConfirm = current.type == EventType.KeyDown &&
                current.keyCode is KeyCode.Return or KeyCode.KeypadEnter;
            // && binds tighter than ||, so this reads: no confirm source, or this frame was
            // already consumed.
            if (!pointerConfirm && !boundConfirm || consumedFrame == frame) return false;
            consumedFrame = frame;
            // Only keyboard events are marked used; an intent-only confirm leaves the current
            // event untouched.
            if (current.type == EventType.KeyDown) current.Use();
            return true;
        }

        public static bool DispatchWorldMapTravelConfirmation(
            ArenaWorldMapRuntimeStateV01 map,
            ArenaWorldLocationDefinitionV02 destination,
            Action<ArenaWorldLocationDefinitionV02> executeTravel)
        {
            // Travel runs only in ConfirmingTravel with a destination whose ID ordinally equals
            // the selected ID; otherwise nothing changes and false is returned.
            if (map.State != ArenaWorldMapStateV01.ConfirmingTravel ||
                destination == null ||
                !string.Equals(map.SelectedLocationId, destination.LocationId, StringComparison.Ordinal))
                return false;

            // The state becomes Traveling before the callback runs, so the travel code sees
            // Traveling.
            map.State = ArenaWorldMapStateV01.Traveling;
            executeTravel(destination);
            return true;
        }

        string WorldMapTravelInformation(ArenaWorldLocationDefinitionV02 location)
        {
            // Without a location, game or terrain data, a generic prompt is shown instead of a
            // travel plan.
            if (location == null || game == null || travelTerrain == null)
                return "Choose a location, then select the horse to travel.";
            if (string.Equals(game.Universal.WorldMap.CurrentLocationId, location.LocationId, StringComparison.Ordinal))
                return "You are here. The sextant searches; Exit returns to Tamriel.";
            try
            {
                var plan = ArenaOriginalTravelRuntimeV03.Plan(
                    game.Universal.WorldMap, game.Rpg, travelLocations, travelTerrain, location.LocationId);
                string time = ArenaOriginalWorldClockRuntimeV01.FormatDateTime(plan.ProjectedWorldMinutes);
                // The action hint follows the live map state, not the location passed in.
                string action = game.Universal.WorldMap.State == ArenaWorldMapStateV01.ConfirmingTravel
                    ? "Enter to Confirm travel." : "Select the horse to travel.";
                return string.Format("{0}; {1} km. Arrive {2}. {3}", location.LocationClass, plan.DistanceKilometers, time, action);
            }
            catch (InvalidOperationException)
            {
                return "This location is not currently available for travel.";
            }
        }

        bool IsArtifactQuestDungeonMap(string mapId)
        {
            // True when any artifact quest targets the map as its primary or secondary target;
            // false with no game or a blank map ID.
            return game != null &&
                   !string.IsNullOrWhiteSpace(mapId) &&
                   game.Universal.Engines.QuestRuntime.QuestInstances.Values.Any(value =>
                       value.Family == ArenaQuestFamilyV01.ArtifactQuest &&
                       (value.TargetMapId == mapId || value.SecondaryTargetMapId == mapId));
        }

        static string Sha256Utf8HexLower(string value)
        {
            // Hashes the UTF-8 bytes with SHA-256. BitConverter renders the bytes as
            // dash-separated uppercase pairs, so removing the dashes and lowercasing gives 64
            // lowercase hex characters.
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value));
            return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
