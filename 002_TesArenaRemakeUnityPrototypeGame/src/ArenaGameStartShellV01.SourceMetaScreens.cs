/*
 * Draws and handles input for the player status pop-up, the automap with its note editing, and the
 * story location intro shown on arrival, and picks the world map location under a point. Each Draw
 * method first composes its screen through the vanilla renderer and then reads pointer and key
 * input in the same call, so one call both shows and drives its panel. The automap methods share
 * the current projection, the selected note id and the note-entry fields, and notes live in
 * game.Universal.AutomapAnnotations. Pending travel arrival messages are held back while the story
 * intro panel is active and are posted once it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01
    {
        /// <summary>
        /// Builds the status text from live game state and shows it as a gameplay overlay. Escape,
        /// or a pointer press claimed by TryConsumeSourcePointerIn for the pop-up, closes the
        /// panel.
        /// </summary>
        private void DrawSourcePlayerStatus()
        {
            var locationId = game.Universal.WorldMap.CurrentLocationId;
            // A blank location id shows a fixed phrase. Any other id is looked up in the travel
            // location table for its source name.
            var location = string.IsNullOrWhiteSpace(locationId)
                ? "an unknown place"
                : travelLocations.Require(locationId).SourceName;
            var worldMinutes = game.Universal.WorldMap.WorldMinutes;
            // Integer arithmetic runs left to right: a negative raw weight counts as zero, a null
            // raw weight counts as zero, and the division by 256 truncates before multiplying by
            // quantity. For example, raw 640 gives 2, and a quantity of 3 gives 6 kg. Without a
            // playable controller the weight is 0.
            var carriedWeight = PlayableController?.CanonicalInventory
                .Sum(item => Math.Max(
                    0,
                    itemCatalog.Require(item.ItemDefinitionId).WeightRaw ?? 0) /
                    256 *
                    item.Quantity) ?? 0;
            var maximumWeight =
                Math.Max(0, game.Rpg.Derived.Encumbrance);
            var gameplayStatus =
                PlayableController?.CurrentGameplayStatus();
            var statusText = SourceStatusText(
                location,
                worldMinutes,
                carriedWeight,
                maximumWeight,
                gameplayStatus,
                game.Rpg.Health,
                game.Rpg.Derived.MaximumHealth);
            var popup = vanilla.ComposeStatusPopUp(statusText);
            vanilla.PresentGameplayOverlay(true);
            if (Input.GetKeyDown(KeyCode.Escape) ||
                TryConsumeSourcePointerIn(popup))
            {
                CloseSourcePanel();
            }
        }

        /// <summary>
        /// Validates its inputs and returns newline-joined sentences. The location, time, date and
        /// weight lines come first, then any condition lines in a fixed order, or a single healthy
        /// line when no condition applies. The optional defaults of health 1 and maximum 1 never
        /// produce the critical line, because 1 / 10 is 0.
        /// </summary>
        public static string SourceStatusText(
            string location,
            long worldMinutes,
            int carriedWeight,
            int maximumWeight,
            ArenaGameplayStatusProjectionV02 gameplayStatus = null,
            int health = 1,
            int maximumHealth = 1)
        {
            // A blank location, or any negative weight or health, throws, so callers must clamp
            // before calling, as DrawSourcePlayerStatus does for the maximum weight.
            if (string.IsNullOrWhiteSpace(location)) throw new ArgumentException(nameof(location));
            if (carriedWeight < 0) throw new ArgumentOutOfRangeException(nameof(carriedWeight));
            if (maximumWeight < 0) throw new ArgumentOutOfRangeException(nameof(maximumWeight));
            if (health < 0) throw new ArgumentOutOfRangeException(nameof(health));
            if (maximumHealth < 0) throw new ArgumentOutOfRangeException(nameof(maximumHealth));
            var lines = new List<string>
            {
                "You are in " + location + ".",
                "It is " + ArenaOriginalWorldClockRuntimeV01.FormatTime(worldMinutes) + ".",
                "The date is " + ArenaOriginalWorldClockRuntimeV01.FormatDate(worldMinutes),
                "You are currently carrying " + carriedWeight +
                    " kg out of " + maximumWeight + " kg."
            };
            // The local function records whether any condition line was added. That flag decides
            // whether the healthy line is appended at the end.
            var hasCondition = false;
            void AddCondition(string adjective)
            {
                lines.Add("You are " + adjective + ".");
                hasCondition = true;
            }
            // Cause subtypes 0 to 3 map to diseased, poisoned, paralyzed and cursed. A null status
            // skips those checks and the drunk check.
            if (gameplayStatus?.CauseSubtypes.Contains(0) == true) AddCondition("diseased");
            if (gameplayStatus?.CauseSubtypes.Contains(1) == true) AddCondition("poisoned");
            // Integer division sets the threshold. A maximum of 45 gives 4, so health 4 is
            // critical and health 5 is not. A maximum of 0 skips the check entirely.
            if (maximumHealth > 0 && health <= maximumHealth / 10) AddCondition("in critical condition");
            if (gameplayStatus?.Intoxicated == true) AddCondition("drunk");
            if (gameplayStatus?.CauseSubtypes.Contains(2) == true) AddCondition("paralyzed");
            if (gameplayStatus?.CauseSubtypes.Contains(3) == true) AddCondition("cursed");
            if (!hasCondition) lines.Add("You are healthy.");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns null until both the controller and the game exist. Otherwise it resolves the
        /// doll from sex, race, the parsed portrait and the current item runtime.
        /// </summary>
        private ArenaPaperDollCompositionV01 CurrentPaperDoll()
        {
            if (PlayableController == null || game == null) return null;
            return ArenaPaperDollPresentationRegistryV01.Resolve(
                game.SexVariant,
                game.Rpg.RaceId,
                ParsePortrait(game.PortraitId),
                PlayableController.State.ItemRuntime,
                itemCatalog);
        }

        /// <summary>
        /// Draws the automap every call and then processes at most one action: the first matching
        /// click or key returns immediately. A null vanilla renderer throws rather than skipping.
        /// </summary>
        private void DrawSourceAutomap()
        {
            var renderer = vanilla ?? throw new InvalidOperationException(
                "SOURCE_AUTOMAP_RENDERER_REQUIRED");
            // Hover values are computed before the readiness check so that the placeholder screen
            // also shows tab hover.
            MapTabHover(
                out var localHover,
                out var worldHover);
            // Without a game, a loaded package, an automap package, or a world lifecycle in the
            // Ready state, only the placeholder is drawn, and Escape is the only input handled.
            if (game == null ||
                !(MapLoader?.CurrentGenerator?.LoadedPackage is
                    { } loadedPackage) ||
                currentAutomapPackage == null ||
                game.Universal.WorldRuntime.Lifecycle !=
                    ArenaProductionMapLifecycleV01.Ready)
            {
                renderer.ComposeAutomap(
                    "No local map",
                    "",
                    "",
                    localHover,
                    worldHover);
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    CloseSourcePanel();
                }
                return;
            }
            var map = game.Automap;
            var persistent =
                game.Universal.WorldRuntime.RequireCurrent();
            // Only notes whose map id and level match the current automap are projected, carrying
            // their stable id, location and text.
            var annotations = game.Universal.AutomapAnnotations
                .Where(value =>
                    value.MapId == map.MapId &&
                    value.Level == map.Level)
                .Select(value =>
                    new ArenaAutomapAnnotationProjectionV02(
                        value.StableId,
                        value.Location.X,
                        value.Location.Y,
                        value.Text))
                .ToArray();
            // The projection is kept in a field because note selection, cell picking and
            // CenterAutomap read it after this point.
            currentAutomapProjection =
                ArenaGenericAutomapTopologyV02.Project(
                    loadedPackage,
                    currentAutomapPackage,
                    map.LevelId,
                    persistent,
                    map.PlayerLocation.X,
                    map.PlayerLocation.Y,
                    map.PlayerFacing,
                    map.PanX,
                    map.PanY,
                    map.Zoom,
                    annotations);
            renderer.ComposeAutomap(
                currentAutomapProjection,
                selectedAutomapAnnotationId,
                automapAnnotationEntry,
                automapAnnotationEntryActive,
                localHover,
                worldHover);
            // While a note is being typed, all input goes to the text entry, and map clicks and
            // keys are ignored.
            if (automapAnnotationEntryActive) { HandleAutomapAnnotationEntry(); return; }
            if (TryConsumeSourcePointer(out var pointer))
            {
                if (ArenaClassicGameStartRendererV01.MapWorldTabRectangle.Contains(pointer)) { TryOpenWorldMap(); return; }
                if (ArenaClassicGameStartRendererV01.MapLocalTabRectangle.Contains(pointer)) return;
                if (ArenaClassicGameStartRendererV01.AutomapExitRectangle.Contains(pointer)) { CloseSourcePanel(); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassNorthRectangle.Contains(pointer)) { PanAutomap(0, -8); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassSouthRectangle.Contains(pointer)) { PanAutomap(0, 8); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassWestRectangle.Contains(pointer)) { PanAutomap(-8, 0); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassEastRectangle.Contains(pointer)) { PanAutomap(8, 0); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassCenterRectangle.Contains(pointer)) { CenterAutomap(); return; }
                // Note rows are 10 pixels tall from the top of the notes rectangle. For example,
                // with the rectangle at y 100 and the pointer at y 125, the row is floor(2.5) = 2,
                // the third note. The bounds check keeps clicks below the last note from indexing
                // past the list.
                var noteIndex = Mathf.FloorToInt(
                    (pointer.y - ArenaClassicGameStartRendererV01.AutomapNotesRectangle.y) / 10f);
                if (ArenaClassicGameStartRendererV01.AutomapNotesRectangle.Contains(pointer) && noteIndex >= 0 && noteIndex < currentAutomapProjection.Annotations.Count)
                {
                    selectedAutomapAnnotationId =
                        currentAutomapProjection.Annotations[noteIndex].StableId;
                    return;
                }
                // Clicking a map cell outside wilderness mode starts note entry at that cell and
                // clears the current selection.
                if (ArenaClassicGameStartRendererV01.TryAutomapPixelToCell(
                        currentAutomapProjection,
                        pointer,
                        out var localCell) &&
                    !currentAutomapProjection.WildernessMode)
                {
                    automapAnnotationEntryActive = true;
                    automapAnnotationEntry = "";
                    automapAnnotationCell = localCell;
                    selectedAutomapAnnotationId = "";
                    return;
                }
            }
            // Arrow keys pan by 8 and Home recenters.
            if (Input.GetKeyDown(KeyCode.UpArrow)) { PanAutomap(0, -8); return; }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { PanAutomap(0, 8); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { PanAutomap(-8, 0); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { PanAutomap(8, 0); return; }
            if (Input.GetKeyDown(KeyCode.Home)) { CenterAutomap(); return; }
            // Zoom moves in steps of 0.5 and is clamped to the range 0.5 to 3. For example, 3 plus
            // 0.5 stays 3.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus)) { map.Zoom = Math.Min(3f, map.Zoom + .5f); return; }
            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus)) { map.Zoom = Math.Max(.5f, map.Zoom - .5f); return; }
            if (Input.GetKeyDown(KeyCode.Delete) &&
                !currentAutomapProjection.WildernessMode &&
                selectedAutomapAnnotationId.Length != 0)
            {
                RemoveSelectedAutomapAnnotation();
                return;
            }
            // When a note is selected outside wilderness mode, Escape or Cancel removes that note
            // instead of closing. A further press closes the panel.
            if (Input.GetKeyDown(KeyCode.Escape) ||
                IntentDown(ArenaInputIntentV01.Cancel))
            {
                if (!currentAutomapProjection.WildernessMode &&
                    selectedAutomapAnnotationId.Length != 0)
                {
                    RemoveSelectedAutomapAnnotation();
                    return;
                }
                CloseSourcePanel();
            }
        }

        /// <summary>
        /// Opens the intro only when the narrative exists, exactly one main stage matches the
        /// location ordinally (SingleOrDefault throws on several matches), its arrival text is not
        /// blank, and an intro record resolves. Otherwise nothing changes.
        /// </summary>
        private void TryBeginStoryLocationIntro(
            string locationId)
        {
            if (questNarrative == null) return;
            var stage = questNarrative.Registry.MainStages.SingleOrDefault(value =>
                string.Equals(value.MainLocationId, locationId, StringComparison.Ordinal));
            if (stage == null || string.IsNullOrWhiteSpace(stage.ArrivalText)) return;
            if (!ArenaStoryLocationIntroRuntimeV01.TryResolve(
                    stage.MainLocationId,
                    out var record))
                return;
            activeStoryLocationIntro = stage;
            activeStoryLocationIntroSource = record.SourceName;
            activePanel = "STORYINTRO";
            // Opening the intro pauses the simulation and resets classic input, passing whether
            // the left button is currently held.
            ApplyProductSimulationPause(true);
            classicInput.EnterState(Input.GetMouseButton(0));
        }

        /// <summary>
        /// Shows the intro text with player tokens filled in until a confirm, a pointer press,
        /// Cancel or Space dismisses it.
        /// </summary>
        private void DrawStoryLocationIntro()
        {
            // Missing intro state or a missing renderer tears the panel down the same way a
            // dismissal does, so the panel cannot stay stuck open.
            if (activeStoryLocationIntro == null || vanilla == null)
            {
                activeStoryLocationIntro = null;
                activeStoryLocationIntroSource = "";
                CloseSourcePanel();
                PresentTravelArrivalMessages();
                return;
            }
            vanilla.ComposeStoryLocationIntro(
                activeStoryLocationIntroSource,
                activeStoryLocationIntro.MainLocationName,
                ArenaQuestNarrativeProductRuntimeV01.ResolvePlayerTokens(
                    activeStoryLocationIntro.ArrivalText,
                    game?.CharacterName ?? ""));
            vanilla.Present(true);
            var current = Event.current;
            var pointerClaim = ConsumeSourceConfirmAnywhere() ||
                TryConsumeSourcePointer(
                    1,
                    out _);
            var keyboardConfirm =
                IntentDown(
                    ArenaInputIntentV01.Cancel) ||
                (current.type == EventType.KeyDown &&
                 current.keyCode == KeyCode.Space);
            if (!pointerClaim && !keyboardConfirm)
                return;
            // Using the IMGUI event stops later GUI code in the same frame from reacting to the
            // dismissing key or click.
            if (current.type == EventType.MouseDown ||
                current.type == EventType.KeyDown)
            {
                current.Use();
            }
            activeStoryLocationIntro = null;
            activeStoryLocationIntroSource = "";
            CloseSourcePanel();
            // PresentTravelArrivalMessages does nothing while activePanel is still STORYINTRO, so
            // it runs after CloseSourcePanel.
            PresentTravelArrivalMessages();
        }

        /// <summary>
        /// Posts each pending arrival message once as a transient message from SYSTEM to PLAYER,
        /// with a last argument of 240. It then drops the list so the messages are not repeated.
        /// </summary>
        private void PresentTravelArrivalMessages()
        {
            if (pendingTravelArrivalMessages == null ||
                activePanel == "STORYINTRO") return;
            foreach (var message in pendingTravelArrivalMessages)
            {
                AddMessage(
                    message,
                    ArenaPlayerMessageTypeV03.Transient,
                    0L,
                    "SYSTEM",
                    "PLAYER",
                    (int)Math.Ceiling(240.0));
            }
            pendingTravelArrivalMessages = null;
        }

        /// <summary>
        /// Adds to the pan stored on the game's automap state with no clamping, so the pan persists
        /// across draws.
        /// </summary>
        private void PanAutomap(float x, float y)
        {
            if (game == null) return;
            game.Automap.PanX += x;
            game.Automap.PanY += y;
        }

        /// <summary>
        /// Sets the pan so the player cell sits at the map's middle. For example, with a width of
        /// 64 and a player at x 40, the pan is 40 - 31.5 = 8.5. It needs a projection from an
        /// earlier draw.
        /// </summary>
        private void CenterAutomap()
        {
            if (game == null || currentAutomapProjection == null) return;
            game.Automap.PanX = currentAutomapProjection.PlayerCellX - (currentAutomapProjection.MapWidth - 1) * .5f;
            game.Automap.PanY = currentAutomapProjection.PlayerCellY - (currentAutomapProjection.MapHeight - 1) * .5f;
        }

        /// <summary>
        /// Checks inputs in priority order: a pointer press or the Accept intent commits, Cancel
        /// aborts, and only then are raw keys read. Only the first matching input acts in a call.
        /// </summary>
        private void HandleAutomapAnnotationEntry()
        {
            var current = Event.current;
            if (TryConsumeSourcePointer(
                    1,
                    out _))
            {
                CommitAutomapAnnotation();
            }
            else if (IntentDown(ArenaInputIntentV01.Accept))
            {
                CommitAutomapAnnotation();
            }
            else if (IntentDown(ArenaInputIntentV01.Cancel))
            {
                CancelAutomapAnnotation();
            }
            else if (current.type == EventType.KeyDown)
            {
                switch (current.keyCode)
                {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    current.Use();
                    CommitAutomapAnnotation();
                    break;
                case KeyCode.Escape:
                    current.Use();
                    CancelAutomapAnnotation();
                    break;
                case KeyCode.Backspace:
                    if (automapAnnotationEntry.Length != 0)
                        automapAnnotationEntry = automapAnnotationEntry.Substring(
                            0, automapAnnotationEntry.Length - 1);
                    current.Use();
                    break;
                // Non-control characters are appended up to 64 characters. Longer input is
                // silently ignored and the event is left unused.
                default:
                    var character = current.character;
                    if (!char.IsControl(character) &&
                        automapAnnotationEntry.Length <
                            64)
                    {
                        automapAnnotationEntry += character;
                        current.Use();
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Saves the typed note only when a game exists, the text is not blank, and the cell is not
        /// the -1 sentinel. Entry always ends afterwards, and the selection is kept.
        /// </summary>
        private void CommitAutomapAnnotation()
        {
            if (game != null &&
                !string.IsNullOrWhiteSpace(automapAnnotationEntry) &&
                automapAnnotationCell.x >= 0 && automapAnnotationCell.y >= 0)
            {
                var map = game.Automap;
                // Ids come from a per-automap counter incremented before use. For example, a
                // VisitSequence of 41 becomes 42, and the id ends in ":00000042". The id is built
                // from the LevelId, while filtering uses Level.
                var ordinal = map.VisitSequence + 1L;
                map.VisitSequence = ordinal;
                var stableId =
                    "AUTOMAP-NOTE:" + game.Automap.MapId +
                    ":" + game.Automap.LevelId +
                    ":" + ordinal.ToString("D8");
                game.Universal.AutomapAnnotations.Add(new ArenaAutomapAnnotationV01
                {
                    StableId = stableId,
                    MapId = game.Automap.MapId,
                    Level = game.Automap.Level,
                    Location =
                        new TesArenaRemake.Foundation.PlayableRuntime.ArenaPoint2(
                            TesArenaRemake.Foundation.ArenaCoordinateBridgeV01
                                .CanonicalCellCenterToArenaUnits(
                                    automapAnnotationCell.x),
                            TesArenaRemake.Foundation.ArenaCoordinateBridgeV01
                                .CanonicalCellCenterToArenaUnits(
                                    automapAnnotationCell.y)),
                    Text = automapAnnotationEntry.Trim()
                });
                selectedAutomapAnnotationId = stableId;
            }
            // Passing false keeps the newly created note selected, so Delete or Escape can remove
            // it right away.
            CancelAutomapAnnotation(clearSelection: false);
        }

        /// <summary>
        /// Resets the entry to its idle state. The -1 cell marks no target and makes
        /// CommitAutomapAnnotation refuse to save.
        /// </summary>
        private void CancelAutomapAnnotation(bool clearSelection = true)
        {
            automapAnnotationEntryActive = false;
            automapAnnotationEntry = "";
            automapAnnotationCell = new Vector2Int(-1, -1);
            if (clearSelection) selectedAutomapAnnotationId = "";
        }

        private void RemoveSelectedAutomapAnnotation()
        {
            if (game == null || selectedAutomapAnnotationId.Length == 0) return;
            // Removes every note carrying the selected id, then clears the selection.
            game.Universal.AutomapAnnotations.RemoveAll(value =>
                value.StableId == selectedAutomapAnnotationId);
            selectedAutomapAnnotationId = "";
        }

        /// <summary>
        /// Returns the visible location whose hit box contains the point, nearest by squared
        /// distance, with ties broken by source slot, or null if none. RectInt excludes its max
        /// edge, so the box spans x from WorldX-9 to WorldX+8 and y from WorldY-7 to WorldY+5. For
        /// example, a location at (100,50) matches (108,55) but not (109,50).
        /// </summary>
        public static ArenaWorldLocationDefinitionV02 SelectVisibleWorldLocationAt(
            IReadOnlyList<ArenaWorldLocationDefinitionV02> visibleLocations,
            Vector2Int logical)
        {
            if (visibleLocations == null) throw new ArgumentNullException(nameof(visibleLocations));
            return visibleLocations
                .Where(value => new RectInt(value.WorldX - 9, value.WorldY - 7, 18, 13).Contains(logical))
                .OrderBy(value => (value.WorldX - logical.x) * (value.WorldX - logical.x) +
                                  (value.WorldY - logical.y) * (value.WorldY - logical.y))
                .ThenBy(value => value.SourceSlot)
                .FirstOrDefault();
        }
    }
}
