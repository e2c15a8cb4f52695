/*
 * This part of the renderer draws the optional enhanced HUD (a tabbed item/spell list with paging
 * and a small live map) and hit-tests it. It also routes pointer input from keyboard menu focus, a
 * virtual pointer and the mouse, and supplies fixed layout rectangles and the water overlay
 * geometry. Drawing and input share state: each `Click` or `RegisterKeyboardMenuTarget` call adds
 * a region to `keyboardMenuFocus`, and per-frame stamps make sure a single press is consumed at
 * most once. The constructor must succeed first, because it checks that the water frames and the
 * loot popup image have the exact layout that later drawing indexes into.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
    {
        ArenaClassicLogicalCanvasV01 enhancedHudCanvas;
        /// <summary>
        /// Once set by a failed palette preparation it is never cleared, so the enhanced map stops
        /// retrying and shows "No map" for the renderer's lifetime.
        /// </summary>
        bool enhancedHudPaletteUnavailable;
        public const string RestCampFontId = "FONT_A";
        public const string RestElapsedTextFontId = "FONT_A";
        public const string RestCampHeaderText = "CAMP OPTIONS";
        public const string RestCampForAWhileText = "Camp for a while...";
        public const string RestUntilFullyHealedText = "Until fully healed";
        public const byte RestElapsedTextPaletteIndex = 62;
        const byte RestCampFillPaletteIndex = 110;
        const byte RestCampTopPaletteIndex = 41;
        const byte RestCampBottomPaletteIndex = 112;
        const byte RestCampRightPaletteIndex = 87;
        const byte RestCampRightBrightPaletteIndex = 86;
        /// <summary>
        /// Also used as the height of each save slot rectangle.
        /// </summary>
        public const int JournalRowsPerPage = 13;
        public const byte JournalTextPaletteIndex = 73;
        public const byte JournalSpecialTextPaletteIndex = 16;
        public const byte JournalEmptyTextPaletteIndex = 97;
        public const byte JournalMoreTextPaletteIndex = 15;
        public const int CinematicSubtitleCharactersPerLine = 60;
        public const int CinematicSubtitleLinesPerPage = 3;
        public const int CinematicSubtitleFirstLineY = 170;
        public const int CinematicSubtitleLineStep = 10;
        public const int DialogueMenuRowHeight = 24;
        public const int InventoryVisibleRows = 7;
        public const int LootVisibleRows = 7;
        public const int LootRowHeight = 9;
        public const int SaveSlotCount = 10;
        public const int SaveSlotCenterX = 160;
        public const int SaveSlotFirstCenterY = 8;
        /// <summary>
        /// Save slots are `SaveSlotStepY` apart and `JournalRowsPerPage` tall; `SaveSlotCenterX`
        /// (160) equals 2 + 316 / 2 and `SaveSlotFirstCenterY` (8) is 2 + 13 / 2 in integer math.
        /// </summary>
        public const int SaveSlotStepY = 14;
        public const byte HudStealActiveGoldPaletteIndex = 192;
        public ArenaClassicCompositorV01 Compositor { get; }
        public ArenaClassicViewportV01 Viewport => Compositor.Viewport;
        public const string DescriptiveViewportTextFontId = "TEENYFNT";
        public const byte DescriptiveViewportTextPaletteIndex = 252;
        Texture2D worldMapButtonSource;
        Texture2D worldMapPresentationFrame;
        bool worldMapPresentationActive;
        public const int WorldMapFooterHeight = 0;
        public const int CitizenDialoguePageSize = 6;
        public const int AutomapOriginalCellScale = 3;
        public const float AutomapMinimumZoom = 1.5f;
        public const int AutomapMaximumCellScale = 24;
        public const float AutomapMaximumZoom = 12f;
        ArenaAutomapProjectionV02 automapFrameProjection;
        Color32[] automapBackingFrame;
        (string, string, bool, bool, bool, int) automapFrameUi;
        public const int AutomapNoteRowsPerPage = 7;
        readonly ArenaClassicUiResourcesV01 resources;
        const float LavaImmersionOverlayRaisePixels = 20f;
        IReadOnlyDictionary<int, string> spellEffectTemplates;
        public const int SpellmakerEditorVisibleRows = 9;
        Color32[] cursorBackingFrame;
        readonly List<ArenaStatScreenDrawTraceV01> lastStatDrawTrace = new List<ArenaStatScreenDrawTraceV01>();
        readonly List<ArenaInGameCharacterSheetDrawTraceV01> lastInGameCharacterSheetDrawTrace = new List<ArenaInGameCharacterSheetDrawTraceV01>();
        readonly Texture2D[] waterFrames;
        readonly Texture2D[] lavaFrames;
        readonly byte[] lootPopupIndices;
        Color32[] automapPalette;
        System.Threading.Tasks.Task<byte[]> automapPalettePreparation;
        bool waterViewportVisible;
        bool lavaViewportVisible;
        bool descriptiveViewportTextVisible;
        bool restElapsedTextVisible;
        bool diagnosticTextVisible;
        bool compassPresentationVisible = true;
        bool virtualPointerActive;
        /// <summary>
        /// Logical 320-by-200 position, kept inside 0..319 and 0..199 by `SetVirtualPointer`.
        /// </summary>
        Vector2Int virtualPointer = new Vector2Int(160, 100);
        readonly ArenaKeyboardMenuFocusV01 keyboardMenuFocus = new ArenaKeyboardMenuFocusV01();
        bool virtualPrimaryConsumed;
        /// <summary>
        /// Frame number of the last queued virtual press; -1 means none is pending.
        /// </summary>
        int virtualPrimaryPressFrame = -1;
        /// <summary>
        /// Frame in which a real mouse press was already spent by `Click`, so later `Click` calls
        /// in the same frame ignore it.
        /// </summary>
        int immediateMouseDownConsumedFrame = -1;
        /// <summary>
        /// -1 means no liquid frame is selected, and `CurrentWaterPresentationTexture` then returns
        /// null.
        /// </summary>
        public int CurrentWaterPresentationFrame { get; private set; } = -1;
        public int WaterPresentationFrameCount => waterFrames.Length;
        public bool PixelationEnabled { get; set; } = true;

        /// <summary>
        /// Converts a panel's on-screen width into whole logical columns at the classic scale,
        /// clamped to 24..156. Example: width 300 at scale 3 gives 100 columns; width 600 gives
        /// 200, which clamps to 156.
        /// </summary>
        public static int EnhancedPanelColumns(ArenaGameplayPresentationGeometryV01 presentation, ArenaViewportRectangleV01 panel)
        {
            return Mathf.Clamp(Mathf.FloorToInt(panel.Width / presentation.ClassicScaleX), 24, 156);
        }

        /// <summary>
        /// Keeps the panel's full height but narrows it to a whole number of logical columns and
        /// centres it. Example: width 600, scale 3 gives 156 columns = 468 pixels, offset (600 -
        /// 468) / 2 = 66.
        /// </summary>
        static Rect EnhancedPanelDestination(ArenaGameplayPresentationGeometryV01 presentation, ArenaViewportRectangleV01 panel)
        {
            var width = EnhancedPanelColumns(presentation, panel) * presentation.ClassicScaleX;
            return new Rect(panel.X + (panel.Width - width) * .5f, panel.Y, width, panel.Height);
        }

        /// <summary>
        /// Undoes the panel scaling to get logical coordinates, then uses the same row bands that
        /// `PresentEnhancedHud` draws. Pointers in the one-pixel gaps (rows 0 and 42) fall through
        /// to the map test and usually return None.
        /// </summary>
        public static ArenaEnhancedHudActionV01 EnhancedHudActionAt(ArenaGameplayPresentationGeometryV01 presentation, Vector2 pointer)
        {
            if (!presentation.HasEnhancedHud)
                return ArenaEnhancedHudActionV01.None;
            var spells = EnhancedPanelDestination(presentation, presentation.EnhancedSpellsRect);
            if (spells.Contains(pointer))
            {
                var sourceX = (pointer.x - spells.x) / presentation.ClassicScaleX;
                var sourceY = (pointer.y - spells.y) / presentation.ClassicScaleY;
                var columns = EnhancedPanelColumns(presentation, presentation.EnhancedSpellsRect);
                // Bottom bar below the line at row 43: the left half opens equipment and the right
                // half toggles the favourite.
                if (sourceY >= 43)
                    return sourceX < columns * .5f ? ArenaEnhancedHudActionV01.Equipment : ArenaEnhancedHudActionV01.Favorite;
                // Paging row drawn at y 35: the left half pages back and the right half pages
                // forward.
                if (sourceY >= 34 && sourceY < 42)
                    return sourceX < columns * .5f ? ArenaEnhancedHudActionV01.PreviousSpells : ArenaEnhancedHudActionV01.NextSpells;
                // The three tabs split the inner width equally, and the result depends on
                // `ItemsTab` being followed by the two other tab values. Example: 100 columns,
                // sourceX 50 gives 49 * 3 / 98 = 1.5, which truncates to the second tab.
                if (sourceY >= 1 && sourceY < 10)
                    return ArenaEnhancedHudActionV01.ItemsTab + Math.Clamp((int)((sourceX - 1) * 3 / (columns - 2)), 0, 2);
                // Entry rows are 8 pixels tall from row 10, so rows 10..33 map to `Spell0` plus
                // 0..2. Example: sourceY 27 gives 17 / 8 = 2. These are positions on the current
                // page, not indices into the entry list.
                if (sourceY >= 10 && sourceY < 34)
                    return ArenaEnhancedHudActionV01.Spell0 + (int)((sourceY - 10) / 8);
            }
            if (EnhancedPanelDestination(presentation, presentation.EnhancedMapRect).Contains(pointer))
                return ArenaEnhancedHudActionV01.Automap;
            return ArenaEnhancedHudActionV01.None;
        }

        public void PresentEnhancedHud(ArenaGameplayPresentationGeometryV01 presentation, IReadOnlyList<ArenaEnhancedHudEntryV01> entries,
            int tab, int selected, ArenaAutomapProjectionV02 map, float playerCellX, float playerCellY, int facing, bool cursorVisible)
        {
            // Draws only during the render event, because the canvas is rebuilt and uploaded on
            // every call.
            if (!presentation.HasEnhancedHud || !ArenaClassicLogicalCanvasV01.IsRenderEvent)
                return;
            if (enhancedHudCanvas == null)
                enhancedHudCanvas = new ArenaClassicLogicalCanvasV01();
            var canvas = enhancedHudCanvas;
            // Starts from a fully transparent canvas so that areas outside the two panels draw
            // nothing.
            canvas.Clear(new Color32(0, 0, 0, 0));
            var font = Compositor.Font(DescriptiveViewportTextFontId);
            var spellsColumns = EnhancedPanelColumns(presentation, presentation.EnhancedSpellsRect);
            var mapColumns = EnhancedPanelColumns(presentation, presentation.EnhancedMapRect);
            // Both panels are drawn into one logical canvas, spells at x 0 and the map at x 160,
            // each 53 rows tall; they are later blitted out of that canvas separately.
            EnhancedPanel(canvas, new RectInt(0, 0, spellsColumns, 53));
            EnhancedPanel(canvas, new RectInt(160, 0, mapColumns, 53));
            string[] tabs = { "I", "M", "F" };
            for (var index = 0; index < tabs.Length; index++)
            {
                var left = 1 + index * (spellsColumns - 2) / 3;
                var right = 1 + (index + 1) * (spellsColumns - 2) / 3;
                if (index == tab)
                    canvas.FillRect(new RectInt(left, 1, right - left, 8), new Color32(73, 57, 30, 255));
                canvas.DrawCenteredText(font, EnhancedTrim(font, tabs[index], right - left - 2), (left + right) / 2, 2,
                    index == tab ? LootText : SheetText, false);
            }
            canvas.FillRect(new RectInt(1, 9, spellsColumns - 2, 1), EnhancedPanelBorder);
            // Pages hold three entries each and show the page that contains `selected`. Example: 7
            // entries with `selected` 4 gives page 1, which shows indices 3..5; `pages` = (7 + 2)
            // / 3 = 3, shown as "2/3".
            var page = selected / 3;
            if (entries.Count == 0)
            {
                canvas.DrawCenteredText(font, EnhancedTrim(font, tab == 1 ? "No spells" : tab == 0 ? "No items" : "No favorites",
                    spellsColumns - 6), spellsColumns / 2, 20, SheetText, false);
            }
            for (var row = 0; row < 3 && page * 3 + row < entries.Count; row++)
            {
                var index = page * 3 + row;
                var entry = entries[index];
                var statusWidth = font.Measure(entry.Status);
                var y = 10 + row * 8;
                if (index == selected)
                    canvas.FillRect(new RectInt(1, y, spellsColumns - 2, 8), new Color32(73, 57, 30, 255));
                // Active entries use the loot colour, available ones the sheet colour, and all
                // others a fixed grey.
                var color = entry.Active ? LootText : entry.Available ? SheetText : new Color32(128, 126, 117, 255);
                var labelText = (entry.Favorite ? "*" : "") + entry.Label;
                // The label is trimmed to leave room for the right-aligned status text and its
                // margins.
                canvas.DrawText(font, EnhancedTrim(font, labelText, spellsColumns - statusWidth - 9), 3, y, color, false);
                canvas.DrawText(font, entry.Status, spellsColumns - statusWidth - 3, y, color, false);
            }
            var pages = Math.Max(1, (entries.Count + 2) / 3);
            canvas.FillRect(new RectInt(1, 34, spellsColumns - 2, 1), EnhancedPanelBorder);
            canvas.DrawText(font, "<", 3, 35, page > 0 ? SheetText : EnhancedPanelBorder, false);
            canvas.DrawText(font, ">", spellsColumns - font.Measure(">") - 3, 35, page + 1 < pages ? SheetText : EnhancedPanelBorder, false);
            canvas.DrawCenteredText(font, $"{page + 1}/{pages}", spellsColumns / 2, 35, SheetText, false);
            canvas.FillRect(new RectInt(1, 43, spellsColumns - 2, 1), EnhancedPanelBorder);
            canvas.FillRect(new RectInt(spellsColumns / 2, 44, 1, 8), EnhancedPanelBorder);
            canvas.DrawCenteredText(font, "Open", spellsColumns / 4, 45, SheetText, false);
            // When the list is non-empty, `selected` must index `entries`, because its favourite
            // flag picks the button label.
            canvas.DrawCenteredText(font, entries.Count > 0 && entries[selected].Favorite ? "Fav-" : "Fav+",
                spellsColumns * 3 / 4, 45, entries.Count > 0 ? SheetText : EnhancedPanelBorder, false);
            var mapRect = new RectInt(162, 2, mapColumns - 4, 49);
            canvas.FillRect(mapRect, EnhancedFog);
            var paletteReady = false;
            // The palette is prepared only while a map exists. An exception disables the map
            // permanently instead of throwing on every frame.
            if (!enhancedHudPaletteUnavailable && map != null)
            {
                try { paletteReady = TryPrepareAutomapPalette(); }
                catch (Exception exception) { enhancedHudPaletteUnavailable = true; Debug.LogWarning($"ENHANCED_HUD_MAP_PALETTE_UNAVAILABLE: {exception.Message}"); }
            }
            if (map != null && paletteReady)
            {
                // The player sits at the centre of the map box, and every revealed cell is drawn
                // as a 2-by-2 block offset from the player's cell position.
                var playerPixelX = mapRect.x + mapRect.width * .5f;
                var playerPixelY = mapRect.y + mapRect.height * .5f;
                foreach (var cell in map.VisibleCells)
                {
                    if (cell.RevealGrade == 0)
                        continue;
                    // X is mirrored: cells with a larger X than the player land further left. Y
                    // grows with the cell's Y. Blocks are clipped to the map box and skipped if
                    // nothing remains.
                    var left = Mathf.FloorToInt(playerPixelX + (playerCellX - cell.X - 1f) * 2f);
                    var bottom = Mathf.FloorToInt(playerPixelY + (cell.Y - playerCellY) * 2f);
                    var bounds = Intersect(new RectInt(left, bottom, 2, 2), mapRect);
                    if (bounds.width <= 0 || bounds.height <= 0)
                        continue;
                    // Cells without a resolved automap colour fall back to the ground colour.
                    var color = TryAutomapColor(cell, out var resolved) ? resolved : EnhancedGround;
                    canvas.FillRect(bounds, color);
                }
                var headX = Mathf.FloorToInt(playerPixelX);
                var headY = Mathf.FloorToInt(playerPixelY);
                // The marker is a 3-by-3 square plus four single pixels stepping a quarter of the
                // heading vector at a time.
                var heading = HeadingVector(facing);
                var player = new Color32(235, 44, 25, 255);
                canvas.FillRect(new RectInt(headX - 1, headY - 1, 3, 3), player);
                for (var step = 1; step <= 4; step++)
                    canvas.FillRect(new RectInt(headX + Mathf.RoundToInt(heading.x * step / 4f), headY + Mathf.RoundToInt(heading.y * step / 4f), 1, 1), player);
                canvas.DrawText(font, "N", mapRect.x + 2, mapRect.y + 1, SheetText, true);
            }
            else
                canvas.DrawCenteredText(font, enhancedHudPaletteUnavailable ? "No map" : "...", 160 + mapColumns / 2, 23, SheetText, false);
            var cursorActive = cursorVisible && presentation.ContainsClassicHud(Event.current.mousePosition.x, Event.current.mousePosition.y);
            // The cursor is drawn into an unused part of the canvas at (0, 80) and then blitted on
            // its own at the mouse position.
            if (cursorActive)
                Compositor.DrawCursorAt(new Vector2Int(0, 80), canvas);
            canvas.Apply();
            // The texture rectangles select the drawn strip: height .265 matches 53 of 200 rows,
            // width is the column count over 320, and the map starts at u .5, which is x 160.
            GUI.DrawTextureWithTexCoords(EnhancedPanelDestination(presentation, presentation.EnhancedSpellsRect), canvas.Frame,
                new Rect(0f, .735f, spellsColumns / 320f, .265f));
            GUI.DrawTextureWithTexCoords(EnhancedPanelDestination(presentation, presentation.EnhancedMapRect), canvas.Frame,
                new Rect(.5f, .735f, mapColumns / 320f, .265f));
            if (cursorActive)
                GUI.DrawTextureWithTexCoords(new Rect(Event.current.mousePosition.x, Event.current.mousePosition.y, 16f * presentation.ClassicScaleX, 16f * presentation.ClassicScaleY),
                    canvas.Frame, new Rect(0f, .52f, .05f, .08f));
        }

        /// <summary>
        /// The button joins keyboard navigation only when available; when unavailable it is still
        /// drawn, with the label dimmed to the border colour.
        /// </summary>
        public void ComposeInventoryFavoriteToggle(bool favorite, bool available)
        {
            var bounds = InventoryFavoriteButtonRectangle;
            if (available)
                RegisterKeyboardMenuTarget(bounds);
            EnhancedPanel(Compositor.Canvas, bounds);
            Compositor.Canvas.DrawCenteredText(Compositor.Font(DescriptiveViewportTextFontId),
                favorite ? "F: Unfavorite" : "F: Favorite",
                bounds.x + bounds.width / 2, bounds.y + 3,
                available ? SheetText : EnhancedPanelBorder, false);
        }

        /// <summary>
        /// Fills the whole rectangle with the border colour, then an inset of one pixel on each
        /// side with the background, leaving a one-pixel frame.
        /// </summary>
        static void EnhancedPanel(ArenaClassicLogicalCanvasV01 canvas, RectInt bounds)
        {
            canvas.FillRect(bounds, EnhancedPanelBorder);
            canvas.FillRect(new RectInt(bounds.x + 1, bounds.y + 1, bounds.width - 2, bounds.height - 2), EnhancedPanelBackground);
        }

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it drops trailing characters until the
        /// text plus "..." fits, and returns an empty string if even "..." alone is too wide.
        /// </summary>
        static string EnhancedTrim(ArenaClassicBitmapFontV01 font, string text, int width)
        {
            if (font.Measure(text) <= width)
                return text;
            var trimmed = text;
            while (trimmed.Length > 0 && font.Measure(trimmed + "...") > width)
                trimmed = trimmed[..^1];
            return trimmed.Length == 0 ? "" : trimmed + "...";
        }

        /// <summary>
        /// Any point outside the popup rectangle, including points on other UI, counts as a
        /// dismissal.
        /// </summary>
        public static bool ShouldDismissLootPopup(Vector2Int point) {
            return !LootPopupRectangle.Contains(point);
        }
        public static RectInt CharacterDamageValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.AttackValue);
        public static RectInt CharacterMaxHitsValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.MaximumHits);
        public static RectInt CharacterSpellPointsValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.SpellPoints);
        public static RectInt CharacterMagicDefenseValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.MagicDefense);
        public static RectInt CharacterToHitValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.ToHitValue);
        public static RectInt CharacterToDefendValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.ToDefendValue);
        public static RectInt CharacterHealthHealValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.HealthHealValue);
        public static RectInt CharacterHealModifierValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.HealModifier);

        /// <summary>
        /// Lava frames take priority whenever lava is visible; otherwise the water frames are used.
        /// </summary>
        Texture2D[] ActiveLiquidFrames => lavaViewportVisible ? lavaFrames : waterFrames;

        /// <summary>
        /// Buttons are tested in the order Travel, Search, Exit, so if rectangles overlapped the
        /// first match would win.
        /// </summary>
        public static ArenaSourceWorldMapButtonV01 SourceWorldMapButtonAt(Vector2Int point) {
            if (WorldMapTravelButtonRectangle.Contains(point)) return ArenaSourceWorldMapButtonV01.Travel;
            if (WorldMapSearchButtonRectangle.Contains(point)) return ArenaSourceWorldMapButtonV01.Search;
            if (WorldMapExitButtonRectangle.Contains(point)) return ArenaSourceWorldMapButtonV01.Exit;
            return ArenaSourceWorldMapButtonV01.None;
        }

        public static RectInt WorldMapButtonRectangle(ArenaSourceWorldMapButtonV01 button) {
            return button switch {
                ArenaSourceWorldMapButtonV01.Travel => WorldMapTravelButtonRectangle,
                ArenaSourceWorldMapButtonV01.Search => WorldMapSearchButtonRectangle,
                ArenaSourceWorldMapButtonV01.Exit => WorldMapExitButtonRectangle,
                _ => default };
        }
        public static RectInt CharacterCharismaValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.Charisma);

        public ArenaKeyboardMenuFocusV01 KeyboardMenuFocus => keyboardMenuFocus;
        /// <summary>
        /// Each drawn region that should be reachable by keyboard must be registered here or
        /// through `Click` while the menu is drawn.
        /// </summary>
        public void RegisterKeyboardMenuTarget(RectInt region) => keyboardMenuFocus.Register(region);

        public IReadOnlyList<ArenaStatScreenDrawTraceV01> LastStatDrawTrace => lastStatDrawTrace;
        public IReadOnlyList<ArenaInGameCharacterSheetDrawTraceV01> LastInGameCharacterSheetDrawTrace => lastInGameCharacterSheetDrawTrace;
        /// <summary>
        /// The frame index is checked against whichever liquid set is active, since the water and
        /// lava sets can differ in length.
        /// </summary>
        public Texture2D CurrentWaterPresentationTexture =>
            CurrentWaterPresentationFrame >= 0 && CurrentWaterPresentationFrame < ActiveLiquidFrames.Length ?
                ActiveLiquidFrames[CurrentWaterPresentationFrame] : null;

        public ArenaClassicGameStartRendererV01(ArenaClassicUiResourcesV01 resources,
            TesArenaRemake.UnityPrototype.DevRoom.MapImport.ArenaPresentationAssetCatalogV01 presentationAssets = null)
        {
            this.resources = resources ?? throw new ArgumentNullException(nameof(resources));
            // Without a supplied catalogue, the constructor loads one; a null result leaves both
            // liquid frame arrays empty.
            presentationAssets ??= TesArenaRemake.UnityPrototype.DevRoom.MapImport
                .ArenaHydratedMapAssetsV01.LoadPresentationCatalogOrResource();
            waterFrames = presentationAssets?.WaterFrames ?? Array.Empty<Texture2D>();
            lavaFrames = presentationAssets?.LavaFrames ?? Array.Empty<Texture2D>();
            // Exactly five non-null water frames are required, while the lava frames may be empty.
            if (waterFrames.Length != 5 || System.Linq.Enumerable.Any(waterFrames, frame => frame == null))
                throw new InvalidOperationException("WATERANI.RCI requires five source 320x100 first-person viewport frames.");
            Compositor = new ArenaClassicCompositorV01();
            var popup = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("NEWPOP.IMG");
            // The popup file is accepted only if its length is the 12-byte header plus one byte
            // per pixel, and its first four little-endian 16-bit fields equal the popup
            // rectangle's x, y, width and height. The whole file, header included, is kept, so
            // pixel data starts at offset 12.
            if (popup != null && popup.Length == 12 + LootPopupRectangle.width * LootPopupRectangle.height &&
                ReadLittleEndianUInt16(popup, 0) == LootPopupRectangle.x &&
                ReadLittleEndianUInt16(popup, 2) == LootPopupRectangle.y &&
                ReadLittleEndianUInt16(popup, 4) == LootPopupRectangle.width &&
                ReadLittleEndianUInt16(popup, 6) == LootPopupRectangle.height)
                lootPopupIndices = popup;
            else throw new InvalidOperationException("NEWPOP.IMG must retain its exact 12-byte source header and 200x100 indexed payload.");
        }

        /// <summary>
        /// Little-endian: bytes 0x40, 0x01 give 0x40 | 0x100 = 320.
        /// </summary>
        static int ReadLittleEndianUInt16(byte[] source, int offset) => source[offset] | (source[offset + 1] << 8);

        public bool VirtualPointerActive => virtualPointerActive;
        /// <summary>
        /// Deactivating clears any queued press so it cannot fire after the pointer is reactivated.
        /// </summary>
        public void SetVirtualPointer(Vector2Int logical, bool active) {
            virtualPointer = new Vector2Int(Mathf.Clamp(logical.x, 0, 319), Mathf.Clamp(logical.y, 0, 199));
            virtualPointerActive = active;
            if (!active) { virtualPrimaryPressFrame = -1; virtualPrimaryConsumed = false; }
        }
        /// <summary>
        /// A press is ignored while the virtual pointer is inactive, and it is stamped with the
        /// current frame.
        /// </summary>
        public void QueueVirtualPrimaryPress() {
            if (!virtualPointerActive) return;
            virtualPrimaryPressFrame = Time.frameCount;
            virtualPrimaryConsumed = false;
        }
        /// <summary>
        /// A queued press can be consumed only in the frame it was queued, and only once; if
        /// nothing consumes it in that frame, it expires.
        /// </summary>
        public bool TryConsumeVirtualPrimaryPress() {
            if (!virtualPointerActive || virtualPrimaryConsumed || virtualPrimaryPressFrame != Time.frameCount) return false;
            virtualPrimaryConsumed = true;
            return true;
        }
        /// <summary>
        /// Returns the client-space top-left corner of the logical pixel under the virtual pointer.
        /// </summary>
        public bool TryVirtualPointerClientPosition(ArenaGameplayPresentationGeometryV01 presentation, out Vector2 clientPosition) {
            if (!virtualPointerActive) { clientPosition = default; return false; }
            var source = presentation.ClassicLogicalRect(virtualPointer.x, virtualPointer.y, 1f, 1f);
            clientPosition = new Vector2(source.X, source.Y);
            return true;
        }
        /// <summary>
        /// Sources are checked in priority order: the keyboard-focused region's centre, then the
        /// virtual pointer, then the mouse mapped through the world map presentation or the normal
        /// viewport.
        /// </summary>
        public bool TryPointer(out Vector2Int logical)
        {
            if (keyboardMenuFocus.Focused is RectInt focused) {
                logical = Vector2Int.RoundToInt(focused.center);
                return true;
            }
            if (virtualPointerActive) {
                logical = virtualPointer;
                return true;
            }
            return worldMapPresentationActive
                ? TryWorldMapPresentationPointer(Viewport.ClientRect, Event.current.mousePosition, out logical)
                : Viewport.TryClientToLogical(Event.current.mousePosition, out logical);
        }

        public bool Click(RectInt region, ArenaClassicInputOwnershipV01 ownership = null)
        {
            // Registration happens on every call, before any test, so the region is always part of
            // the keyboard focus list for this frame.
            keyboardMenuFocus.Register(region);
            // A pending keyboard activation this frame overrides mouse input. Only the matching
            // region succeeds, and only if the owner, when one is given, grants the press.
            if (keyboardMenuFocus.HasPending(Time.frameCount)) {
                if (!keyboardMenuFocus.PendingMatches(region, Time.frameCount) || ownership != null && !ownership.TryConsumePointerDown())
                    return false;
                keyboardMenuFocus.Consume();
                return true;
            }
            var e = Event.current;
            var virtualPrimary = virtualPointerActive && !virtualPrimaryConsumed && virtualPrimaryPressFrame == Time.frameCount;
            var uguiPrimary = e.type == EventType.MouseDown && e.button == 0 && immediateMouseDownConsumedFrame != Time.frameCount;
            // `GetMouseButtonDown` stays true for the whole frame, so the consumed-frame stamp
            // keeps one physical press from activating several regions.
            var immediateMouseDown = UnityEngine.Input.GetMouseButtonDown(0) && immediateMouseDownConsumedFrame != Time.frameCount;
            if (!virtualPrimary && !uguiPrimary && !immediateMouseDown)
                return false;
            if (!TryPointer(out var point))
                return false;
            // The region is tested before the owner is asked, so an owner's press is spent only on
            // an actual hit.
            if (!region.Contains(point))
                return false;
            if (ownership != null && !ownership.TryConsumePointerDown())
                return false;
            if (virtualPrimary)
                virtualPrimaryConsumed = true;
            else
            {
                // Both mouse paths are stamped as spent; the event itself is used only when it was
                // the MouseDown event.
                immediateMouseDownConsumedFrame = Time.frameCount;
                if (uguiPrimary)
                    e.Use();
            }
            return true;
        }

        /// <summary>
        /// `ownership` is dereferenced on every path that reaches it, so it must be non-null.
        /// `logical` is (-1, -1) when no press exists, but can hold the pointer position when the
        /// owner refuses.
        /// </summary>
        public bool TryConsumePointerDown(int button, ArenaClassicInputOwnershipV01 ownership, out Vector2Int logical)
        {
            logical = new Vector2Int(-1, -1);
            // Keyboard activation only stands in for the primary button, and it reports the
            // pending focus point instead of the mouse.
            if (button == 0 && keyboardMenuFocus.HasPending(Time.frameCount)) {
                if (!ownership.TryConsumePointerDown()) return false;
                logical = keyboardMenuFocus.PendingPoint;
                keyboardMenuFocus.Consume();
                return true;
            }
            var e = Event.current;
            var virtualPrimary = button == 0 && virtualPointerActive && !virtualPrimaryConsumed && virtualPrimaryPressFrame == Time.frameCount;
            if (!virtualPrimary && (e.type != EventType.MouseDown || e.button != button))
                return false;
            if (!TryPointer(out logical) || !ownership.TryConsumePointerDown())
                return false;
            if (virtualPrimary) virtualPrimaryConsumed = true;
            else e.Use();
            return true;
        }
        public static RectInt SaveSlotRectangle(int slot)
        {
            // The unsigned cast rejects negative slots as well as slots of 10 or more.
            if ((uint)slot >= SaveSlotCount)
                throw new ArgumentOutOfRangeException(nameof(slot));
            // Slots are stacked 14 pixels apart from y 2 and are 13 rows tall. Example: slot 3
            // starts at y 44.
            return new RectInt(2, 2 + SaveSlotStepY * slot, 316, JournalRowsPerPage);
        }

        public static ArenaViewportRectangleV01 WaterPresentationDestination(ArenaGameplayPresentationGeometryV01 presentation, float cameraPitchDegrees = 0.0f, float verticalFieldOfViewDegrees = 60f)
        {
            if (!float.IsFinite(cameraPitchDegrees)) throw new ArgumentOutOfRangeException(nameof(cameraPitchDegrees));
            if (!float.IsFinite(verticalFieldOfViewDegrees) || verticalFieldOfViewDegrees <= 0f || verticalFieldOfViewDegrees >= 179f)
                throw new ArgumentOutOfRangeException(nameof(verticalFieldOfViewDegrees));
            // `sourceHorizon` is the water rectangle's top as a fraction of 147 rows.
            var sourceHorizon = WaterViewportRectangle.y / 147.0f;
            // Pitch is clamped to ±89 degrees so the tangent stays finite, and the field of view
            // is limited to under 179 degrees for the same reason.
            var pitch = Mathf.Clamp(cameraPitchDegrees, -89f, 89f) * Mathf.Deg2Rad;
            var halfVerticalFov = verticalFieldOfViewDegrees * .5f * Mathf.Deg2Rad;
            // Shift of the horizon as a fraction of view height under perspective. Example: pitch
            // 10° with a 60° field of view gives 0.176 / (2 * 0.577) ≈ 0.153, moving the top edge
            // up by that fraction for positive pitch.
            var horizonShift = Mathf.Tan(pitch) / (2f * Mathf.Tan(halfVerticalFov));
            // Clamping keeps the water band inside the world rectangle; at topRatio 1 it has zero
            // height.
            var topRatio = Mathf.Clamp01(sourceHorizon - horizonShift);
            return new ArenaViewportRectangleV01(presentation.WorldRect.X,
                presentation.WorldRect.Y + presentation.WorldRect.Height * topRatio,
                presentation.WorldRect.Width, presentation.WorldRect.Height * (1.0f - topRatio));
        }
    }
}
