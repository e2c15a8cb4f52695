/*
 * Draws and drives the automap panel and the story-location intro that can follow a travel
 * arrival. DrawSourceAutomap runs once per GUI event. It rebuilds the cached level projection only
 * when its inputs change, applies pan, zoom and facing through a cheap with-copy, draws the map,
 * and then lets the first matching input handler act and return. View state lives in game.Automap,
 * so the zoom, pan, centre, fit and drag helpers only write there, and their effect is projected
 * on the next pass. TryBeginStoryLocationIntro opens the intro panel, and DrawStoryLocationIntro
 * closes it and then flushes the queued arrival messages through PresentTravelArrivalMessages.
 */
using System;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Handles one GUI pass. The projection is prepared first, then drawn, and only after
        /// drawing does one input branch run. Each branch that acts returns, so a single event
        /// never triggers two actions.
        /// </summary>
        private void DrawSourceAutomap()
        {
            // A missing renderer is a hard error, unlike a missing map, which only shows a
            // placeholder below.
            var renderer = vanilla ?? throw new InvalidOperationException("SOURCE_AUTOMAP_RENDERER_REQUIRED");
            MapTabHover(out var worldHover, out var localHover);
            var package = MapLoader?.CurrentGenerator?.LoadedPackage;
            // With no active world, generator package or automap package, a "No local map" frame
            // is drawn and only the back input is honoured.
            if (game is null || package is null || currentAutomapPackage is null || game.Universal.WorldRuntime.Lifecycle != ArenaProductionMapLifecycleV01.Active)
            {
                renderer.ComposeAutomap("No local map", "", "", worldHover, localHover);
                if (ConsumeSourceMenuBack()) CloseSourcePanel();
                return;
            }
            var persistent = game.Automap;
            var state = game.Universal.WorldRuntime.RequireCurrent();
            // A null cached projection counts as a level change, so the first open also gets the
            // view reset below.
            var selectedLevelChanged = currentAutomapProjection is null ||
                currentAutomapProjection.MapId != persistent.MapId ||
                currentAutomapProjection.LevelId != persistent.LevelId;
            // Keeps zoom within 1.5 to 12, the same limits ZoomAutomap uses, so 2 × zoom maps to a
            // cell scale of 3 to 24 pixels.
            persistent.Zoom = Mathf.Clamp(persistent.Zoom, 1.5f, 12f);
            // The cache is keyed on object identity. Replacing the package, world state or automap
            // package forces a rebuild even if the contents are equal.
            if (selectedLevelChanged || automapProjectionDirty || !ReferenceEquals(automapProjectionSource, package) ||
                !ReferenceEquals(automapProjectionState, state) || !ReferenceEquals(automapProjectionPackage, currentAutomapPackage))
            {
                // Only notes for the selected map and level are projected. Their stable ids carry
                // selection across rebuilds.
                var annotations = game.Universal.AutomapAnnotations
                    .Where(value => value.MapId == persistent.MapId && value.Level == persistent.Level)
                    .Select(value => new ArenaAutomapAnnotationProjectionV02(value.StableId, value.Location.X, value.Location.Y, value.Text))
                    .ToArray();
                currentAutomapProjection = ArenaGenericAutomapTopologyV02.Project(
                    package,
                    currentAutomapPackage,
                    persistent.LevelId,
                    state,
                    persistent.PlayerLocation.X,
                    persistent.PlayerLocation.Y,
                    persistent.PlayerFacing,
                    persistent.PanX,
                    persistent.PanY,
                    persistent.Zoom,
                    annotations);
                automapProjectionSource = package;
                automapProjectionState = state;
                automapProjectionPackage = currentAutomapPackage;
                automapProjectionDirty = false;
            }
            // This runs after the rebuild because CenterAutomap reads the new projection's size
            // and player cell. Zoom is set to 1.5 first, because CenterAutomapAt derives its scale
            // (3 here) from game.Automap.Zoom.
            if (selectedLevelChanged)
            {
                persistent.Zoom = 1.5f;
                automapAnnotationScrollOffset = 0;
                automapZoomAnchor = null;
                automapDragStart = null;
                automapDragMoved = false;
                CenterAutomap();
            }
            // A NaN or infinite pan falls back to 0 and is then limited to ±map size. For example,
            // with MapWidth 64 a stored PanX of 100 projects as 64. The stored value itself is
            // left as is.
            var panX = Mathf.Clamp(float.IsNaN(persistent.PanX) || float.IsInfinity(persistent.PanX) ? 0f : persistent.PanX, -currentAutomapProjection.MapWidth, currentAutomapProjection.MapWidth);
            var panY = Mathf.Clamp(float.IsNaN(persistent.PanY) || float.IsInfinity(persistent.PanY) ? 0f : persistent.PanY, -currentAutomapProjection.MapHeight, currentAutomapProjection.MapHeight);
            var facing = Mathf.Clamp(persistent.PlayerFacing, 0, 511);
            // A new projection copy is made only when a view value actually differs, so an idle
            // frame keeps the same instance.
            if (currentAutomapProjection.PanX != panX || currentAutomapProjection.PanY != panY ||
                currentAutomapProjection.Zoom != persistent.Zoom || currentAutomapProjection.PlayerFacing != facing)
            {
                currentAutomapProjection = currentAutomapProjection with { PanX = panX, PanY = panY, Zoom = persistent.Zoom, PlayerFacing = facing };
            }
            // The last pointer position over the map becomes the anchor for later button or key
            // zooms, which pivot on it instead of the map centre.
            if (!automapAnnotationEntryActive && renderer.TryPointer(out var zoomPointer) &&
                ArenaClassicGameStartRendererV01.AutomapMapRectangle.Contains(zoomPointer))
            {
                automapZoomAnchor = zoomPointer;
            }
            // Notes are paged seven at a time. With 10 notes the offset can reach at most 3, and
            // with 7 or fewer it stays 0.
            automapAnnotationScrollOffset = Mathf.Clamp(automapAnnotationScrollOffset, 0, Math.Max(0, currentAutomapProjection.Annotations.Count - 7));
            renderer.ComposeAutomap(currentAutomapProjection, selectedAutomapAnnotationId, automapAnnotationEntry,
                automapAnnotationEntryActive, worldHover, localHover, automapAnnotationScrollOffset);
            // While a note is being typed, every other automap input is ignored for this pass.
            if (automapAnnotationEntryActive)
            {
                HandleAutomapAnnotationEntry();
                return;
            }
            // Outside the modern profile, and with no virtual pointer, pointer button 1 on the map
            // acts on the point at once and cancels any drag in progress.
            if (!renderer.VirtualPointerActive && settings.ControlProfile != ArenaControlProfileV01.ModernKeyboardMouse && TryConsumeSourcePointer(1, out var mapPointerDown) &&
                ArenaClassicGameStartRendererV01.AutomapMapRectangle.Contains(mapPointerDown))
            {
                automapDragStart = null;
                automapDragMoved = false;
                ActivateAutomapPoint(mapPointerDown);
                return;
            }
            // An active drag takes the event before any button test, so releasing over a button
            // does not also press it.
            if (HandleAutomapDrag()) return;
            if (TryConsumeSourcePointer(out var pointer))
            {
                if (ArenaClassicGameStartRendererV01.MapWorldTabRectangle.Contains(pointer)) { TryOpenWorldMap(); return; }
                // A click on the local tab is consumed and does nothing, since this panel is
                // already the local map.
                if (ArenaClassicGameStartRendererV01.MapLocalTabRectangle.Contains(pointer)) return;
                if (ArenaClassicGameStartRendererV01.AutomapExitRectangle.Contains(pointer)) { CloseSourcePanel(); return; }
                if (ArenaClassicGameStartRendererV01.AutomapZoomOutRectangle.Contains(pointer)) { ZoomAutomap(-0.5f); return; }
                if (ArenaClassicGameStartRendererV01.AutomapZoomInRectangle.Contains(pointer)) { ZoomAutomap(0.5f); return; }
                if (ArenaClassicGameStartRendererV01.AutomapFitRectangle.Contains(pointer)) { FitAutomapToLevel(); return; }
                if (ArenaClassicGameStartRendererV01.AutomapNotesPreviousRectangle.Contains(pointer)) { automapAnnotationScrollOffset = Math.Max(0, automapAnnotationScrollOffset - 7); return; }
                if (ArenaClassicGameStartRendererV01.AutomapNotesNextRectangle.Contains(pointer)) { automapAnnotationScrollOffset = Math.Min(Math.Max(0, currentAutomapProjection.Annotations.Count - 7), automapAnnotationScrollOffset + 7); return; }
                // Each compass arrow moves the view by 8 cells through PanAutomap, which negates
                // the x value it is given.
                if (ArenaClassicGameStartRendererV01.AutomapCompassNorthRectangle.Contains(pointer)) { PanAutomap(0, -8); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassSouthRectangle.Contains(pointer)) { PanAutomap(0, 8); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassWestRectangle.Contains(pointer)) { PanAutomap(-8, 0); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassEastRectangle.Contains(pointer)) { PanAutomap(8, 0); return; }
                if (ArenaClassicGameStartRendererV01.AutomapCompassCenterRectangle.Contains(pointer)) { CenterAutomap(); return; }
                // Note rows are 10 pixels tall. A click 25 pixels below the list top with offset 7
                // selects index 9. The range check below rejects rows past the last note.
                var noteIndex = automapAnnotationScrollOffset + Mathf.FloorToInt((pointer.y - ArenaClassicGameStartRendererV01.AutomapNotesRectangle.y) / 10f);
                if (ArenaClassicGameStartRendererV01.AutomapNotesRectangle.Contains(pointer) && noteIndex >= 0 && noteIndex < currentAutomapProjection.Annotations.Count)
                {
                    var note = currentAutomapProjection.Annotations[noteIndex];
                    selectedAutomapAnnotationId = note.StableId;
                    CenterAutomapAt(
                        ArenaCoordinateBridgeV01.ArenaUnitsToCell(note.ArenaX),
                        ArenaCoordinateBridgeV01.ArenaUnitsToCell(note.ArenaY));
                    return;
                }
                // A plain click on the map starts a drag candidate; the press only becomes a pan
                // once HandleAutomapDrag sees enough movement. A virtual pointer cannot drag, so
                // it activates the point directly.
                if (ArenaClassicGameStartRendererV01.AutomapMapRectangle.Contains(pointer))
                {
                    if (renderer.VirtualPointerActive)
                    {
                        ActivateAutomapPoint(pointer);
                        return;
                    }
                    automapDragStart = pointer;
                    automapDragStartMouse = Event.current.mousePosition;
                    automapDragStartPan = new Vector2(currentAutomapProjection.PanX, currentAutomapProjection.PanY);
                    var mapRect = renderer.Viewport.ClientRect;
                    var mapScale = ArenaClassicGameStartRendererV01.AutomapCellScale(currentAutomapProjection);
                    // Converts screen pixels to cells, assuming a 320×200 logical frame stretched
                    // over the viewport. For example, a 960-pixel-wide client rect at cell scale 3
                    // gives 320 / 2880 ≈ 0.111 cells per pixel.
                    automapDragCellsPerPixel = new Vector2(
                        320f / (Mathf.Max(1, mapRect.width) * (float)mapScale),
                        200f / (Mathf.Max(1, mapRect.height) * (float)mapScale));
                    automapDragMoved = false;
                    return;
                }
            }
            var e = Event.current;
            // The wheel scrolls the note list one row at a time, or zooms over the map, pivoting
            // on the wheel position. A positive delta.y zooms out.
            if (settings.ControlProfile != ArenaControlProfileV01.ModernKeyboardMouse && e.type == EventType.ScrollWheel && renderer.TryPointer(out var wheelPointer))
            {
                if (ArenaClassicGameStartRendererV01.AutomapNotesRectangle.Contains(wheelPointer))
                {
                    automapAnnotationScrollOffset = Mathf.Clamp(automapAnnotationScrollOffset + Math.Sign(e.delta.y), 0, Math.Max(0, currentAutomapProjection.Annotations.Count - 7));
                    e.Use(); return;
                }
                if (ArenaClassicGameStartRendererV01.AutomapMapRectangle.Contains(wheelPointer))
                {
                    automapZoomAnchor = wheelPointer;
                    ZoomAutomap(-Math.Sign(e.delta.y) * 0.5f);
                    e.Use(); return;
                }
            }
            // The keyboard shortcuts are an else-if chain, so at most one acts per pass. The
            // modern keyboard-and-mouse profile skips them all.
            if (settings.ControlProfile != ArenaControlProfileV01.ModernKeyboardMouse)
            {
                if (Input.GetKeyDown(KeyCode.UpArrow)) PanAutomap(0, -8);
                else if (Input.GetKeyDown(KeyCode.DownArrow)) PanAutomap(0, 8);
                else if (Input.GetKeyDown(KeyCode.LeftArrow)) PanAutomap(-8, 0);
                else if (Input.GetKeyDown(KeyCode.RightArrow)) PanAutomap(8, 0);
                else if (Input.GetKeyDown(KeyCode.Home)) CenterAutomap();
                else if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Equals || e.keyCode == KeyCode.KeypadPlus))
                {
                    ZoomAutomap(0.5f); e.Use();
                }
                else if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Minus || e.keyCode == KeyCode.KeypadMinus))
                {
                    ZoomAutomap(-0.5f); e.Use();
                }
                else if (Input.GetKeyDown(KeyCode.PageUp)) automapAnnotationScrollOffset = Math.Max(0, automapAnnotationScrollOffset - 7);
                else if (Input.GetKeyDown(KeyCode.PageDown)) automapAnnotationScrollOffset = Math.Min(Math.Max(0, currentAutomapProjection.Annotations.Count - 7), automapAnnotationScrollOffset + 7);
                else if (Input.GetKeyDown(KeyCode.Delete))
                {
                    // Deleting a note needs a selection and is unavailable in wilderness mode,
                    // which also never creates notes.
                    if (!currentAutomapProjection.WildernessMode && selectedAutomapAnnotationId.Length > 0)
                    {
                        RemoveSelectedAutomapAnnotation();
                    }
                }
            }
            // Back closes the panel only when no earlier branch returned on this pass.
            if (ConsumeSourceMenuBack()) CloseSourcePanel();
        }

        /// <summary>
        /// Matches the location id ordinally. SingleOrDefault throws if two main stages share one
        /// id. No panel opens unless the stage has arrival text and its intro source resolves.
        /// </summary>
        private void TryBeginStoryLocationIntro(string locationId)
        {
            if (questNarrative is null) return;
            var stage = questNarrative.Registry.MainStages
                .SingleOrDefault(value => string.Equals(value.MainLocationId, locationId, StringComparison.Ordinal));
            if (stage is null || string.IsNullOrWhiteSpace(stage.ArrivalText)) return;
            if (!ArenaStoryLocationIntroRuntimeV01.TryResolve(stage.MainLocationId, out var source)) return;
            activeStoryLocationIntro = stage;
            activeStoryLocationIntroSource = source.SourceName;
            // With direct source data active, the lore is read from the source provider by
            // location name; otherwise the stage's own arrival text is used.
            activeStoryLocationIntroLore = ArenaDirectSourceRuntimeV01.Active
                ? ArenaStoryLocationIntroRuntimeV01.ReadOriginalLore(ArenaDirectSourceRuntimeV01.ValidatedSourceProvider, stage.MainLocationName)
                : stage.ArrivalText;
            activePanel = "STORYINTRO";
            // Pauses the simulation and resets classic input with the current left-button state
            // before the intro begins taking input.
            ApplyProductSimulationPause(true);
            classicInput.EnterState(Input.GetMouseButton(0));
        }

        private void DrawStoryLocationIntro()
        {
            // If the intro or renderer has gone, the intro state is cleared and closed as if it
            // had been continued, so queued arrival messages are still delivered.
            if (activeStoryLocationIntro is null || vanilla is null)
            {
                activeStoryLocationIntro = null;
                activeStoryLocationIntroSource = "";
                activeStoryLocationIntroLore = "";
                CloseSourcePanel();
                PresentTravelArrivalMessages();
                return;
            }
            vanilla.ComposeStoryLocationIntro(activeStoryLocationIntroSource, activeStoryLocationIntro.MainLocationName,
                ArenaQuestNarrativeProductRuntimeV01.ResolvePlayerTokens(activeStoryLocationIntroLore, game?.CharacterName ?? ""));
            vanilla.Present(true);
            var e = Event.current;
            // Continue comes from a click in the fixed rectangle, either activate intent, or
            // Space.
            var pointerContinue = TryConsumeSourcePointerIn(new RectInt(272, 183, 43, 13));
            var keyboardContinue = IntentDown(ArenaInputIntentV01.SourcePrimaryActivate) || IntentDown(ArenaInputIntentV01.SourceAlternativeActivate) || (e.type == EventType.KeyDown && e.keyCode == KeyCode.Space);
            if (!pointerContinue && !keyboardContinue) return;
            // The triggering mouse or key event is consumed so it does not also reach the view
            // underneath on the same pass.
            if (e.type == EventType.MouseDown || e.type == EventType.KeyDown) e.Use();
            activeStoryLocationIntro = null;
            activeStoryLocationIntroSource = "";
            activeStoryLocationIntroLore = "";
            // PresentTravelArrivalMessages returns early while activePanel is still "STORYINTRO",
            // so it must run after CloseSourcePanel.
            CloseSourcePanel();
            PresentTravelArrivalMessages();
        }

        private void PresentTravelArrivalMessages()
        {
            // Arrival messages are held back while a story intro is showing and are delivered when
            // it closes.
            if (pendingTravelArrivalMessages is null || activePanel == "STORYINTRO") return;
            // The popup joins only non-blank messages with blank lines between them, while the log
            // loop below adds every message. If all messages are blank, no popup is shown.
            var notice = string.Join("\n\n", pendingTravelArrivalMessages.Where(message => !string.IsNullOrWhiteSpace(message)));
            foreach (var message in pendingTravelArrivalMessages)
            {
                AddMessage(message, ArenaPlayerMessageTypeV03.System, 0L, "SYSTEM", "PLAYER", (int)Math.Ceiling(240d));
            }
            // Clearing the queue ensures the messages are logged and shown only once.
            pendingTravelArrivalMessages = null;
            if (notice.Length > 0) ShowSourceBuildingNotice(notice);
        }
        /// <summary>
        /// Turns a map click into either selecting the nearest note within 3 pixels (squared
        /// distance ≤ 9) or starting a new note at the clicked cell. Clicks outside the grid and
        /// clicks in wilderness mode do nothing.
        /// </summary>
        private void ActivateAutomapPoint(Vector2Int point)
        {
            if (currentAutomapProjection is null) return;
            if (ArenaClassicGameStartRendererV01.TryAutomapPixelToCell(currentAutomapProjection, point, out var cell))
            {
                if (currentAutomapProjection.WildernessMode)
                {
                    return;
                }
                var note = currentAutomapProjection.Annotations
                    .Select(value => new { Note = value, Anchor = ArenaClassicGameStartRendererV01.AutomapCellPixelCenter(currentAutomapProjection, ArenaCoordinateBridgeV01.ArenaUnitsToCell(value.ArenaX), ArenaCoordinateBridgeV01.ArenaUnitsToCell(value.ArenaY)) })
                    .Where(value => ((Vector2)(value.Anchor - point)).sqrMagnitude <= 9)
                    .OrderBy(value => ((Vector2)(value.Anchor - point)).sqrMagnitude)
                    .Select(value => value.Note)
                    .FirstOrDefault();
                if (note is not null) selectedAutomapAnnotationId = note.StableId;
                else
                {
                    // Starts note entry with empty text at the clicked cell and clears the
                    // selection, so the next draw pass hands input to
                    // HandleAutomapAnnotationEntry.
                    automapAnnotationEntryActive = true;
                    automapAnnotationEntry = "";
                    automapAnnotationCell = cell;
                    selectedAutomapAnnotationId = "";
                }
            }
        }

        /// <summary>
        /// Returns true while a drag owns the current event. The drag is dropped on a missing game,
        /// projection or renderer, a virtual pointer, lost focus, or Escape.
        /// </summary>
        private bool HandleAutomapDrag()
        {
            if (!automapDragStart.HasValue) return false;
            var e = Event.current;
            if (game is null || currentAutomapProjection is null || vanilla is null || vanilla.VirtualPointerActive || !Application.isFocused || e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                automapDragStart = null; automapDragMoved = false;
                return false;
            }
            if ((e.type == EventType.MouseDrag || e.type == EventType.MouseUp) && e.button == 0)
            {
                var delta = e.mousePosition - automapDragStartMouse;
                // Panning starts only after the mouse has moved 4 pixels (squared length 16). Once
                // started, the drag stays in panning mode even if it comes back near its start.
                if (delta.sqrMagnitude >= 16) automapDragMoved = true;
                if (automapDragMoved)
                {
                    // Pan is recomputed from the pan at drag start rather than added up each
                    // event, so rounding does not build up. Y is subtracted because GUI y grows
                    // downward. With 0.111 cells per pixel, a 30-pixel move right adds about 3.3
                    // cells.
                    game.Automap.PanX = Mathf.Clamp(automapDragStartPan.x + delta.x * automapDragCellsPerPixel.x, -currentAutomapProjection.MapWidth, currentAutomapProjection.MapWidth);
                    game.Automap.PanY = Mathf.Clamp(automapDragStartPan.y - delta.y * automapDragCellsPerPixel.y, -currentAutomapProjection.MapHeight, currentAutomapProjection.MapHeight);
                }
                if (e.type == EventType.MouseUp) { automapDragStart = null; automapDragMoved = false; e.Use(); }
                else e.Use();
                return true;
            }
            // A repaint with the button already up ends a drag whose MouseUp never arrived, for
            // example because it was released elsewhere.
            if (e.type == EventType.Repaint && !Input.GetMouseButton(0))
            {
                automapDragStart = null; automapDragMoved = false;
                return false;
            }
            // The wheel is swallowed during a drag so it cannot zoom halfway through a pan.
            if (e.type == EventType.ScrollWheel)
            {
                e.Use();
            }
            return true;
        }

        /// <summary>
        /// Zooms while keeping the cell under the anchor on screen. Going from zoom 1.5 to 2
        /// changes the scale from 3 to 4, so cellDelta = 1/4 − 1/3 ≈ −0.083. An anchor 24 pixels
        /// right of centre then shifts PanX by −2, because that point sits 8 cells off centre at
        /// the old scale and 6 cells off at the new one.
        /// </summary>
        private void ZoomAutomap(float change)
        {
            if (game is null || currentAutomapProjection is null || change == 0) return;
            var automap = game.Automap;
            var newZoom = Mathf.Clamp(automap.Zoom + change, 1.5f, 12f);
            // At either zoom limit the clamp leaves zoom unchanged, so the pan is not touched
            // either.
            if (newZoom == automap.Zoom) return;
            var rect = ArenaClassicGameStartRendererV01.AutomapMapRectangle;
            var anchor = automapZoomAnchor ?? rect.center;
            var fixedScale = ArenaClassicGameStartRendererV01.AutomapCellScale(currentAutomapProjection);
            var newScale = Mathf.Clamp(Mathf.RoundToInt(2f * newZoom), 3, 24);
            var cellDelta = 1f / newScale - 1f / fixedScale;
            automap.PanX = currentAutomapProjection.PanX + (anchor.x - rect.center.x) * cellDelta;
            automap.PanY = currentAutomapProjection.PanY - (anchor.y - rect.center.y) * cellDelta;
            automap.Zoom = newZoom;
        }

        private void PanAutomap(float x, float y)
        {
            if (game is null) return;
            // Pan is stored with x inverted relative to the argument and y as given, matching how
            // drag and zoom write it.
            game.Automap.PanX -= x;
            game.Automap.PanY += y;
        }

        private void CenterAutomap()
        {
            if (currentAutomapProjection is null) return;
            CenterAutomapAt(currentAutomapProjection.PlayerCellX, currentAutomapProjection.PlayerCellY);
        }

        /// <summary>
        /// Pan is an offset from the map's middle cell. The target is clamped so the view stops at
        /// the map edges, and a map that fits the view gets pan 0. For example, at scale 3 in a
        /// 200-pixel-wide rectangle, visibleHalfX = (66.7 − 1) / 2 ≈ 32.8. A 64-cell map has
        /// anchorX 31.5, which is at most 32.8, so PanX becomes 0.
        /// </summary>
        private void CenterAutomapAt(int cellX, int cellY)
        {
            if (game is null || currentAutomapProjection is null) return;
            var scale = Mathf.Clamp(
                Mathf.RoundToInt(2f * game.Automap.Zoom),
                1,
                24);
            var visibleHalfX = ((float)ArenaClassicGameStartRendererV01.AutomapMapRectangle.width / scale - 1f) * 0.5f;
            var visibleHalfY = ((float)ArenaClassicGameStartRendererV01.AutomapMapRectangle.height / scale - 1f) * 0.5f;
            var anchorX = (currentAutomapProjection.MapWidth - 1) * 0.5f;
            var anchorY = (currentAutomapProjection.MapHeight - 1) * 0.5f;
            game.Automap.PanX = (anchorX <= visibleHalfX ? anchorX : Mathf.Clamp(cellX, visibleHalfX, currentAutomapProjection.MapWidth - 1 - visibleHalfX)) - anchorX;
            game.Automap.PanY = (anchorY <= visibleHalfY ? anchorY : Mathf.Clamp(cellY, visibleHalfY, currentAutomapProjection.MapHeight - 1 - visibleHalfY)) - anchorY;
        }

        /// <summary>
        /// Fits the bounding box of the level's cells, or the whole map when the level has no
        /// cells. It picks the largest whole scale that fits both axes, limited to 3 to 24, and
        /// centres the view on the box. For example, a 20×10 box in a 200×100 rectangle gives scale
        /// 10, which is zoom 5.
        /// </summary>
        private void FitAutomapToLevel()
        {
            if (game is null || currentAutomapPackage is null || currentAutomapProjection is null) return;
            var automap = game.Automap;
            var level = currentAutomapPackage.RequireLevel(automap.LevelId);
            var minimumX = 0;
            var minimumY = 0;
            var maximumX = Math.Max(0, currentAutomapProjection.MapWidth - 1);
            var maximumY = Math.Max(0, currentAutomapProjection.MapHeight - 1);
            if (level.Cells is not null && level.Cells.Any())
            {
                minimumX = level.Cells.Min(value => value.X);
                minimumY = level.Cells.Min(value => value.Y);
                maximumX = level.Cells.Max(value => value.X);
                maximumY = level.Cells.Max(value => value.Y);
            }
            var width = Math.Max(1, maximumX - minimumX + 1);
            var height = Math.Max(1, maximumY - minimumY + 1);
            var scale = Mathf.Clamp(
                Mathf.FloorToInt(Mathf.Min((float)ArenaClassicGameStartRendererV01.AutomapMapRectangle.width / width, (float)ArenaClassicGameStartRendererV01.AutomapMapRectangle.height / height)),
                3,
                24);
            // Zoom is half the cell scale, the inverse of the 2 × zoom rounding used when
            // projecting and zooming.
            automap.Zoom = scale * 0.5f;
            var anchorX = (currentAutomapProjection.MapWidth - 1) * 0.5f;
            var anchorY = (currentAutomapProjection.MapHeight - 1) * 0.5f;
            automap.PanX = (minimumX + maximumX) * 0.5f - anchorX;
            automap.PanY = (minimumY + maximumY) * 0.5f - anchorY;
        }
    }
}
