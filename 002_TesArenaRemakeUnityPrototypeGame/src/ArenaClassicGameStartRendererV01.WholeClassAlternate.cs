/*
 * Turns state passed in by callers into pixels on a 320x200 logical canvas owned by the
 * compositor, then puts that canvas, or slices of it, on screen through Unity IMGUI. Compose and
 * Overlay methods clear or source-fill the canvas and draw bitmaps, text, dark bevelled boxes and
 * dithered parchments; Present methods apply the canvas and draw it into screen rectangles, using
 * texture coordinates flipped vertically (v = (200 - yMax) / 200). The static rectangles serve
 * both as layout for drawing and as hit regions for pointer helpers such as Click, HudActionAt and
 * the dialogue and questionnaire rectangle methods, so the two must stay in step. State carries
 * between calls: the virtual pointer and per-frame press bookkeeping, the lane flags and water
 * frame that ComposeHud sets for PresentHud and PresentModernMinimalHud, and the world-map copy
 * and pointer mode that ComposeWorldMap sets and PresentWorldMap consumes. Character-sheet
 * composes also rebuild draw traces that callers can read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Composes and presents the classic 320x200 game-start and gameplay screens
    /// as presentation-only logic.
    /// </summary>
    public sealed class ArenaClassicGameStartRendererV01 : IDisposable
    {
        /// <summary>
        /// Fixed rectangles in 320x200 logical pixels (x, y, width, height, with y growing
        /// downward). The questionnaire scroll controls come in pairs: the larger rectangles are
        /// hit regions for TryQuestionnaireScrollTargetAt. The smaller Visual rectangles are where
        /// DrawQuestionnaireScrollbar paints, so a click a few pixels outside the drawn arrow still
        /// counts.
        /// </summary>
        public static readonly RectInt ClassMethodParchment = new RectInt(69, 61, 180, 120);
        public static readonly RectInt QuestionnaireInstructionParchment = new RectInt(0, 60, 320, 80);
        public static readonly RectInt QuestionnaireParchment = new RectInt(0, 100, 320, 100);
        public static readonly RectInt QuestionnaireTextRectangle = new RectInt(18, 110, 284, 82);
        public static readonly RectInt QuestionnaireScrollUpRectangle = new RectInt(302, 104, 18, 15);
        public static readonly RectInt QuestionnaireScrollTrackRectangle = new RectInt(302, 119, 18, 65);
        public static readonly RectInt QuestionnaireScrollDownRectangle = new RectInt(302, 184, 18, 16);
        public static readonly RectInt QuestionnaireScrollUpVisualRectangle = new RectInt(306, 108, 8, 8);
        public static readonly RectInt QuestionnaireScrollTrackVisualRectangle = new RectInt(308, 119, 4, 65);
        public static readonly RectInt QuestionnaireScrollDownVisualRectangle = new RectInt(306, 184, 8, 8);
        public static readonly RectInt ClassResultParchment = new RectInt(55, 47, 210, 153);
        public static readonly RectInt NameParchment = new RectInt(0, 70, 320, 60);
        public static readonly RectInt GenderParchment = new RectInt(69, 61, 180, 120);
        public static readonly RectInt RaceConfirmationParchment = new RectInt(35, 36, 250, 164);
        /// <summary>
        /// Fonts and strings for the camp menu and for the elapsed-rest lane of ComposeHud. The
        /// byte constants nearby are default-palette indices, resolved through
        /// Compositor.DefaultPaletteColor at draw time.
        /// </summary>
        public const string RestCampFontId = "FONT_A";
        public const string RestElapsedTextFontId = "FONT_A";
        public const string RestCampHeaderText = "CAMP OPTIONS";
        public const string RestCampForAWhileText = "Camp for a while...";
        public const string RestUntilFullyHealedText = "Until fully healed";
        public const byte RestElapsedTextPaletteIndex = 62;
        /// <summary>
        /// The five camp indices fill and bevel each row in DrawRestCampRow. Later fills there
        /// overwrite earlier ones at shared edges.
        /// </summary>
        private const byte RestCampFillPaletteIndex = 110;
        private const byte RestCampTopPaletteIndex = 41;
        private const byte RestCampBottomPaletteIndex = 112;
        private const byte RestCampRightPaletteIndex = 87;
        private const byte RestCampRightBrightPaletteIndex = 86;
        /// <summary>
        /// JournalRowsPerPage is the page size in SourceJournalPages. It is also the 13-pixel slot
        /// height in SaveSlotRectangle, which leaves a 1-pixel gap between slots placed 14 pixels
        /// apart.
        /// </summary>
        public const int JournalRowsPerPage = 13;
        public const byte JournalTextPaletteIndex = 73;
        public const byte JournalSpecialTextPaletteIndex = 16;
        public const byte JournalEmptyTextPaletteIndex = 97;
        public const byte JournalMoreTextPaletteIndex = 15;
        /// <summary>
        /// SourceCinematicSubtitlePages wraps text to at most 60 characters and 3 lines per page.
        /// DrawSourceCinematicSubtitle throws for anything larger and draws the lines at y 170, 180
        /// and 190.
        /// </summary>
        public const int CinematicSubtitleCharactersPerLine = 60;
        public const int CinematicSubtitleLinesPerPage = 3;
        public const int CinematicSubtitleFirstLineY = 170;
        public const int CinematicSubtitleLineStep = 10;
        /// <summary>
        /// DialogueMenuRowHeight is the 24-pixel row pitch of every dialogue and service menu. The
        /// same value also pads menu widths and message insets.
        /// </summary>
        public const int DialogueMenuRowHeight = 24;
        /// <summary>
        /// Visible row counts for the inventory and loot scrollers. Loot rows start at
        /// LootListRectangle.y and sit 9 pixels apart.
        /// </summary>
        public const int InventoryVisibleRows = 7;
        public const int LootVisibleRows = 7;
        public const int LootRowHeight = 9;
        /// <summary>
        /// Ten save slots with labels centered on x 160. Slot centers run from y 8 in steps of 14
        /// (8, 22, ... 134).
        /// </summary>
        public const int SaveSlotCount = 10;
        public const int SaveSlotCenterX = 160;
        public const int SaveSlotFirstCenterY = 8;
        public const int SaveSlotStepY = 14;
        /// <summary>
        /// Default-palette index passed as the tint when ComposeHud redraws the steal button tile
        /// in steal mode.
        /// </summary>
        public const byte HudStealActiveGoldPaletteIndex = 192;
        /// <summary>
        /// TEENYFNT is shared by the descriptive lane, HUD messages, the loot list, automap notes
        /// and the map tabs.
        /// </summary>
        public const string DescriptiveViewportTextFontId = "TEENYFNT";
        public const byte DescriptiveViewportTextPaletteIndex = 252;
        /// <summary>
        /// Province map texture that DrawWorldMapButtonOutline passes to the canvas for button
        /// outlines; it is null while the continental map is shown.
        /// </summary>
        private Texture2D worldMapButtonSource;
        /// <summary>
        /// Created on first use to hold a copy of the composed world map. The copy lets the canvas
        /// be cleared and reused for the footer in the same frame. Dispose destroys it.
        /// </summary>
        private Texture2D worldMapPresentationFrame;
        /// <summary>
        /// Set by BeginWorldMapPresentation (called from ComposeWorldMap) and cleared at the end of
        /// PresentWorldMap. While it is set, TryPointer maps the mouse through the world-map
        /// presenter rectangle instead of the generic viewport.
        /// </summary>
        private bool worldMapPresentationActive;
        /// <summary>
        /// Number of logical rows at the top of the canvas that hold the footer parchment after the
        /// map has been copied away.
        /// </summary>
        public const int WorldMapFooterHeight = 40;
        /// <summary>
        /// Page size for citizen dialogue, used only when there are more than seven choices.
        /// </summary>
        public const int CitizenDialoguePageSize = 6;
        /// <summary>
        /// Returns true for any point outside the 200x100 popup at (56, 10). For example, (40, 50)
        /// dismisses the popup and (100, 50) does not.
        /// </summary>
        public static bool ShouldDismissLootPopup(Vector2Int point)
        {
            return !LootPopupRectangle.Contains(point);
        }
        /// <summary>
        /// Colours are straight RGBA. The dark-modal group builds the bevel in
        /// DrawSourceDarkPattern. Transparent clears overlay canvases so that the 3-D scene beneath
        /// shows wherever nothing is drawn.
        /// </summary>
        public static readonly Color32 ParchmentText = new Color32(48, 12, 12, 255);
        public static readonly Color32 ParchmentHoverOutline = new Color32(190, 18, 18, 255);
        public static readonly Color32 ParchmentListText = new Color32(85, 44, 20, 255);
        public static readonly Color32 SheetText = new Color32(199, 199, 199, 255);
        public static readonly Color32 SheetChoice = new Color32(190, 113, 0, 255);
        public static readonly Color32 LootText = new Color32(211, 142, 0, 255);
        public static readonly Color32 White = new Color32(255, 255, 255, 255);
        public static readonly Color32 Black = new Color32(0, 0, 0, 255);
        public static readonly Color32 Transparent = new Color32(0, 0, 0, 0);
        public static readonly Color32 DarkModal = new Color32(28, 24, 36, 255);
        public static readonly Color32 DarkModalTop = new Color32(36, 36, 48, 255);
        public static readonly Color32 DarkModalBottom = new Color32(12, 12, 24, 255);
        public static readonly Color32 DarkModalRight = new Color32(56, 69, 77, 255);
        public static readonly Color32 DarkModalTopRight = new Color32(69, 85, 89, 255);
        public static readonly Color32 DarkModalBottomRight = new Color32(36, 36, 48, 255);
        public static readonly Color32 DarkModalBorder = DarkModalBottom;
        public static readonly Color32 StatusPopUpText = new Color32(251, 239, 77, 255);
        /// <summary>
        /// ComposeStatusPopUp centers its modal on this point, however many lines it holds.
        /// </summary>
        public static readonly Vector2Int StatusPopUpCenter = new Vector2Int(160, 73);
        /// <summary>
        /// Camp rows stack in 24-pixel steps (y 67, 91, 115). RestCampOptionAt tests only the two
        /// lower rows, so the header row never answers a click.
        /// </summary>
        public static readonly RectInt RestCampHeaderRectangle = new RectInt(82, 67, 155, 24);
        public static readonly RectInt RestCampForAWhileRectangle = new RectInt(82, 91, 155, 24);
        public static readonly RectInt RestUntilFullyHealedRectangle = new RectInt(82, 115, 155, 24);
        /// <summary>
        /// The rest-duration and service-purchase modals share the origin (46, 58). The Yes and No
        /// buttons sit side by side inside the 78-pixel-high purchase modal.
        /// </summary>
        public static readonly RectInt RestDurationModalRectangle = new RectInt(46, 58, 228, 32);
        public static readonly RectInt RestElapsedTextRectangle = new RectInt(0, 18, 320, 12);
        public static readonly RectInt ServicePurchaseConfirmationRectangle = new RectInt(46, 58, 228, 78);
        public static readonly RectInt ServicePurchaseYesRectangle = new RectInt(58, 108, 96, 20);
        public static readonly RectInt ServicePurchaseNoRectangle = new RectInt(166, 108, 96, 20);
        /// <summary>
        /// Journal text starts at (30, 30). The More rectangle in the lower right is a hit region;
        /// ComposeJournal draws its label at (270, 170).
        /// </summary>
        public static readonly RectInt JournalTextRectangle = new RectInt(30, 30, 260, 134);
        public static readonly RectInt JournalMoreRectangle = new RectInt(263, 160, 57, 40);
        public static readonly RectInt CinematicSubtitleRectangle = new RectInt(0, 167, 320, 32);
        /// <summary>
        /// The response panel bounds the height range used by SourceDialogueResponseBounds. The
        /// text rectangle is the panel inset by 6 pixels, and its width drives wrapping in
        /// SourceDialoguePages.
        /// </summary>
        public static readonly RectInt DialogueResponsePanelRectangle = new RectInt(36, 22, 248, 104);
        public static readonly RectInt DialogueResponseTextRectangle = new RectInt(42, 28, 236, 92);
        public static readonly RectInt PauseSoundValueRectangle = new RectInt(42, 126, 25, 14);
        public static readonly RectInt PauseMusicValueRectangle = new RectInt(115, 126, 25, 14);
        public static readonly RectInt PauseSettingsButtonRectangle = new RectInt(162, 120, 145, 20);
        /// <summary>
        /// Inventory layout. The scroll and equipment rectangles are hit regions only;
        /// ComposeInventory draws nothing into them.
        /// </summary>
        public static readonly RectInt InventoryListRectangle = new RectInt(8, 54, 154, 71);
        public static readonly RectInt InventoryScrollDownRectangle = new RectInt(7, 126, 24, 14);
        public static readonly RectInt InventoryScrollUpRectangle = new RectInt(139, 126, 24, 14);
        public static readonly RectInt InventoryDetailRectangle = new RectInt(8, 145, 154, 31);
        public static readonly RectInt InventoryEquipmentButtonRectangle = new RectInt(51, 38, 65, 12);
        /// <summary>
        /// The constructor requires the NEWPOP.IMG header to match this rectangle exactly. The loot
        /// list and its scroll arrows lie inside it.
        /// </summary>
        public static readonly RectInt LootPopupRectangle = new RectInt(56, 10, 200, 100);
        public static readonly RectInt LootListRectangle = new RectInt(85, 34, 163, 63);
        public static readonly RectInt LootScrollUpRectangle = new RectInt(65, 19, 9, 9);
        public static readonly RectInt LootScrollDownRectangle = new RectInt(65, 92, 9, 9);
        /// <summary>
        /// Area of the whole save list; individual slots come from SaveSlotRectangle.
        /// </summary>
        public static readonly RectInt SaveLoadListRectangle = new RectInt(2, 2, 316, 139);
        /// <summary>
        /// The lower HUD bar covers rows 147 to 199 and the world view covers rows 0 to 146.
        /// PresentHud samples only the bar, the compass and the flagged lanes from the canvas.
        /// </summary>
        public static readonly RectInt HudFrameRectangle = new RectInt(0, 147, 320, 53);
        public static readonly RectInt HudWorldRectangle = new RectInt(0, 0, 320, 147);
        /// <summary>
        /// Portrait and the three 4x26 vertical meters at x 57, 67 and 77 (fatigue, health,
        /// magicka), which DrawMeter fills from the bottom up.
        /// </summary>
        public static readonly RectInt HudPortraitRectangle = new RectInt(14, 166, 40, 29);
        public static readonly RectInt HudFatigueRectangle = new RectInt(57, 168, 4, 26);
        public static readonly RectInt HudHealthRectangle = new RectInt(67, 168, 4, 26);
        public static readonly RectInt HudMagickaRectangle = new RectInt(77, 168, 4, 26);
        /// <summary>
        /// Same origin as the portrait but 68 pixels wide, so it spans x 14 to 81 and covers the
        /// portrait and all three meters. Modern Minimal samples this block as one image.
        /// </summary>
        public static readonly RectInt ModernMinimalStatusClusterRectangle = new RectInt(14, 166, 68, 29);
        /// <summary>
        /// The compass lies inside the world area at the top center. Both HUD presenters sample it
        /// from the canvas, each at its own destination.
        /// </summary>
        public static readonly RectInt HudCompassRectangle = new RectInt(141, 0, 38, 17);
        /// <summary>
        /// HUD hit regions, tested in this order by HudActionAt. The character button coincides
        /// exactly with the portrait.
        /// </summary>
        public static readonly RectInt HudCharacterButton = new RectInt(14, 166, 40, 29);
        public static readonly RectInt HudWeaponButton = new RectInt(88, 151, 29, 22);
        public static readonly RectInt HudAutomapButton = new RectInt(118, 151, 29, 22);
        public static readonly RectInt HudStealButton = new RectInt(147, 151, 29, 22);
        public static readonly RectInt HudStatusButton = new RectInt(177, 151, 29, 22);
        public static readonly RectInt HudSpellbookButton = new RectInt(88, 175, 29, 22);
        public static readonly RectInt HudJournalButton = new RectInt(118, 175, 29, 22);
        public static readonly RectInt HudInventoryButton = new RectInt(147, 175, 29, 22);
        public static readonly RectInt HudRestButton = new RectInt(177, 175, 29, 22);
        /// <summary>
        /// Message scroll arrows flank the 92x45 message box at the right end of the bar.
        /// </summary>
        public static readonly RectInt HudMessageScrollUpButton = new RectInt(208, 150, 9, 9);
        public static readonly RectInt HudMessageScrollDownButton = new RectInt(208, 191, 9, 9);
        public static readonly RectInt HudMessageRectangle = new RectInt(220, 151, 92, 45);
        /// <summary>
        /// Water lane of 320x100 starting at row 47, so its bottom meets the HUD bar at row 147.
        /// Its y (47 of 147 world rows) also sets the resting horizon in
        /// WaterPresentationDestination.
        /// </summary>
        public static readonly RectInt WaterViewportRectangle = new RectInt(0, 47, 320, 100);
        /// <summary>
        /// Text lane inside the world view that ComposeHud clears and redraws whenever descriptive
        /// text is supplied.
        /// </summary>
        public static readonly RectInt DescriptiveViewportTextRectangle = new RectInt(22, 91, 276, 52);
        public static readonly RectInt ContinentalWorldMapInformationRectangle = new RectInt(18, 156, 284, 40);
        /// <summary>
        /// Hit regions for the overwrite prompt along the bottom 38 rows: Yes spans x 105 to 209
        /// and No spans x 210 to 319.
        /// </summary>
        public static readonly RectInt SaveOverwriteYesRectangle = new RectInt(105, 162, 105, 38);
        public static readonly RectInt SaveOverwriteNoRectangle = new RectInt(210, 162, 110, 38);
        /// <summary>
        /// Three 18x28 world-map buttons in a row: Search at x 34 to 51, Travel at 53 to 70, Exit
        /// at 72 to 89.
        /// </summary>
        public static readonly RectInt WorldMapTravelButtonRectangle = new RectInt(53, 167, 18, 28);
        public static readonly RectInt WorldMapSearchButtonRectangle = new RectInt(34, 167, 18, 28);
        public static readonly RectInt WorldMapExitButtonRectangle = new RectInt(72, 167, 18, 28);
        /// <summary>
        /// Tab rectangles shared by the automap and the world map, painted by DrawMapTabs.
        /// </summary>
        public static readonly RectInt MapLocalTabRectangle = new RectInt(4, 2, 72, 16);
        public static readonly RectInt MapWorldTabRectangle = new RectInt(80, 2, 78, 16);
        /// <summary>
        /// Automap layout. AutomapMapRectangle has its center at (122, 100); the cell projection in
        /// AutomapCellPixelCenter and TryAutomapPixelToCell is anchored there.
        /// </summary>
        public static readonly RectInt AutomapTitleRectangle = new RectInt(12, 20, 220, 12);
        public static readonly RectInt AutomapMapRectangle = new RectInt(12, 36, 220, 128);
        public static readonly RectInt AutomapNotesRectangle = new RectInt(236, 68, 78, 88);
        public static readonly RectInt AutomapCompassNorthRectangle = new RectInt(270, 18, 18, 18);
        public static readonly RectInt AutomapCompassSouthRectangle = new RectInt(270, 48, 18, 18);
        public static readonly RectInt AutomapCompassWestRectangle = new RectInt(246, 34, 20, 18);
        public static readonly RectInt AutomapCompassEastRectangle = new RectInt(290, 34, 20, 18);
        public static readonly RectInt AutomapCompassCenterRectangle = new RectInt(267, 34, 22, 18);
        public static readonly RectInt AutomapExitRectangle = new RectInt(240, 160, 66, 28);
        /// <summary>
        /// Character-sheet value rectangles are looked up in the fixed field registry on every
        /// access rather than stored.
        /// </summary>
        public static RectInt CharacterDamageValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.DamageBonus);
        public static RectInt CharacterMaxHitsValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.MaximumHealth);
        public static RectInt CharacterSpellPointsValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.SpellPoints);
        public static RectInt CharacterMagicDefenseValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.MagicDefense);
        public static RectInt CharacterToHitValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.ToHit);
        public static RectInt CharacterToDefendValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.ToDefend);
        public static RectInt CharacterHealthHealValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.HealthHeal);
        public static RectInt CharacterHealModifierValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.HealModifier);
        /// <summary>
        /// Maps a logical point to a world-map button. The rectangles do not overlap, so their
        /// order does not matter, and the one-pixel gaps at x 52 and x 71 return None.
        /// </summary>
        public static ArenaSourceWorldMapButtonV01 SourceWorldMapButtonAt(Vector2Int point)
        {
            if (WorldMapTravelButtonRectangle.Contains(point))
            {
                return ArenaSourceWorldMapButtonV01.Travel;
            }

            if (WorldMapSearchButtonRectangle.Contains(point))
            {
                return ArenaSourceWorldMapButtonV01.Search;
            }

            if (WorldMapExitButtonRectangle.Contains(point))
            {
                return ArenaSourceWorldMapButtonV01.Exit;
            }

            return ArenaSourceWorldMapButtonV01.None;
        }
        /// <summary>
        /// Inverse of SourceWorldMapButtonAt. None, or any value not listed, yields a zero
        /// rectangle, which DrawWorldMapButtonOutline skips.
        /// </summary>
        public static RectInt WorldMapButtonRectangle(ArenaSourceWorldMapButtonV01 button)
        {
            return button switch
            {
                ArenaSourceWorldMapButtonV01.Travel => WorldMapTravelButtonRectangle,
                ArenaSourceWorldMapButtonV01.Search => WorldMapSearchButtonRectangle,
                ArenaSourceWorldMapButtonV01.Exit => WorldMapExitButtonRectangle,
                _ => default
            };
        }
        public static RectInt CharacterCharismaValueRectangle => StatFieldRectangle(ArenaStatScreenFieldIdV01.Charisma);

        /// <summary>
        /// Source of named bitmaps, frame sets, head art and outlines for every Compose method.
        /// </summary>
        private readonly ArenaClassicUiResourcesV01 resources;
        /// <summary>
        /// Exactly five 320x100 textures, checked in the constructor. The HUD presenters draw them
        /// directly and never sample them from the canvas.
        /// </summary>
        private readonly Texture2D[] waterFrames;
        /// <summary>
        /// Cleared at the start of ComposeCharacterSheet and filled by DrawStatField, one entry per
        /// drawn field.
        /// </summary>
        private readonly List<ArenaStatScreenDrawTraceV01> lastStatDrawTrace = new List<ArenaStatScreenDrawTraceV01>();
        /// <summary>
        /// Cleared at the start of ComposeInGameCharacterStatus and filled by its local
        /// DrawSheetField.
        /// </summary>
        private readonly List<ArenaInGameCharacterSheetDrawTraceV01> lastInGameCharacterSheetDrawTrace = new List<ArenaInGameCharacterSheetDrawTraceV01>();
        /// <summary>
        /// The whole NEWPOP.IMG file including its 12-byte header. ComposeLootPopup skips the
        /// header by passing a payload offset of 12.
        /// </summary>
        private readonly byte[] lootPopupIndices;
        /// <summary>
        /// Scripted pointer position in logical pixels; it starts at the canvas center.
        /// </summary>
        private Vector2Int virtualPointer = new Vector2Int(160, 100);
        /// <summary>
        /// Frame on which QueueVirtualPrimaryPress ran, or -1. The press counts only while
        /// Time.frameCount still equals this value.
        /// </summary>
        private int virtualPrimaryPressFrame = -1;
        /// <summary>
        /// Frame on which Click last accepted a real or direct press. Later Click calls in the same
        /// frame ignore that same mouse-down.
        /// </summary>
        private int directPressFrame = -1;
        /// <summary>
        /// Lane flags written by ComposeHud. HudViewportProjectionRectangles and
        /// ModernMinimalViewportProjectionRectangles read them to decide which canvas regions get
        /// presented.
        /// </summary>
        private bool waterViewportVisible;
        private bool descriptiveViewportTextVisible;
        private bool restElapsedTextVisible;
        /// <summary>
        /// Routes TryPointer to the scripted position and keeps the hardware cursor hidden in
        /// Present and PresentWorldMap.
        /// </summary>
        private bool virtualPointerActive;
        /// <summary>
        /// Lets one queued scripted press be consumed by only one Click or TryConsumePointerDown.
        /// </summary>
        private bool virtualPrimaryConsumed;
        public ArenaClassicCompositorV01 Compositor { get; }
        public ArenaClassicViewportV01 Viewport => Compositor.Viewport;
        public IReadOnlyList<ArenaStatScreenDrawTraceV01> LastStatDrawTrace => lastStatDrawTrace;
        public IReadOnlyList<ArenaInGameCharacterSheetDrawTraceV01> LastInGameCharacterSheetDrawTrace => lastInGameCharacterSheetDrawTrace;
        public int WaterPresentationFrameCount => waterFrames.Length;
        /// <summary>
        /// Holds -1 unless the last ComposeHud enabled water; in that case it is a checked index
        /// into waterFrames.
        /// </summary>
        public int CurrentWaterPresentationFrame { get; private set; } = -1;
        public Texture2D CurrentWaterPresentationTexture =>
            CurrentWaterPresentationFrame >= 0 && CurrentWaterPresentationFrame < waterFrames.Length
                ? waterFrames[CurrentWaterPresentationFrame]
                : null;
        /// <summary>
        /// Every asset check throws rather than falling back, so a renderer that exists always has
        /// five water frames and a well-formed loot popup.
        /// </summary>
        public ArenaClassicGameStartRendererV01(
            ArenaClassicUiResourcesV01 resources,
            ArenaPresentationAssetCatalogV01 presentationAssets = null)
        {
            this.resources = resources ?? throw new ArgumentNullException(nameof(resources));
            // A null catalog from both the parameter and the loader leaves an empty frame array,
            // which the next check rejects.
            presentationAssets ??= ArenaHydratedMapAssetsV01.LoadPresentationCatalogOrResource();
            waterFrames = presentationAssets?.WaterFrames ?? Array.Empty<Texture2D>();
            // The frame count must be exactly five, and each frame must be non-null and exactly
            // 320x100 (the water lane's size).
            if (waterFrames.Length != 5 ||
                waterFrames.Any(value => value == null || value.width != WaterViewportRectangle.width || value.height != WaterViewportRectangle.height))
            {
                throw new InvalidOperationException("WATERANI.RCI requires five source 320x100 first-person viewport frames.");
            }
            Compositor = new ArenaClassicCompositorV01();
            // The file must be 12 + 200 × 100 = 20012 bytes. Its header must hold four
            // little-endian 16-bit values equal to 56, 10, 200 and 100, the popup's x, y, width
            // and height.
            var popupBytes = ArenaHydratedGameStartAssetsV01.LoadClassicUiBytes("NEWPOP.IMG");
            if (popupBytes is null || popupBytes.Length != 12 + LootPopupRectangle.width * LootPopupRectangle.height ||
                ReadLittleEndianUInt16(popupBytes, 0) != LootPopupRectangle.x || ReadLittleEndianUInt16(popupBytes, 2) != LootPopupRectangle.y ||
                ReadLittleEndianUInt16(popupBytes, 4) != LootPopupRectangle.width || ReadLittleEndianUInt16(popupBytes, 6) != LootPopupRectangle.height)
            {
                throw new InvalidOperationException($"NEWPOP.IMG must retain its exact 12-byte source header and {LootPopupRectangle.width}x{LootPopupRectangle.height} indexed payload.");
            }
            lootPopupIndices = popupBytes;
        }

        /// <summary>
        /// Combines two bytes little-endian: bytes 56 and 0 give 56, and bytes 0 and 1 give 256.
        /// The caller supplies offsets inside the array.
        /// </summary>
        private static int ReadLittleEndianUInt16(byte[] source, int offset)
        {
            return source[offset] | (source[offset + 1] << 8);
        }
        public bool VirtualPointerActive => virtualPointerActive;
        /// <summary>
        /// Clamps to the canvas, so (400, -5) becomes (319, 0). Deactivating drops any pending
        /// scripted press, so turning the pointer back on cannot replay it.
        /// </summary>
        public void SetVirtualPointer(Vector2Int logical, bool active)
        {
            virtualPointer = new Vector2Int(
                Mathf.Clamp(logical.x, 0, 319),
                Mathf.Clamp(logical.y, 0, 199));
            virtualPointerActive = active;
            if (!active)
            {
                virtualPrimaryPressFrame = -1;
                virtualPrimaryConsumed = false;
            }
        }
        /// <summary>
        /// Ignored while the pointer is inactive. A second call overwrites the frame and re-arms a
        /// press that was already consumed.
        /// </summary>
        public void QueueVirtualPrimaryPress()
        {
            if (!virtualPointerActive)
            {
                return;
            }

            virtualPrimaryPressFrame = Time.frameCount;
            virtualPrimaryConsumed = false;
        }
        /// <summary>
        /// The virtual pointer wins whenever it is active. Otherwise the method reads
        /// Event.current.mousePosition, so it must run inside an IMGUI event.
        /// </summary>
        public bool TryPointer(out Vector2Int logical)
        {
            if (virtualPointerActive)
            {
                logical = virtualPointer;
                return true;
            }
            // A replayed world map owns its own presenter; the generic viewport
            // mapping would read its high-resolution surface as source pixels.
            return worldMapPresentationActive
                ? TryWorldMapPresentationPointer(Viewport.ClientRect, Event.current.mousePosition, out logical)
                : Viewport.TryClientToLogical(Event.current.mousePosition, out logical);
        }

        /// <summary>
        /// Returns true at most once per press when a scripted, IMGUI or Input mouse-down lands in
        /// the region this frame. The optional ownership object gets a final veto.
        /// </summary>
        public bool Click(RectInt region, ArenaClassicInputOwnershipV01 ownership = null)
        {
            var eventInput = Event.current;
            // A scripted press counts only on the frame it was queued and only until one caller
            // consumes it.
            bool scripted = virtualPointerActive &&
                !virtualPrimaryConsumed && virtualPrimaryPressFrame == Time.frameCount;
            // The frame check rejects a mouse-down that an earlier Click already accepted in this
            // frame.
            bool realInput = eventInput.type == EventType.MouseDown && eventInput.button == 0 && directPressFrame != Time.frameCount;
            // Some native builds lose the IMGUI mouse-down event when opening
            // the in-game service modal. Keep Input as a bounded recovery path.
            bool directPress = Input.GetMouseButtonDown(0) && directPressFrame != Time.frameCount;
            if (!scripted && !realInput && !directPress)
            {
                return false;
            }

            // Region and pointer tests come before ownership, so a miss never uses up the
            // ownership's pointer-down.
            if (!TryPointer(out var pointer) || !region.Contains(pointer))
            {
                return false;
            }

            if (ownership != null && !ownership.TryConsumePointerDown())
            {
                return false;
            }

            // Marks the scripted press as consumed. Also calls Use() on a real event so other
            // IMGUI controls see it as used.
            if (scripted)
            {
                virtualPrimaryConsumed = true;
            }
            else if (realInput)
            {
                eventInput.Use();
            }
            // Records the frame for both real and direct presses. The Input path reports the same
            // press for the whole frame, and this stops later Click calls from accepting it again.
            if (!scripted)
            {
                directPressFrame = Time.frameCount;
            }

            return true;
        }
        /// <summary>
        /// Consumes a deterministic virtual press for any source-input gesture,
        /// including map panning.  This is deliberately not a gameplay-hit
        /// shortcut; callers still identify their own input target.
        /// </summary>
        public bool TryConsumePointerDown(
            int button,
            ArenaClassicInputOwnershipV01 ownership,
            out Vector2Int logical)
        {
            // Unlike Click, this method tests no region, ignores the Input recovery path and
            // requires a non-null ownership. When the ownership check refuses, logical keeps the
            // pointer already read but the method returns false.
            logical = new Vector2Int(-1, -1);
            var eventInput = Event.current;
            // Scripted presses stand only for button 0; other buttons need a real IMGUI MouseDown
            // with a matching button.
            bool scripted = button == 0 && virtualPointerActive &&
                !virtualPrimaryConsumed && virtualPrimaryPressFrame == Time.frameCount;
            if (!scripted &&
                (eventInput.type != EventType.MouseDown || eventInput.button != button))
            {
                return false;
            }

            if (!TryPointer(out logical) || !ownership.TryConsumePointerDown())
            {
                return false;
            }

            if (scripted)
            {
                virtualPrimaryConsumed = true;
            }
            else
            {
                eventInput.Use();
            }

            return true;
        }

        /// <summary>
        /// The unsigned cast rejects negative slots with the same test as slots of 10 or more. For
        /// example, slot 3 gives (2, 44, 316, 13).
        /// </summary>
        public static RectInt SaveSlotRectangle(int slot)
        {
            if ((uint)slot >= SaveSlotCount)
            {
                throw new ArgumentOutOfRangeException(nameof(slot));
            }

            return new RectInt(2, 2 + SaveSlotStepY * slot, 316, JournalRowsPerPage);
        }

        /// <summary>
        /// Places the 320x100 water frames below the horizon implied by the
        /// active camera pitch and vertical field of view.
        /// </summary>
        public static ArenaViewportRectangleV01 WaterPresentationDestination(
            ArenaGameplayPresentationGeometryV01 presentation,
            float cameraPitchDegrees = 0f,
            float verticalFieldOfViewDegrees = 60f)
        {
            // Both angles must be finite. The field of view must lie strictly between 0 and 179
            // degrees so that the tangent below stays positive and finite.
            if (!float.IsFinite(cameraPitchDegrees))
            {
                throw new ArgumentOutOfRangeException(nameof(cameraPitchDegrees));
            }
            if (!float.IsFinite(verticalFieldOfViewDegrees) ||
                verticalFieldOfViewDegrees <= 0f || verticalFieldOfViewDegrees >= 179f)
            {
                throw new ArgumentOutOfRangeException(nameof(verticalFieldOfViewDegrees));
            }

            // At zero pitch the horizon sits 47/147 ≈ 0.32 of the way down the world rectangle.
            // Pitch shifts it by tan(pitch) / (2 tan(fov/2)). Example: pitch 10° and fov 60° give
            // 0.1763 / 1.1547 ≈ 0.153, so the horizon is ≈ 0.167 and water covers the lower 83% of
            // the world view.
            float normalizedHorizon = WaterViewportRectangle.y / 147f;
            float currentPitch = Mathf.Clamp(cameraPitchDegrees, -89f, 89f) * Mathf.Deg2Rad;
            float currentHalfFov = verticalFieldOfViewDegrees * 0.5f * Mathf.Deg2Rad;
            float pitchOffset = Mathf.Tan(currentPitch) / (2f * Mathf.Tan(currentHalfFov));
            // Clamping keeps the horizon inside the world rectangle. Looking steeply up drives it
            // to 1, which gives zero height, and callers skip heights of 0.01 or less.
            float horizon = Mathf.Clamp01(normalizedHorizon - pitchOffset);
            return new ArenaViewportRectangleV01(
                presentation.WorldRect.X,
                presentation.WorldRect.Y + presentation.WorldRect.Height * horizon,
                presentation.WorldRect.Width,
                presentation.WorldRect.Height * (1f - horizon));
        }
        /// <summary>
        /// Gives the native 68x29 modern status art one shared fractional
        /// multiplier. It remains lower-left and independent of Classic's core scale.
        /// </summary>
        public static ArenaViewportRectangleV01 ModernMinimalStatusDestination(ArenaGameplayPresentationGeometryV01 presentation, float requestedUiScale)
        {
            // The requested scale is clamped to 0.75 to 2.5 and multiplied by the smaller Classic
            // axis scale, never less than 1. Example: scales 4 and 3.6 with a request of 1 give
            // strip 3.6, so the 68x29 cluster becomes 244.8x104.4, placed 14 pixels in from the
            // left and 14 up from the bottom of the client.
            float modernStatusScale = Mathf.Clamp(requestedUiScale, 0.75f, 2.5f);
            float strip = Mathf.Max(1f, Mathf.Min(presentation.ClassicScaleX, presentation.ClassicScaleY)) * modernStatusScale; var cluster = ModernMinimalStatusClusterRectangle;
            const float gutter = 14f;
            return new ArenaViewportRectangleV01(
                gutter * modernStatusScale,
                presentation.ClientHeight - cluster.height * strip - gutter * modernStatusScale,
                cluster.width * strip,
                cluster.height * strip);
        }
        public static ArenaViewportRectangleV01 ModernMinimalCompassDestination(ArenaGameplayPresentationGeometryV01 presentation, float requestedUiScale)
        {
            // Uses the same strip factor as the status cluster, so both grow together. The compass
            // is floored to a whole x, centered horizontally, with a gutter of 10 × scale from the
            // top.
            float modernStatusScale = Mathf.Clamp(requestedUiScale, 0.75f, 2.5f);
            float strip = Mathf.Max(1f, Mathf.Min(presentation.ClassicScaleX, presentation.ClassicScaleY)) * modernStatusScale;
            const float topGutter = 10f;
            var compass = HudCompassRectangle;
            float width = compass.width * strip;
            float height = compass.height * strip;
            return new ArenaViewportRectangleV01(Mathf.Floor((presentation.ClientWidth - width) * 0.5f), topGutter * modernStatusScale, width, height);
        }

        public void ComposeBlack()
        {
            Compositor.Canvas.Clear(Black);
        }

        public void ComposeSource(string sourceName)
        {
            Compositor.Canvas.Clear(Black);
            Compositor.Canvas.Blit(resources.First(sourceName));
        }

        /// <summary>
        /// Frame indices are clamped into range, so -3 shows the first frame and 99 the last. A
        /// source with no frames leaves only the black clear.
        /// </summary>
        public void ComposeFrame(string sourceName, int frame)
        {
            Compositor.Canvas.Clear(Black);
            var frames = resources.Frames(sourceName);
            if (frames.Length > 0)
            {
                Compositor.Canvas.Blit(frames[Math.Clamp(frame, 0, frames.Length - 1)]);
            }
        }
        public void ComposeApplicationStartupDirectIntroV07(Texture2D exactFrame)
        {
            ComposeDirectCinematicTextureV07(exactFrame);
        }

        public void ComposeApplicationStartupStillV07(Texture2D exactStill)
        {
            ComposeDirectCinematicTextureV07(exactStill);
        }
        public void ComposeNewGameStoryDirectScrollV07(Texture2D exactFrame, bool closing)
        {
            ComposeDirectCinematicTextureV07(exactFrame);
        }

        public void ComposeNewGameStoryStillV07(Texture2D exactStill)
        {
            ComposeDirectCinematicTextureV07(exactStill);
        }

        /// <summary>
        /// The title is centered at y 113. The lore is wrapped and centered in a 280x53 box at (14,
        /// 125), both over the source still.
        /// </summary>
        public void ComposeStoryLocationIntro(string sourceName, string title, string loreText)
        {
            ComposeSource(sourceName);
            var font = Compositor.Font("ARENAFNT");
            Compositor.Canvas.DrawCenteredText(font, title, SaveSlotCenterX, 113, SheetChoice, true);
            Compositor.Canvas.DrawWrappedCentered(font, loreText, new RectInt(14, 125, 280, 53), SheetChoice, false);
        }

        /// <summary>
        /// Draws the prison-vision frame as given, with the same subtitle colour as ComposeRia.
        /// </summary>
        public void ComposeGameStartPrisonVisionV07(Texture2D exactFrame, string subtitle)
        {
            ComposeDirectCinematicTextureV07(exactFrame);
            DrawSourceCinematicSubtitle(subtitle, new Color32(105, 174, 207, 255));
        }
        /// <summary>
        /// Shared by every direct cinematic compose. A null texture throws before the canvas is
        /// cleared, so the previous frame stays intact.
        /// </summary>
        private void ComposeDirectCinematicTextureV07(Texture2D exactTexture)
        {
            if (exactTexture == null)
            {
                throw new ArgumentNullException(nameof(exactTexture));
            }
            Compositor.Canvas.Clear(Black);
            Compositor.Canvas.BlitDynamic(exactTexture);
        }

        public void ComposeMainMenu()
        {
            ComposeSource("MENU");
        }

        /// <summary>
        /// Draws at most ten labels, fewer if fewer are given. The selected slot uses SheetChoice.
        /// Each label is clipped 3 pixels inside its slot and placed so that its vertical center is
        /// at 8 + 14 × slot.
        /// </summary>
        public void ComposeLoadMenu(IReadOnlyList<string> slotLabels, int selectedSlot)
        {
            ComposeSource("LOADSAVE");
            var font = Compositor.Font("ARENAFNT");
            for (int i = 0; i < Math.Min(SaveSlotCount, slotLabels.Count); i++)
            {
                var color = i == selectedSlot ? SheetChoice : SheetText;
                var centerY = SaveSlotFirstCenterY + i * SaveSlotStepY;
                var slotBounds = SaveSlotRectangle(i);
                DrawClippedText(
                    font,
                    slotLabels[i],
                    new RectInt(
                        slotBounds.x + 3,
                        centerY - font.Height / 2,
                        slotBounds.width - 6,
                        font.Height),
                    color,
                    true);
            }
            Compositor.Canvas.DrawText(font, "Load", 225, 178, SheetChoice, true);
            Compositor.Canvas.DrawText(font, "Cancel", 268, 178, SheetChoice, true);
        }

        /// <summary>
        /// Wraps plain strings as SheetText lines with no right-hand text and forwards them to the
        /// line-based overload.
        /// </summary>
        public void ComposeInventory(
            IReadOnlyList<string> itemLines,
            int selectedRow,
            string mode,
            string selectedDetail = "",
            ArenaPaperDollCompositionV01 paperDoll = null,
            int? playerLevel = null,
            uint? gold = null)
        {
            ComposeInventory(
                itemLines.Select(line => new ArenaClassicInventoryLineV02(line, SheetText, "")).ToArray(),
                selectedRow,
                mode,
                selectedDetail,
                paperDoll,
                playerLevel,
                gold);
        }

        public void ComposeInventory(
            IReadOnlyList<ArenaClassicInventoryLineV02> itemLines,
            int selectedRow,
            string mode,
            string selectedDetail = "",
            ArenaPaperDollCompositionV01 paperDoll = null,
            int? playerLevel = null,
            uint? gold = null)
        {
            // With a paper doll, the EQUIP frame is blitted over the composed doll, so the doll
            // shows only where EQUIP leaves pixels unpainted.
            if (paperDoll == null)
            {
                ComposeSource("EQUIP");
            }
            else
            {
                ComposePaperDoll(paperDoll);
                Compositor.Canvas.Blit(resources.First("EQUIP"));
            }
            var font = Compositor.Font("ARENAFNT");
            if (playerLevel is int level)
            {
                DrawClippedText(font, level.ToString(), new RectInt(133, 23, 29, 9), SheetChoice, true);
            }
            if (gold is uint carried)
            {
                DrawClippedText(font, "Gold " + carried, new RectInt(10, 23, 88, 9), SheetChoice, true);
            }
            // The empty-list message depends on mode ("SPELLBOOK", "CONTAINER" or anything else).
            // The method returns before any row or detail is drawn.
            if (itemLines.Count == 0)
            {
                Compositor.Canvas.DrawCenteredText(font, mode == "SPELLBOOK" ? "No spells known" : mode == "CONTAINER" ? "Nothing here" : "Nothing carried", 85, 76, SheetText, true);
                return;
            }
            // Keeps the selection in the fourth visible row when possible. Example: with 20 items,
            // selecting 10 gives first 7 (rows 7 to 13), and selecting 18 gives first 13, the last
            // full page.
            int first = Math.Clamp(selectedRow - 3, 0, Math.Max(0, itemLines.Count - InventoryVisibleRows));
            for (int row = 0; row < InventoryVisibleRows && first + row < itemLines.Count; row++)
            {
                int item = first + row;
                if (item == selectedRow)
                {
                    DrawClippedText(font, ">", new RectInt(4, 56 + row * 10, 6, 9), SheetChoice, true);
                }

                // A non-blank right-hand text narrows the main column from 150 to 112 pixels and
                // right-aligns the extra text in x 123 to 159.
                bool rightText = !string.IsNullOrWhiteSpace(itemLines[item].RightText);
                DrawClippedText(
                    font,
                    itemLines[item].Text,
                    new RectInt(10, 56 + row * 10, rightText ? 112 : 150, 9),
                    itemLines[item].Color,
                    true);
                if (rightText)
                {
                    DrawRightAligned(font, itemLines[item].RightText, new RectInt(123, 56 + row * 10, 37, 9), itemLines[item].Color, true);
                }
            }
            // With a blank detail, itemLines[selectedRow] is read directly, so selectedRow must
            // then be a valid index.
            var detail = string.IsNullOrWhiteSpace(selectedDetail)
                ? itemLines[selectedRow].Text
                : selectedDetail;
            DrawClippedText(font, detail, new RectInt(10, 148, 150, 9), SheetText, true);
        }

        /// <summary>Returns the source loot scroller's first visible row.</summary>
        public static int LootFirstVisibleRow(int selectedRow, int itemCount)
        {
            // Same windowing as the inventory, but the selection is clamped first. Example: 10
            // items with selection 12 clamp to 9, and 9 - 3 = 6 is capped at 10 - 7 = 3.
            if (itemCount <= 0)
            {
                return 0;
            }

            return Math.Clamp(Math.Clamp(selectedRow, 0, itemCount - 1) - 3, 0, Math.Max(0, itemCount - LootVisibleRows));
        }

        public void ComposeLootPopup(
            IReadOnlyList<ArenaClassicInventoryLineV02> itemLines,
            int selectedRow)
        {
            if (itemLines == null)
            {
                throw new ArgumentNullException(nameof(itemLines));
            }
            // Clears to transparent so that only the popup covers the scene. The indexed payload
            // is drawn from byte 12 onward, past the header the constructor checked.
            Compositor.Canvas.Clear(Transparent);
            Compositor.DrawDefaultPaletteIndexed(lootPopupIndices, LootPopupRectangle.width, LootPopupRectangle.height, 12, LootPopupRectangle.x, LootPopupRectangle.y, LootPopupRectangle, climateAdjusted: false);
            var font = Compositor.Font(DescriptiveViewportTextFontId);
            if (itemLines.Count == 0)
            {
                Compositor.Canvas.DrawCenteredText(font, "Nothing here", LootListRectangle.x + LootListRectangle.width / 2, 58, LootText, drawShadow: true);
                return;
            }
            // An out-of-range selection is clamped before windowing, so the marker always lands on
            // a real row.
            int selected = Math.Clamp(selectedRow, 0, itemLines.Count - 1);
            int first = LootFirstVisibleRow(selected, itemLines.Count);
            for (int row = 0; row < LootVisibleRows && first + row < itemLines.Count; row++)
            {
                int item = first + row;
                int y = LootListRectangle.y + row * LootRowHeight;
                if (item == selected)
                {
                    // The ">" marker sits in the 7 pixels just left of the list column, at x 78 to
                    // 84.
                    DrawClippedText(font, ">", new RectInt(78, y, 7, font.Height), LootText, true);
                }
                DrawClippedText(font, itemLines[item].Text, new RectInt(LootListRectangle.x, y, LootListRectangle.width, font.Height), itemLines[item].Color, true);
            }
        }
        /// <summary>
        /// A service inventory is the "SERVICE" mode of ComposeInventory without a paper doll, with
        /// the available gold shown in the gold slot.
        /// </summary>
        public void ComposeServiceInventory(
            IReadOnlyList<ArenaClassicInventoryLineV02> itemLines,
            int selectedRow,
            string selectedDetail,
            uint availableGold,
            int? playerLevel = null)
        {
            ComposeInventory(
                itemLines,
                selectedRow,
                "SERVICE",
                selectedDetail,
                playerLevel: playerLevel,
                gold: availableGold);
        }

        /// <summary>
        /// ComposeServiceMenu clears to transparent first; OverlayServiceMenu draws over whatever
        /// the canvas already holds. Both require a title and at least one choice.
        /// </summary>
        public void ComposeServiceMenu(
            string title,
            IReadOnlyList<string> choices,
            int selectedChoice,
            float openProgress = 1f)
        {
            if (string.IsNullOrWhiteSpace(title) || choices == null || choices.Count == 0)
            {
                throw new ArgumentException("A source service menu requires a title and choices.");
            }

            Compositor.Canvas.Clear(Transparent);
            DrawSourceDialogueMenu(title, choices, selectedChoice, true, openProgress);
        }

        public void OverlayServiceMenu(
            string title,
            IReadOnlyList<string> choices,
            int selectedChoice,
            float openProgress = 1f)
        {
            if (string.IsNullOrWhiteSpace(title) || choices == null || choices.Count == 0)
            {
                throw new ArgumentException("A source service menu requires a title and choices.");
            }

            DrawSourceDialogueMenu(title, choices, selectedChoice, true, openProgress);
        }

        /// <summary>
        /// Row 0 is the title, so choice index i occupies row i + 1. Index 0 starts 24 pixels below
        /// the top of the menu.
        /// </summary>
        public RectInt ServiceMenuChoiceRectangle(string title, IReadOnlyList<string> choices, int index)
        {
            var bounds = SourceDialogueMenuBounds(title, choices, true);
            return new RectInt(bounds.x, bounds.y + (index + 1) * DialogueMenuRowHeight,
                bounds.width, DialogueMenuRowHeight);
        }

        /// <summary>
        /// Shows the entered offer followed by an underscore as a caret, or just "_" when nothing
        /// has been typed.
        /// </summary>
        public void OverlayServiceCounterOffer(string sourcePrompt, string enteredOffer)
        {
            if (string.IsNullOrWhiteSpace(sourcePrompt))
            {
                throw new ArgumentException("Source counter-offer prompt is required.", nameof(sourcePrompt));
            }
            var font = Compositor.Font("ARENAFNT");
            var modal = ServicePurchaseConfirmationRectangle;
            DrawSourceDarkPattern(modal);
            Compositor.Canvas.DrawCenteredText(font, sourcePrompt, modal.x + modal.width / 2, modal.y + 17, SheetChoice, true);
            Compositor.Canvas.DrawCenteredText(
                font,
                string.IsNullOrEmpty(enteredOffer) ? "_" : enteredOffer + "_",
                modal.x + modal.width / 2,
                modal.y + 42,
                SheetText,
                true);
        }

        public void OverlayServicePurchaseConfirmation(string sourcePrompt, bool acceptSelected)
        {
            if (string.IsNullOrWhiteSpace(sourcePrompt))
            {
                throw new ArgumentException("Source purchase prompt is required.", nameof(sourcePrompt));
            }
            var font = Compositor.Font("ARENAFNT");
            var modal = ServicePurchaseConfirmationRectangle;
            DrawSourceDarkPattern(modal);
            // Carriage returns become line breaks and trailing breaks are removed, so the wrapped
            // prompt does not end in blank lines.
            var prompt = sourcePrompt.Replace('\r', '\n').TrimEnd('\n');
            Compositor.Canvas.DrawWrappedCentered(font, prompt, new RectInt(modal.x + 8, modal.y + 8, modal.width - 16, 38), SheetChoice, true);
            DrawServicePurchaseChoice(ServicePurchaseYesRectangle, "Yes", acceptSelected, font);
            DrawServicePurchaseChoice(ServicePurchaseNoRectangle, "No", !acceptSelected, font);
        }

        /// <summary>
        /// The selected choice is drawn in SheetChoice and the other in SheetText; text is centered
        /// vertically within the 20-pixel button.
        /// </summary>
        private void DrawServicePurchaseChoice(RectInt rectangle, string text, bool selected, ArenaClassicBitmapFontV01 font)
        {
            DrawSourceDarkPattern(rectangle);
            Compositor.Canvas.DrawCenteredText(
                font, text, rectangle.x + rectangle.width / 2, rectangle.y + (rectangle.height - font.Height) / 2, selected ? SheetChoice : SheetText, true);
        }

        /// <summary>
        /// Rebuilds the whole HUD canvas: black clear, P1 bar, optional steal tint, status and head
        /// portrait, name, meters, compass, messages, tooltip, then the world-area lanes. The flags
        /// it sets decide what PresentHud samples afterwards, so it must run before each present.
        /// </summary>
        public void ComposeHud(
            string playerName,
            bool female,
            int raceId,
            int portraitIndex,
            int health,
            int maximumHealth,
            int fatigueStored,
            int maximumFatigueStored,
            int magicka,
            int maximumMagicka,
            int facingHeading,
            IReadOnlyList<string> messages,
            string tooltip,
            int messageScrollOffset = 0,
            bool stealModeActive = false,
            string descriptiveViewportText = "",
            string restElapsedText = "",
            bool waterPresentationActive = false,
            int waterPresentationFrame = 0,
            ArenaGameplayStatusProjectionV02 gameplayStatus = null)
        {
            Compositor.Canvas.Clear(Black);
            // Invalid water frames throw here, so PresentHud can index waterFrames without
            // checking again.
            waterViewportVisible = waterPresentationActive;
            CurrentWaterPresentationFrame = -1;
            if (waterViewportVisible)
            {
                if (waterPresentationFrame < 0 || waterPresentationFrame >= waterFrames.Length)
                {
                    throw new ArgumentOutOfRangeException(nameof(waterPresentationFrame));
                }
                CurrentWaterPresentationFrame = waterPresentationFrame;
            }
            // The P1 bar is drawn at canvas row 147, the top of HudFrameRectangle.
            var frame = resources.First("P1");
            Compositor.Canvas.Blit(frame, 0, 147);
            if (stealModeActive)
            {
                // The output rectangle is the steal button moved into P1's own coordinates (its y
                // minus 147), while the button's canvas position is passed separately.
                var stealOutput = new RectInt(
                    HudStealButton.x, HudStealButton.y - 147, HudStealButton.width, HudStealButton.height);
                Compositor.Canvas.BlitHudTileWithStaticBackground(
                    frame, stealOutput, HudStealButton.x, HudStealButton.y,
                    Compositor.DefaultPaletteColor(HudStealActiveGoldPaletteIndex));
            }
            // The status frame goes under the head: portrait art drawn afterwards at the same
            // origin covers it wherever the head has pixels.
            var status = resources.Frames("STATUS");
            if (status.Length > 0)
            {
                int statusFrame = Math.Clamp(SourceStatusFrame(
                    health, maximumHealth, gameplayStatus), 0, status.Length - 1);
                Compositor.Canvas.Blit(status[statusFrame], HudPortraitRectangle.x, HudPortraitRectangle.y);
            }
            Compositor.Canvas.Blit(resources.HeadFrame(female, raceId, portraitIndex), HudPortraitRectangle.x, HudPortraitRectangle.y);
            var font = Compositor.Font("CHARFNT");
            DrawClippedText(font, playerName, new RectInt(17, 154, 65, 8), SheetChoice, true);
            // Validates the vital channel registry on every HUD compose, before any meter is
            // drawn.
            ArenaVitalChannelRegistryV03.Validate();

            // Fatigue, health and magicka fill their 4x26 slots with three fixed default-palette
            // colours.
            DrawMeter(HudFatigueRectangle, fatigueStored, maximumFatigueStored, Compositor.DefaultPaletteColor(26));
            DrawMeter(HudHealthRectangle, health, maximumHealth, Compositor.DefaultPaletteColor(159));
            DrawMeter(HudMagickaRectangle, magicka, maximumMagicka, Compositor.DefaultPaletteColor(223));

            Compositor.DrawHudCompass(facingHeading);
            var messageFont = Compositor.Font(DescriptiveViewportTextFontId);
            // The history is chosen to fit the message box, then wrapped into it.
            string visibleMessage = SelectHudMessageHistory(messages, messageScrollOffset);
            if (visibleMessage.Length > 0)
            {
                Compositor.Canvas.DrawWrapped(messageFont, visibleMessage, HudMessageRectangle, SheetText, true);
            }
            // The tooltip line at y 190 to 197 overlaps the bottom rows of the message box and is
            // drawn after it, so it wins there.
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                DrawClippedText(messageFont, tooltip, new RectInt(220, 190, 92, 8), SheetChoice, true);
            }
            // Whitespace-only text counts as none: the lane is not cleared, and PresentHud does
            // not sample it.
            descriptiveViewportTextVisible = !string.IsNullOrWhiteSpace(descriptiveViewportText);
            if (descriptiveViewportTextVisible)
            {
                // Reset only the 276x52 text footprint, never the lower bar.
                Compositor.Canvas.FillRect(
                    DescriptiveViewportTextRectangle, new Color32(0, 0, 0, 0));
                Compositor.Canvas.DrawWrappedCentered(
                    Compositor.Font(DescriptiveViewportTextFontId),
                    descriptiveViewportText,
                    DescriptiveViewportTextRectangle,
                    Compositor.DefaultPaletteColor(DescriptiveViewportTextPaletteIndex),
                    true);
            }
            // The rest text is measured and centered inside the 320x12 lane at the top of the
            // world view.
            restElapsedTextVisible = !string.IsNullOrWhiteSpace(restElapsedText);
            if (restElapsedTextVisible)
            {
                // Clear the text footprint before drawing the elapsed rest time.
                Compositor.Canvas.FillRect(RestElapsedTextRectangle, Transparent);
                DrawCenteredInRectangle(
                    Compositor.Font(RestElapsedTextFontId),
                    restElapsedText,
                    RestElapsedTextRectangle,
                    Compositor.DefaultPaletteColor(RestElapsedTextPaletteIndex),
                    true);
            }
        }

        /// <summary>
        /// Chooses the STATUS portrait frame from intoxication, poison,
        /// disease and critically low health, in rising precedence.
        /// </summary>
        public static int SourceStatusFrame(
            int health,
            int maximumHealth,
            ArenaGameplayStatusProjectionV02 gameplayStatus)
        {
            // Later tests override earlier ones, so the precedence runs intoxication (4), cause 0
            // (1), cause 1 (2), low health (3). Low health means health ≤ max/10 in integer
            // division: max 95 gives limit 9, so health 9 gives 3. With max 0 the health test is
            // skipped.
            int frame = gameplayStatus?.Intoxicated == true ? 4 : 0;
            if (HasCause(gameplayStatus, 0)) frame = 1;
            if (HasCause(gameplayStatus, 1)) frame = 2;
            if (maximumHealth > 0 && health <= maximumHealth / 10)
            {
                frame = 3;
            }
            return frame;
        }

        /// <summary>
        /// A null status has no causes; otherwise the method scans CauseSubtypes for an exact
        /// match.
        /// </summary>
        private static bool HasCause(
            ArenaGameplayStatusProjectionV02 status, byte subtype)
        {
            if (status == null) return false;
            foreach (var value in status.CauseSubtypes)
            {
                if (value == subtype) return true;
            }
            return false;
        }

        /// <summary>
        /// The modal hugs the text with a 6-pixel margin on each side and is centered on (160, 73).
        /// Example: two lines, the widest 100 pixels, font height 8 and line height 9 give content
        /// 100x17 and a modal of 112x29 at (104, 59); lines start at y 65 and 74.
        /// </summary>
        public RectInt ComposeStatusPopUp(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Source status pop-up text is required.", nameof(text));
            }
            var lines = text.Replace("\r", string.Empty).Split('\n');
            var font = Compositor.Font("ARENAFNT");
            int contentWidth = lines.Max(font.Measure);
            int contentHeight = font.Height + (lines.Length - 1) * font.LineHeight;
            var modal = new RectInt(
                StatusPopUpCenter.x - (contentWidth + 12) / 2,
                StatusPopUpCenter.y - (contentHeight + 12) / 2,
                contentWidth + 12,
                contentHeight + 12);
            Compositor.Canvas.Clear(Transparent);
            DrawSourceDarkPattern(modal);
            int y = modal.y + 6;
            foreach (var line in lines)
            {
                Compositor.Canvas.DrawCenteredText(font, line, StatusPopUpCenter.x, y, StatusPopUpText, true);
                y += font.LineHeight;
            }
            return modal;
        }

        /// <summary>
        /// Works back from the newest message until the box is full. Rows = (45 - font height) /
        /// line height + 1, so a 7-pixel font with 8-pixel lines gives 5 rows.
        /// </summary>
        public string SelectHudMessageHistory(
            IReadOnlyList<string> messages,
            int scrollOffset = 0)
        {
            if (messages == null || messages.Count == 0)
            {
                return string.Empty;
            }
            var font = Compositor.Font(DescriptiveViewportTextFontId);
            int rows = Math.Max(
                1,
                (HudMessageRectangle.height - font.Height) / Math.Max(1, font.LineHeight) + 1);
            // Scrolling hides the newest messages. Offset 2 on 10 messages makes index 7 the
            // newest shown, and an offset larger than the count still shows at least message 0.
            int newest = Math.Clamp(messages.Count - Math.Max(0, scrollOffset), 1, messages.Count);
            // `newest` is an exclusive bound; index back from its last message.
            int first = newest - 1;
            int usedRows = 0;
            for (int message = newest - 1; message >= 0; message--)
            {
                int messageRows = Math.Max(1, Compositor.Canvas.WrappedLineCount(
                    font, messages[message] ?? string.Empty, HudMessageRectangle.width));
                // The first message examined is always kept, even if it alone wraps past the box.
                // Later ones are dropped once they would overflow. Example with 5 rows and 2 rows
                // per message: the newest two fit (4 rows) and the third is cut.
                if (usedRows > 0 && usedRows + messageRows > rows)
                {
                    break;
                }
                first = message;
                usedRows += messageRows;
                if (usedRows >= rows)
                {
                    break;
                }
            }
            // The chosen range is joined oldest first, so the newest message ends up at the bottom
            // of the box.
            return string.Join("\n", messages.Skip(first).Take(newest - first));
        }

        /// <summary>Reports only lower-HUD coordinates, not the 320x147 world.</summary>
        public bool TryGameplayHudPointer(
            ArenaGameplayPresentationGeometryV01 presentation,
            out Vector2Int logical)
        {
            // Rejects points above row 147, so clicks in the world view never become HUD
            // coordinates. Accepted points are floored and clamped to the canvas.
            if (!presentation.TryClientToClassicLogical(
                    Event.current.mousePosition.x, Event.current.mousePosition.y, out var logicalFloat) ||
                logicalFloat.Y < HudFrameRectangle.y)
            {
                logical = new Vector2Int(-1, -1);
                return false;
            }

            logical = new Vector2Int(
                Mathf.Clamp(Mathf.FloorToInt(logicalFloat.X), 0, 319),
                Mathf.Clamp(Mathf.FloorToInt(logicalFloat.Y), 0, 199));
            return true;
        }

        /// <summary>
        /// Before presenting, ComposeHud must have run this frame. The cursor is drawn into the
        /// canvas first, so it shows only where the canvas is sampled (bar, compass and lanes).
        /// </summary>
        public void PresentHud(
            bool cursorVisible,
            ArenaGameplayPresentationGeometryV01 presentation,
            Texture2D classicDirectionalCursor,
            int classicDirectionalCursorFrame,
            float waterCameraPitchDegrees = 0f,
            float waterVerticalFieldOfViewDegrees = 60f)
        {
            if (cursorVisible && TryGameplayHudPointer(presentation, out var pointer))
            {
                Compositor.DrawCursorAt(pointer);
            }

            Compositor.Canvas.Apply();
            // Black under the whole Classic HUD rectangle, so areas the bar texture leaves
            // uncovered are not see-through.
            GUI.DrawTexture(ToRect(presentation.ClassicHudRect), Texture2D.blackTexture);
            // Logical rows 147 to 199 are the bottom 53 of the canvas texture's 200 rows, because
            // texture v runs upward. Hence v from 0 to 53/200.
            GUI.DrawTextureWithTexCoords(
                ToRect(presentation.ClassicLogicalRect(0, HudFrameRectangle.y, HudFrameRectangle.width, HudFrameRectangle.height)),
                Compositor.Canvas.Frame,
                new Rect(
                    0,
                    0,
                    1f,
                    (float)HudFrameRectangle.height / 200f));
            // The compass is placed through WorldLogicalRect, the world-view mapping, not the
            // bar's ClassicLogicalRect. Its v starts at (200 - 17)/200 = 0.915.
            GUI.DrawTextureWithTexCoords(
                ToRect(presentation.WorldLogicalRect(
                    HudCompassRectangle.x, HudCompassRectangle.y,
                    HudCompassRectangle.width, HudCompassRectangle.height)),
                Compositor.Canvas.Frame,
                new Rect(
                    HudCompassRectangle.x / 320f,
                    (200f - HudCompassRectangle.yMax) / 200f,
                    HudCompassRectangle.width / 320f,
                    HudCompassRectangle.height / 200f));
            foreach (var rectangle in HudViewportProjectionRectangles())
            {
                // The water frames are drawn from their own 320x100 textures,
                // never resampled from the logical canvas.
                if (rectangle.Equals(WaterViewportRectangle))
                {
                    // Only reachable when waterViewportVisible is set, which also means ComposeHud
                    // stored a valid CurrentWaterPresentationFrame.
                    var waterDestination = WaterPresentationDestination(
                        presentation, waterCameraPitchDegrees, waterVerticalFieldOfViewDegrees);
                    if (waterDestination.Height > 0.01f)
                    {
                        GUI.DrawTexture(
                            ToRect(waterDestination),
                            waterFrames[CurrentWaterPresentationFrame],
                            ScaleMode.StretchToFill,
                            alphaBlend: true);
                    }
                    continue;
                }

                // Each text lane is cut out of the canvas with its own flipped UV. Example: the
                // rest lane (rows 18 to 29) uses v from 0.85 to 0.91.
                GUI.DrawTextureWithTexCoords(
                    ToRect(presentation.WorldLogicalRect(rectangle.x, rectangle.y, rectangle.width, rectangle.height)),
                    Compositor.Canvas.Frame,
                    new Rect(
                        rectangle.x / 320f,
                        (200f - rectangle.yMax) / 200f,
                        rectangle.width / 320f,
                        rectangle.height / 200f));
            }
            // A negative frame or a null texture turns the directional cursor off. Its source
            // rectangle is converted to UV with the same 320x200 flip as the canvas.
            if (classicDirectionalCursor != null && classicDirectionalCursorFrame >= 0)
            {
                var cursorFrame = ArenaClassicCursorPresentationRuntimeV01.RequireFrame(
                    classicDirectionalCursorFrame);
                var cursorPosition = Event.current.mousePosition;
                var cursorDestination = ArenaClassicCursorPresentationRuntimeV01.ResolveDestination(
                    presentation,
                    classicDirectionalCursorFrame,
                    cursorPosition.x,
                    cursorPosition.y);
                var sourceUv = new Rect(
                    cursorFrame.SourceX / 320f,
                    (200 - cursorFrame.SourceY - cursorFrame.SourceHeight) / 200f,
                    cursorFrame.SourceWidth / 320f,
                    cursorFrame.SourceHeight / 200f);
                GUI.DrawTextureWithTexCoords(
                    ToRect(cursorDestination),
                    classicDirectionalCursor,
                    sourceUv,
                    alphaBlend: true);
            }
            // The hardware cursor is hidden during gameplay HUD presentation, whether or not a
            // directional cursor was drawn.
            Cursor.visible = false;
        }

        /// <summary>
        /// Draws the water frames, viewport text lanes, compass and status
        /// cluster as overlays over the full-window world view.
        /// </summary>
        public void PresentModernMinimalHud(
            ArenaGameplayPresentationGeometryV01 presentation,
            float requestedUiScale,
            float waterCameraPitchDegrees = 0f,
            float waterVerticalFieldOfViewDegrees = 60f)
        {
            // Draws no HUD bar. Only the water, the flagged text lanes, the compass and the status
            // cluster are overlaid on the world, and the last two are alpha-blended at Modern
            // Minimal destinations.
            Compositor.Canvas.Apply();
            if (waterViewportVisible)
            {
                var waterDestination = WaterPresentationDestination(
                    presentation, waterCameraPitchDegrees, waterVerticalFieldOfViewDegrees);
                if (waterDestination.Height > 0.01f)
                {
                    GUI.DrawTexture(
                        ToRect(waterDestination),
                        waterFrames[CurrentWaterPresentationFrame],
                        ScaleMode.StretchToFill,
                        alphaBlend: true);
                }
            }
            foreach (var rectangle in ModernMinimalViewportProjectionRectangles())
            {
                GUI.DrawTextureWithTexCoords(ToRect(presentation.WorldLogicalRect(
                    rectangle.x, rectangle.y, rectangle.width, rectangle.height)),
                    Compositor.Canvas.Frame,
                    new Rect(rectangle.x / 320f,
                             (200f - rectangle.yMax) / 200f,
                             rectangle.width / 320f,
                             rectangle.height / 200f));
            }
            var compass = HudCompassRectangle;
            GUI.DrawTextureWithTexCoords(
                ToRect(ModernMinimalCompassDestination(presentation, requestedUiScale)),
                Compositor.Canvas.Frame,
                new Rect(compass.x / 320f,
                         (200f - compass.yMax) / 200f,
                         compass.width / 320f,
                         compass.height / 200f),
                alphaBlend: true);
            var fixedStatusCluster = ModernMinimalStatusClusterRectangle;
            GUI.DrawTextureWithTexCoords(
                ToRect(ModernMinimalStatusDestination(presentation, requestedUiScale)),
                Compositor.Canvas.Frame,
                new Rect(
                    fixedStatusCluster.x / 320f,
                    (200f - fixedStatusCluster.yMax) / 200f,
                    fixedStatusCluster.width / 320f,
                    fixedStatusCluster.height / 200f),
                alphaBlend: true);
            Cursor.visible = false;
        }

        /// <summary>Presents the 320x200 cinematic surface unchanged.</summary>
        public void PresentCinematic()
        {
            Compositor.Canvas.Apply();
            // The cinematic geometry is rebuilt from the current screen size on every call. The
            // full-screen black fill hides whatever lies outside its client rectangle.
            var presentation = new ArenaCinematicPresentationGeometryV01(Screen.width, Screen.height);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture, ScaleMode.StretchToFill, false);
            GUI.DrawTexture(ToRect(presentation.ClientRect), Compositor.Canvas.Frame, ScaleMode.StretchToFill, false);
            Cursor.visible = false;
        }

        private static Rect ToRect(ArenaViewportRectangleV01 rectangle)
        {
            return new Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
        }

        /// <summary>
        /// Lists exactly the lanes painted above the native HUD. Water is an
        /// original 320x100 source; the two TEENYFNT HUD lanes are 276x52 and
        /// 320x12 source projections.
        /// </summary>
        public IReadOnlyList<RectInt> HudViewportProjectionRectangles()
        {
            // Water is listed first, and PresentHud recognises it by equality with
            // WaterViewportRectangle to draw the water texture instead of a canvas slice.
            var rectangles = new List<RectInt>(3);
            if (waterViewportVisible) rectangles.Add(WaterViewportRectangle);
            if (descriptiveViewportTextVisible) rectangles.Add(DescriptiveViewportTextRectangle);
            if (restElapsedTextVisible) rectangles.Add(RestElapsedTextRectangle);
            return rectangles;
        }

        /// <summary>The viewport text lanes retain source size in Modern Minimal.</summary>
        public IReadOnlyList<RectInt> ModernMinimalViewportProjectionRectangles()
        {
            // Water is not listed, because PresentModernMinimalHud draws it separately before the
            // lanes.
            var rangles = new List<RectInt>(2);
            if (descriptiveViewportTextVisible) rangles.Add(DescriptiveViewportTextRectangle);
            if (restElapsedTextVisible) rangles.Add(RestElapsedTextRectangle);
            return rangles;
        }

        /// <summary>
        /// The first matching rectangle wins. The buttons form a 4x2 grid of 29x22 cells starting
        /// at x 88, plus the portrait and the two message arrows, and any other point returns None.
        /// </summary>
        public static ArenaClassicHudActionV01 HudActionAt(Vector2Int point)
        {
            if (HudCharacterButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Character;
            }

            if (HudWeaponButton.Contains(point))
            {
                return ArenaClassicHudActionV01.ReadySheath;
            }

            if (HudAutomapButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Automap;
            }

            if (HudStealButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Steal;
            }

            if (HudStatusButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Status;
            }

            if (HudSpellbookButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Spellbook;
            }

            if (HudJournalButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Journal;
            }

            if (HudInventoryButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Inventory;
            }

            if (HudRestButton.Contains(point))
            {
                return ArenaClassicHudActionV01.Rest;
            }

            if (HudMessageScrollUpButton.Contains(point))
            {
                return ArenaClassicHudActionV01.MessageScrollUp;
            }

            if (HudMessageScrollDownButton.Contains(point))
            {
                return ArenaClassicHudActionV01.MessageScrollDown;
            }

            return ArenaClassicHudActionV01.None;
        }

        /// <summary>Returns zero for camping a while, one for resting until healed, or -1.</summary>
        public static int RestCampOptionAt(Vector2Int point)
        {
            if (RestCampForAWhileRectangle.Contains(point))
            {
                return 0;
            }

            if (RestUntilFullyHealedRectangle.Contains(point))
            {
                return 1;
            }

            return -1;
        }

        /// <summary>
        /// Builds logbook pages from journal entry lines. This is presentation only.
        /// </summary>
        public IReadOnlyList<ArenaSourceJournalPageV01> SourceJournalPages(
            IReadOnlyList<string> entryLines)
        {
            // Flattens entries into wrapped display lines, then cuts them into 13-line pages. A
            // null list throws; a null entry counts as empty text.
            if (entryLines == null)
            {
                throw new ArgumentNullException(nameof(entryLines));
            }
            var font = Compositor.Font("ARENAFNT");
            var output = new List<ArenaSourceJournalLineV01>();
            foreach (var rawEntry in entryLines)
            {
                var entry = rawEntry ?? string.Empty;
                // A trailing " *" is removed before any other '*' becomes a line break, so it
                // never leaves a stray blank line.
                bool autoFinished = entry.EndsWith(" *", StringComparison.Ordinal);
                if (autoFinished)
                {
                    entry = entry[..^2];
                }
                // '*' marks a line break inside an entry.
                entry = entry.Replace("\r", string.Empty).Replace('*', '\n');
                var wrapped = Compositor.Canvas.WrappedLines(
                    font, entry, JournalTextRectangle.width);
                foreach (var sourceLine in wrapped)
                {
                    // An '&' within the first three characters marks a special line: it is dropped
                    // along with anything before it, so "  &Note" becomes "Note". An '&' at index
                    // 3 or later stays as ordinary text.
                    var markerIndex = -1;
                    for (int i = 0; i < Math.Min(3, sourceLine.Length); i++)
                    {
                        if (sourceLine[i] == '&')
                        {
                            markerIndex = i;
                            break;
                        }
                    }
                    output.Add(new ArenaSourceJournalLineV01(
                        markerIndex < 0 ? sourceLine : sourceLine[(markerIndex + 1)..],
                        markerIndex >= 0));
                }
            }
            var pages = new List<ArenaSourceJournalPageV01>();
            // Example: 30 lines give pages of 13, 13 and 4. HasMore is true, true and false. No
            // lines at all give no pages.
            for (int first = 0; first < output.Count;
                first += JournalRowsPerPage)
            {
                var lines = output.Skip(first).Take(JournalRowsPerPage).ToArray();
                pages.Add(new ArenaSourceJournalPageV01(
                    lines, first + lines.Length < output.Count));
            }
            return pages;
        }

        public void ComposeJournal(
            IReadOnlyList<string> entryLines,
            int pageIndex = 0)
        {
            // Pages are rebuilt on every call, and an out-of-range index is clamped to the first
            // or last page.
            ComposeSource("LOGBOOK");
            var font = Compositor.Font("ARENAFNT");
            var pages = SourceJournalPages(entryLines);
            if (pages.Count == 0)
            {
                Compositor.Canvas.DrawCenteredText(
                    font,
                    "Your logbook is empty.",
                    SaveSlotCenterX,
                    100,
                    Compositor.DefaultPaletteColor(JournalEmptyTextPaletteIndex),
                    drawShadow: false);
                return;
            }
            var current = pages[Math.Clamp(pageIndex, 0, pages.Count - 1)];
            int y = JournalTextRectangle.y;
            foreach (var line in current.Lines)
            {
                Compositor.Canvas.DrawText(
                    font, line.Text, JournalTextRectangle.x, y,
                    Compositor.DefaultPaletteColor(line.Special
                        ? JournalSpecialTextPaletteIndex
                        : JournalTextPaletteIndex),
                    drawShadow: false);
                // Special lines take a 16-pixel row instead of 8, so a page with special lines
                // runs taller than one without.
                y += line.Special ? 16 : 8;
            }
            // The "More..." label is drawn at (270, 170), reusing the subtitle first-line y, only
            // when later pages exist.
            if (current.HasMore)
            {
                Compositor.Canvas.DrawText(
                    font,
                    "More...",
                    270,
                    CinematicSubtitleFirstLineY,
                    Compositor.DefaultPaletteColor(JournalMoreTextPaletteIndex),
                    drawShadow: false);
            }
        }

        public IReadOnlyList<string> SourceCinematicSubtitlePages(string text)
        {
            // Line breaks and repeated spaces collapse into single spaces before wrapping. Blank
            // or null text gives no pages.
            if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
            var compact = string.Join(
                " ",
                text.Replace("\r", " ").Replace("\n", " ")
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries));
            var lines = new List<string>();
            // Wraps after 60 characters at spaces; it never breaks a word.
            while (compact.Length > CinematicSubtitleCharactersPerLine)
            {
                // Starts at index 60 and walks back to a space. Example: a 75-character string
                // with spaces at 55 and 62 gives a first line of 55 characters, and the rest
                // resumes after the space. A space exactly at index 60 keeps a full 60-character
                // line.
                int split = CinematicSubtitleCharactersPerLine;
                while (split > 0 && compact[split] != ' ') split--;
                // No space at indices 1 to 60 means a single word is longer than a line, which
                // throws.
                if (split == 0)
                {
                    throw new InvalidOperationException(
                        "SOURCE_CINEMATIC_WORD_EXCEEDS_60_CHARACTER_WRAP");
                }
                lines.Add(compact[..split]);
                compact = compact[(split + 1)..];
            }
            if (compact.Length > 0) lines.Add(compact);
            var pages = new List<string>();
            // Lines are grouped three to a page and joined with '\n', which is the form
            // DrawSourceCinematicSubtitle accepts.
            for (int first = 0; first < lines.Count; first += CinematicSubtitleLinesPerPage)
            {
                pages.Add(string.Join(
                    "\n",
                    lines.Skip(first).Take(CinematicSubtitleLinesPerPage)));
            }
            return pages;
        }

        /// <summary>
        /// Checks both the 3-line and 60-character limits and the measured pixel width against the
        /// 320-pixel subtitle strip. Blank text always fits.
        /// </summary>
        public bool CinematicSubtitleFits(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            var lines = text.Replace("\r", string.Empty).Split('\n');
            var font = Compositor.Font("ARENAFNT");
            return lines.Length <= CinematicSubtitleLinesPerPage &&
                   lines.All(line => line.Length <= CinematicSubtitleCharactersPerLine &&
                                     font.MeasureSourceDraw(line) <= CinematicSubtitleRectangle.width);
        }
        /// <summary>
        /// Wraps to the 236-pixel response text width and fills pages with as many rows as fit in
        /// its 92-pixel height. Non-blank text that wraps to nothing still yields one empty page.
        /// </summary>
        public IReadOnlyList<string> SourceDialoguePages(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Dialogue text is required.", nameof(text));
            }

            var font = Compositor.Font("ARENAFNT");
            var wrapped = Compositor.Canvas.WrappedLines(
                font,
                text,
                DialogueResponseTextRectangle.width);
            // Rows = (area height - font height) / line height + 1, so the last row needs only a
            // font height, not a full line height. Example: a 92-pixel area with an 8-pixel font
            // and 9-pixel lines gives 10 rows.
            var rowsPerPage = Math.Max(1, (DialogueResponseTextRectangle.height - font.Height) / Math.Max(1, font.LineHeight) + 1);
            var pages = new List<string>();
            for (int first = 0; first < wrapped.Count; first += rowsPerPage)
            {
                pages.Add(string.Join("\n", wrapped.Skip(first).Take(rowsPerPage)));
            }
            if (pages.Count == 0)
            {
                pages.Add(string.Empty);
            }
            return pages;
        }
        /// <summary>
        /// Same paging as SourceDialoguePages, but for the 276x52 descriptive lane in TEENYFNT.
        /// </summary>
        public IReadOnlyList<string> SourceDescriptiveTextPages(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Descriptive text is required.", nameof(text));
            }
            var font = Compositor.Font(DescriptiveViewportTextFontId);
            var wrapped = Compositor.Canvas.WrappedLines(
                font, text, DescriptiveViewportTextRectangle.width);
            int rows = Math.Max(1, (DescriptiveViewportTextRectangle.height - font.Height) / Math.Max(1, font.LineHeight) + 1);
            var pages = new List<string>();
            for (int first = 0; first < wrapped.Count; first += rows)
            {
                pages.Add(string.Join("\n", wrapped.Skip(first).Take(rows)));
            }
            if (pages.Count == 0) pages.Add(string.Empty);
            return pages;
        }
        /// <summary>
        /// Height = lines × line height + 12, clamped to 32 to 104, then centered on y 74, the
        /// panel's middle. Example: 3 lines of 9 pixels give 39, so the box spans y 55 to 93 at the
        /// panel's x and width.
        /// </summary>
        public RectInt SourceDialogueResponseBounds(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Dialogue text is required.", nameof(text));
            }

            var font = Compositor.Font("ARENAFNT");
            int lineCount = Math.Max(1, Compositor.Canvas.WrappedLines(
                font,
                text,
                DialogueResponseTextRectangle.width).Count);
            int height = Math.Clamp(
                lineCount * Math.Max(1, font.LineHeight) + 12,
                DialogueMenuRowHeight + 8,
                DialogueResponsePanelRectangle.height);
            int centerY = DialogueResponsePanelRectangle.y + DialogueResponsePanelRectangle.height / 2;
            return new RectInt(
                DialogueResponsePanelRectangle.x,
                centerY - height / 2,
                DialogueResponsePanelRectangle.width,
                height);
        }

        /// <summary>
        /// Up to seven choices show on one page starting at 0. Beyond that, pages of six start at
        /// multiples of 6: with 15 choices, selection 8 starts at 6 and selection 13 starts at 12.
        /// </summary>
        public static int CitizenDialogueFirstVisibleChoice(int count, int selectedChoice)
        {
            return count <= 7
                ? 0
                : Math.Clamp(selectedChoice, 0, count - 1) / CitizenDialoguePageSize * CitizenDialoguePageSize;
        }

        /// <summary>
        /// With 15 choices, selection 13 shows min(6, 15 - 12) = 3 choices; seven or fewer choices
        /// show all of them.
        /// </summary>
        public static int CitizenDialogueVisibleChoiceCount(int count, int selectedChoice)
        {
            int first = CitizenDialogueFirstVisibleChoice(count, selectedChoice);
            int limit = count <= 7 ? 7 : CitizenDialoguePageSize;
            return Math.Min(limit, Math.Max(0, count - first));
        }

        /// <summary>Scroll mode adds a lower page row below the visible choices.</summary>
        public static RectInt CitizenDialogueViewportRectangle(int width, int count)
        {
            // Paged menus are at least 180 wide, others at least 80, and all at most 300. Rows are
            // the title, the visible choices, and a page row when paged: 15 choices give 8 rows,
            // 192 pixels high, centered on (160, 100), so the top is at y 4.
            width = Math.Clamp(width, count > 7 ? 180 : 80, 300);
            int rowCount = 1 + Math.Min(count, count > 7 ? CitizenDialoguePageSize : 7) + (count > 7 ? 1 : 0);
            int height = rowCount * DialogueMenuRowHeight;
            return new RectInt(SaveSlotCenterX - width / 2, 100 - height / 2, width, height);
        }

        /// <summary>
        /// The width comes from measuring the title and all choices; the height comes from the
        /// paged row count.
        /// </summary>
        private RectInt CitizenDialogueMenuBounds(string title, IReadOnlyList<string> choices)
        {
            return CitizenDialogueViewportRectangle(
                SourceDialogueMenuBounds(title, choices, true).width, choices.Count);
        }

        public RectInt CitizenDialogueChoiceRectangle(
            string title,
            IReadOnlyList<string> choices,
            int index,
            int selectedChoice = 0)
        {
            int first = CitizenDialogueFirstVisibleChoice(choices.Count, selectedChoice);
            int visible = CitizenDialogueVisibleChoiceCount(choices.Count, selectedChoice);
            // Choices off the current page return a zero rectangle, which contains no point.
            // Visible choices sit one row below the title.
            if (index < first || index >= first + visible) return default;
            var bounds = CitizenDialogueMenuBounds(title, choices);
            return new RectInt(bounds.x, bounds.y + DialogueMenuRowHeight + (index - first) * DialogueMenuRowHeight,
                bounds.width, DialogueMenuRowHeight);
        }
        public RectInt CitizenDialoguePageRectangle(string title, IReadOnlyList<string> choices)
        {
            // The page row is the last 24-pixel row of a paged menu. Menus of seven or fewer
            // choices have none and return a zero rectangle.
            if (choices.Count <= 7) return default;
            var bounds = CitizenDialogueMenuBounds(title, choices);
            return new RectInt(
                bounds.x,
                bounds.yMax - DialogueMenuRowHeight,
                bounds.width,
                DialogueMenuRowHeight);
        }

        // The dark field uses ordered threshold changes, not ordinary
        // per-pixel alpha, and preserves the scenic backdrop while opening.
        private void DrawCitizenDialogueMenu(
            string title,
            IReadOnlyList<string> choices,
            int selectedChoice,
            float openProgress)
        {
            var bounds = CitizenDialogueMenuBounds(title, choices);
            int first = CitizenDialogueFirstVisibleChoice(choices.Count, selectedChoice);
            int count = CitizenDialogueVisibleChoiceCount(choices.Count, selectedChoice);
            var font = Compositor.Font("ARENAFNT");
            // Rows are drawn inside the dithered layer, so the whole menu fades in together
            // against the snapshot taken before it.
            DrawDitheredLayer(bounds, openProgress, () =>
            {
                DrawSourceDialogueRow(bounds, 0, title, font);
                for (int visible = 0; visible < count; visible++)
                {
                    int index = first + visible;
                    int row = visible + 1;
                    DrawSourceDialogueRow(bounds, row, choices[index], font);
                    if (index == selectedChoice)
                    {
                        Compositor.Canvas.DrawText(
                            font,
                            ">",
                            bounds.x + 8,
                            bounds.y + row * DialogueMenuRowHeight + (DialogueMenuRowHeight - font.Height) / 2,
                            SheetChoice,
                            true);
                    }
                }
                if (choices.Count > 7)
                {
                    // Row 7 is the last row of the eight-row paged layout. Example text for
                    // choices 7 to 12 of 15: "<  7-12 / 15  >".
                    DrawSourceDialogueRow(bounds, 7, $"<  {first + 1}-{first + count} / {choices.Count}  >", font);
                }
            });
        }

        /// <summary>
        /// Quest menus have no title row, so choice i starts exactly i rows below the top of the
        /// menu.
        /// </summary>
        public RectInt QuestDialogueChoiceRectangle(
            IReadOnlyList<string> choices,
            int index)
        {
            var bounds = SourceDialogueMenuBounds(null, choices, false);
            return new RectInt(
                bounds.x,
                bounds.y + index * DialogueMenuRowHeight,
                bounds.width,
                DialogueMenuRowHeight);
        }

        public void ComposeCitizenDialogue(
            string citizenName,
            string text,
            ArenaCitizenConversationStageV01 stage,
            IReadOnlyList<string> choices,
            int selectedChoice,
            float openProgress = 1f)
        {
            if (string.IsNullOrWhiteSpace(citizenName))
            {
                throw new ArgumentException("Citizen name is required.", nameof(citizenName));
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Dialogue text is required.", nameof(text));
            }
            // Stage None is rejected. Only CachedResponse shows the response panel; every other
            // stage shows the choice menu with the dialogue text as its title.
            if (stage == ArenaCitizenConversationStageV01.None)
            {
                throw new ArgumentOutOfRangeException(nameof(stage));
            }

            Compositor.Canvas.Clear(Transparent);

            if (stage == ArenaCitizenConversationStageV01.CachedResponse)
            {
                DrawSourceDialogueResponse(text, openProgress);
                return;
            }

            DrawCitizenDialogueMenu(text, choices, selectedChoice, openProgress);
        }

        public void ComposeQuestDialogue(
            string speakerName,
            string text,
            IReadOnlyList<string> choices,
            int selectedChoice,
            bool showChoices,
            float openProgress = 1f)
        {
            // Speaker and text must be non-blank and choices non-empty. The speaker name is only
            // checked and is never drawn.
            if (string.IsNullOrWhiteSpace(speakerName) ||
                string.IsNullOrWhiteSpace(text) ||
                choices.Count == 0)
            {
                throw new ArgumentException(
                    "Quest dialogue requires a speaker, source text, and choices.");
            }

            Compositor.Canvas.Clear(Transparent);
            if (showChoices)
            {
                DrawSourceDialogueMenu(null, choices, selectedChoice, false, openProgress);
                return;
            }

            DrawSourceDialogueResponse(text, openProgress);
        }

        private RectInt SourceDialogueMenuBounds(
            string title,
            IReadOnlyList<string> choices,
            bool includeTitle)
        {
            if (choices == null || choices.Count == 0)
            {
                throw new ArgumentException("Dialogue choices are required.", nameof(choices));
            }

            var font = Compositor.Font("ARENAFNT");
            int longest = choices.Max(choice => font.Measure(choice ?? string.Empty));
            if (includeTitle)
            {
                longest = Math.Max(longest, font.Measure(title ?? string.Empty));
            }
            // Width = longest text + 24 + 44, clamped to 80 to 300, then rounded up to even so
            // that width / 2 centers exactly. Example: a 101-pixel longest choice gives 169, which
            // becomes 170, at x 75.
            int width = Math.Clamp(longest + DialogueMenuRowHeight + 44, 80, 300);
            if ((width & 1) != 0) width++;
            int rows = choices.Count + (includeTitle ? 1 : 0);
            int height = rows * DialogueMenuRowHeight;
            return new RectInt(
                SaveSlotCenterX - width / 2,
                100 - height / 2,
                width,
                height);
        }

        /// <summary>A uniform pixel-index dissolve: dark pixels replace the lit scene in sequence.</summary>
        private void DrawSourceDialogueMenu(
            string title,
            IReadOnlyList<string> choices,
            int selectedChoice,
            bool includeTitle,
            float openProgress)
        {
            // The title takes row 0 when present, and choice rows follow. The ">" marker goes 8
            // pixels inside the left edge of the selected row.
            var bounds = SourceDialogueMenuBounds(title, choices, includeTitle);
            var font = Compositor.Font("ARENAFNT");
            DrawDitheredLayer(bounds, openProgress, () =>
            {
                int row = 0;
                if (includeTitle)
                {
                    DrawSourceDialogueRow(bounds, row++, title, font);
                }
                for (int choice = 0; choice < choices.Count; choice++)
                {
                    int currentRow = row++;
                    DrawSourceDialogueRow(bounds, currentRow, choices[choice], font);
                    if (choice == selectedChoice)
                    {
                        Compositor.Canvas.DrawText(
                            font,
                            ">",
                            bounds.x + 8,
                            bounds.y + currentRow * DialogueMenuRowHeight +
                            (DialogueMenuRowHeight - font.Height) / 2,
                            SheetChoice,
                            true);
                    }
                }
            });
        }

        /// <summary>
        /// Every row is its own dark bevelled box, and the text is centered both ways within its 24
        /// pixels.
        /// </summary>
        private void DrawSourceDialogueRow(
            RectInt bounds,
            int row,
            string text,
            ArenaClassicBitmapFontV01 font)
        {
            var rowBounds = new RectInt(
                bounds.x,
                bounds.y + row * DialogueMenuRowHeight,
                bounds.width,
                DialogueMenuRowHeight);
            DrawSourceDarkPattern(rowBounds);
            int y = rowBounds.y + (rowBounds.height - font.Height) / 2;
            Compositor.Canvas.DrawCenteredText(font, text, rowBounds.x + rowBounds.width / 2, y, SheetChoice, true);
        }

        private void DrawSourceDialogueResponse(string text, float openProgress)
        {
            var font = Compositor.Font("ARENAFNT");
            var panel = SourceDialogueResponseBounds(text);
            var textBounds = new RectInt(
                panel.x + 6,
                panel.y + 6,
                panel.width - 12,
                panel.height - 12);
            // Both the dark box and the wrapped text are inside the dithered layer, so opening
            // fades them together.
            DrawDitheredLayer(panel, openProgress, () =>
            {
                DrawSourceDarkPattern(panel);
                Compositor.Canvas.DrawWrapped(font, text, textBounds, SheetChoice, true);
            });
        }

        public void ComposeSaveLoad(
            IReadOnlyList<string> slotLabels,
            int selectedSlot,
            bool overwritePending)
        {
            ComposeSource("LOADSAVE");
            var font = Compositor.Font("ARENAFNT");
            // Save labels are centered on x 160 without clipping, unlike the load menu, which
            // clips them inside the slot bounds.
            for (int i = 0; i < Math.Min(SaveSlotCount, slotLabels.Count); i++)
            {
                var color = i == selectedSlot ? SheetChoice : SheetText;
                int centerY = SaveSlotFirstCenterY + i * SaveSlotStepY;
                Compositor.Canvas.DrawCenteredText(
                    font,
                    slotLabels[i],
                    SaveSlotCenterX,
                    centerY - font.Height / 2,
                    color,
                    true);
            }
            // During an overwrite prompt the Save, Load and Exit labels are replaced by the
            // question and the Yes/No labels, each centered over its hit rectangle.
            if (overwritePending)
            {
                DrawClippedText(font, "Overwrite?", new RectInt(10, 169, 90, 10), SheetChoice, true);
                Compositor.Canvas.DrawCenteredText(font, "Yes", SaveOverwriteYesRectangle.x + SaveOverwriteYesRectangle.width / 2, 169, SheetChoice, true);
                Compositor.Canvas.DrawCenteredText(font, "No", SaveOverwriteNoRectangle.x + SaveOverwriteNoRectangle.width / 2, 169, SheetChoice, true);
            }
            else
            {
                Compositor.Canvas.DrawText(font, "Save", 28, 169, SheetChoice, true);
                Compositor.Canvas.DrawCenteredText(font, "Load", SaveSlotCenterX, 169, SheetChoice, true);
                DrawRightAligned(font, "Exit", new RectInt(250, 169, 42, 10), SheetChoice, true);
            }
        }

        public void ComposeCharacterStatus(
            string name,
            string raceAndClass,
            IReadOnlyList<string> values)
        {
            ComposeSource("CHARSTAT");
            var font = Compositor.Font("ARENAFNT");
            DrawClippedText(font, name, new RectInt(10, 8, 94, 9), SheetText, shadow: false);
            DrawClippedText(font, raceAndClass, new RectInt(10, 18, 150, 9), SheetText, shadow: false);
            int y = 48;
            // Draws at most 15 value lines starting at y 48, one line height apart.
            foreach (var line in values.Take(15))
            {
                DrawClippedText(font, line, new RectInt(10, y, 154, 9), SheetText, shadow: false);
                y += font.LineHeight;
            }
        }

        public void ComposeInGameCharacterStatus(
            string name,
            bool female,
            int raceId,
            int portraitIndex,
            ArenaGlobalRpgStateV01 state,
            ArenaGlobalRpgRegistryV01 registry,
            ArenaPaperDollCompositionV01 paperDoll = null)
        {
            // The trace is cleared before anything can throw, so after a failure it holds only the
            // fields drawn before the failure.
            lastInGameCharacterSheetDrawTrace.Clear();
            ArenaInGameCharacterSheetFieldRegistryV01.Validate();
            if (paperDoll == null)
            {
                ComposeCharacterComposite(female, raceId, portraitIndex);
            }
            else
            {
                ComposePaperDoll(paperDoll);
                Compositor.Canvas.Blit(resources.First("CHARSTAT"), drawShadow: true);
            }

            var font = Compositor.Font("ARENAFNT");
            var statFont = Compositor.Font("CHARFNT");
            // Right-aligned fields are clipped from the end to fit rather than rejected. The
            // traced x assumes the measured width capped at the rectangle width.
            void DrawSheetField(ArenaInGameCharacterSheetFieldIdV01 id, string value)
            {
                var field = ArenaInGameCharacterSheetFieldRegistryV01.ById(id);
                var rectangle = Native(field.ValueRectangle);
                int width = statFont.Measure(value);
                int x = field.HorizontalAlignment == ArenaInGameCharacterSheetTextAlignmentV01.Right
                    ? rectangle.xMax - Math.Min(width, rectangle.width)
                    : rectangle.x;
                if (field.HorizontalAlignment == ArenaInGameCharacterSheetTextAlignmentV01.Right)
                {
                    DrawRightAligned(statFont, value, rectangle, SheetText);
                }
                else
                {
                    DrawClippedText(statFont, value, rectangle, SheetText);
                }
                lastInGameCharacterSheetDrawTrace.Add(new ArenaInGameCharacterSheetDrawTraceV01(
                    id, value, rectangle, new Vector2Int(x, rectangle.y),
                    width));
            }

            Compositor.Canvas.DrawText(font, name, 10, 8, SheetText, drawShadow: false);
            Compositor.Canvas.DrawText(font, registry.Race(state.RaceId).OriginalName, 10, 17, SheetText, drawShadow: false);
            Compositor.Canvas.DrawText(font, registry.Class(state.ClassId).OriginalName, 10, 26, SheetText, drawShadow: false);
            // Parallel arrays: attribute names index AttributesEncoded, and the field ids at the
            // same position place the value. Reordering one without the other shows values in the
            // wrong slots.
            string[] attributes =
            {
                "Strength",
                "Intelligence",
                "Willpower",
                "Agility",
                "Speed",
                "Endurance",
                "Personality",
                "Luck"
            };
            ArenaInGameCharacterSheetFieldIdV01[] attributeFields = {
                ArenaInGameCharacterSheetFieldIdV01.Strength,
                ArenaInGameCharacterSheetFieldIdV01.Intelligence,
                ArenaInGameCharacterSheetFieldIdV01.Willpower,
                ArenaInGameCharacterSheetFieldIdV01.Agility,
                ArenaInGameCharacterSheetFieldIdV01.Speed,
                ArenaInGameCharacterSheetFieldIdV01.Endurance,
                ArenaInGameCharacterSheetFieldIdV01.Personality,
                ArenaInGameCharacterSheetFieldIdV01.Luck
            };
            for (int i = 0; i < attributes.Length; i++)
            {
                DrawSheetField(attributeFields[i],
                    ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(
                        state.AttributesEncoded[attributes[i]]).ToString());
            }
            byte willpower = state.AttributesEncoded["Willpower"];
            byte agility = state.AttributesEncoded["Agility"];
            byte endurance = state.AttributesEncoded["Endurance"];
            byte personality = state.AttributesEncoded["Personality"];
            int heal = ArenaDerivedStatPresentationV05.HealModifier(endurance);
            // Format "+#;-#;0" puts a sign on non-zero values: 5 shows as "+5", -3 as "-3" and 0
            // as "0".
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.DamageBonus,
                state.Derived.StrengthDamageAddend.ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.MaximumHealth,
                state.Derived.MaximumHealth.ToString());
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.SpellPoints,
                $"{state.Magicka}/{state.Derived.MaximumMagicka}");
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.MagicDefense,
                ArenaDerivedStatPresentationV05.MagicDefense(willpower).ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.ToHit,
                ArenaDerivedStatPresentationV05.ToHit(agility).ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.ToDefend,
                ArenaDerivedStatPresentationV05.ToDefend(agility).ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.HealthHeal,
                heal.ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.HealModifier,
                heal.ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.Charisma,
                ArenaDerivedStatPresentationV05.Charisma(personality).ToString("+#;-#;0"));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.HealthCurrentMaximum,
                $"{state.Health}/{state.Derived.MaximumHealth}");
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.FatigueCurrentMaximum,
                ArenaFatiguePresentationV01.CurrentAndMaximum(
                    state.FatigueStored, state.Derived.MaximumFatigueStored));
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.Gold, state.Gold.ToString());
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.ExperienceTotal, state.Experience.ToString());
            DrawSheetField(ArenaInGameCharacterSheetFieldIdV01.Level, state.DisplayLevel.ToString());
        }

        /// <summary>
        /// Text-only automap: the level name is centered at the top, the position is at the bottom
        /// left, and the facing is right-aligned at the bottom right.
        /// </summary>
        public void ComposeAutomap(
            string levelName,
            string position,
            string facing,
            bool localTabHovered = false,
            bool worldTabHovered = false)
        {
            ComposeSource("AUTOMAP");
            var font = Compositor.Font("ARENAFNT");
            Compositor.Canvas.DrawCenteredText(font, levelName, 160, 10, SheetChoice, true);
            Compositor.Canvas.DrawText(font, position, 10, 181, SheetText, true);
            DrawRightAligned(font, facing, new RectInt(190, 181, 120, 10), SheetText, true);
            DrawMapTabs(true, localTabHovered, worldTabHovered);
        }
        public void ComposeAutomap(
            ArenaAutomapProjectionV02 projection,
            string selectedAnnotationId,
            string annotationEntry,
            bool annotationEntryActive,
            bool localTabHovered = false,
            bool worldTabHovered = false)
        {
            ComposeSource("AUTOMAP");
            var font = Compositor.Font("ARENAFNT");
            var descriptiveFont = Compositor.Font(DescriptiveViewportTextFontId);
            // Keeps the part of DisplayName before the first '—'. Outside wilderness, the
            // one-based level is appended: "Foo — Bar" with LevelIndex 2 becomes "Foo - Level 3".
            string title = projection.WildernessMode
                ? projection.DisplayName.Split('—')[0].Trim()
                : projection.DisplayName.Split('—')[0].Trim() + " - Level " +
                  (projection.LevelIndex + 1);
            // Removes one character at a time until the title fits the 220-pixel title rectangle.
            while (title.Length > 0 && font.Measure(title) > AutomapTitleRectangle.width)
            {
                title = title[..^1];
            }
            Compositor.Canvas.DrawCenteredText(
                font,
                title,
                Mathf.RoundToInt(AutomapTitleRectangle.center.x),
                AutomapTitleRectangle.y,
                SheetText,
                true);

            // Each visible cell becomes a scale-by-scale square clipped to the map area. Cells
            // wholly outside produce an empty intersection and are skipped.
            foreach (var cell in projection.VisibleCells)
            {
                var rectangle = Intersect(
                    AutomapCellRectangle(projection, cell.X, cell.Y), AutomapMapRectangle);
                if (rectangle.width > 0 && rectangle.height > 0)
                {
                    Compositor.Canvas.FillRect(
                        rectangle, AutomapColor(cell.Visual, cell.RevealGrade));
                }
            }

            // The player is a 3x3 marker plus a 2x2 heading dot about 4 pixels away, both clipped
            // to the map and drawn only if the player's center pixel lies inside it.
            var player = AutomapCellPixelCenter(
                projection, projection.PlayerCellX, projection.PlayerCellY);
            if (AutomapMapRectangle.Contains(player))
            {
                var marker = Compositor.DefaultPaletteColor(12);
                Compositor.Canvas.FillRect(Intersect(
                    new RectInt(player.x - 1, player.y - 1, 3, 3), AutomapMapRectangle), marker);
                var facing = HeadingVector(projection.PlayerFacing);
                var heading = Intersect(new RectInt(
                    player.x + facing.x - 1, player.y + facing.y - 1, 2, 2), AutomapMapRectangle);
                if (heading.width > 0 && heading.height > 0)
                {
                    Compositor.Canvas.FillRect(heading, marker);
                }
            }

            // Each annotation is labelled on the map at its cell and also listed in the notes
            // column. The list stops at the first line that would pass the column bottom.
            int noteY = AutomapNotesRectangle.y;
            foreach (var annotation in projection.Annotations)
            {
                int noteCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(annotation.ArenaX);
                int noteCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(annotation.ArenaY);
                var pixel = AutomapCellPixelCenter(projection, noteCellX, noteCellY);
                if (AutomapMapRectangle.Contains(pixel))
                {
                    DrawClippedText(
                        descriptiveFont,
                        annotation.Text,
                        new RectInt(
                            pixel.x,
                            pixel.y - descriptiveFont.Height / 2,
                            Math.Max(1, AutomapMapRectangle.xMax - pixel.x),
                            descriptiveFont.Height),
                        annotation.StableId == selectedAnnotationId ? SheetChoice : SheetText,
                        true);
                }

                // The selected annotation gets a ">" prefix and the SheetChoice colour in both
                // places.
                string prefix = annotation.StableId == selectedAnnotationId ? ">" : string.Empty;
                foreach (var line in Compositor.Canvas.WrappedLines(
                    descriptiveFont, prefix + annotation.Text, AutomapNotesRectangle.width))
                {
                    if (noteY + descriptiveFont.Height > AutomapNotesRectangle.yMax)
                    {
                        break;
                    }
                    DrawClippedText(
                        descriptiveFont,
                        line,
                        new RectInt(
                            AutomapNotesRectangle.x, noteY, AutomapNotesRectangle.width, descriptiveFont.Height),
                        annotation.StableId == selectedAnnotationId ? SheetChoice : SheetText);
                    noteY += descriptiveFont.LineHeight;
                }
                if (noteY + descriptiveFont.Height > AutomapNotesRectangle.yMax)
                {
                    break;
                }
            }

            // The entry line with its "_" caret is drawn only if a row remains below the listed
            // notes.
            if (annotationEntryActive && noteY + descriptiveFont.Height <= AutomapNotesRectangle.yMax)
            {
                DrawClippedText(
                    descriptiveFont,
                    annotationEntry + "_",
                    new RectInt(
                        AutomapNotesRectangle.x,
                        noteY,
                        AutomapNotesRectangle.width,
                        descriptiveFont.Height),
                    SheetChoice);
            }

            DrawMapTabs(true, localTabHovered, worldTabHovered);
        }

        /// <summary>
        /// Note rows are fixed 10-pixel bands from the top of the notes column. Index 2 gives (236,
        /// 88, 78, 10).
        /// </summary>
        public static RectInt AutomapAnnotationLineRectangle(int index)
        {
            return new RectInt(
                AutomapNotesRectangle.x,
                AutomapNotesRectangle.y + index * 10,
                AutomapNotesRectangle.width,
                10);
        }

        /// <summary>
        /// Inverse of AutomapCellPixelCenter, rounded to the nearest cell by the +0.5 before
        /// flooring. Example: a 64-wide map with no pan has origin 31.5, and at scale 2 pixel x 121
        /// maps to (121 - 122) / 2 + 31.5 + 0.5 = 31.5, so cell 31.
        /// </summary>
        public static bool TryAutomapPixelToCell(
            ArenaAutomapProjectionV02 projection,
            Vector2Int point,
            out Vector2Int cell)
        {
            cell = new Vector2Int(-1, -1);
            if (!AutomapMapRectangle.Contains(point))
            {
                return false;
            }
            int scale = AutomapCellScale(projection);
            float originX = (projection.MapWidth - 1) * 0.5f + projection.PanX;
            float originY = (projection.MapHeight - 1) * 0.5f + projection.PanY;
            int x = Mathf.FloorToInt(
                (point.x - AutomapMapRectangle.center.x) / scale + originX + 0.5f);
            int y = Mathf.FloorToInt(
                (point.y - AutomapMapRectangle.center.y) / scale + originY + 0.5f);
            if (x < 0 || y < 0 || x >= projection.MapWidth || y >= projection.MapHeight)
            {
                return false;
            }
            cell = new Vector2Int(x, y);
            return true;
        }

        /// <summary>
        /// A square of scale pixels around the cell center. With odd scales the square sits one
        /// pixel to the upper left of the exact center.
        /// </summary>
        private RectInt AutomapCellRectangle(
            ArenaAutomapProjectionV02 projection,
            int cellX,
            int cellY)
        {
            int scale = AutomapCellScale(projection);
            var center = AutomapCellPixelCenter(projection, cellX, cellY);
            return new RectInt(center.x - scale / 2, center.y - scale / 2, scale, scale);
        }

        /// <summary>
        /// The map center (origin plus pan) lands on the rectangle center (122, 100). Example: a
        /// 64-wide map with no pan at scale 2 puts cell 31 at round(122 - 1) = 121.
        /// </summary>
        public static Vector2Int AutomapCellPixelCenter(
            ArenaAutomapProjectionV02 projection,
            int cellX,
            int cellY)
        {
            int scale = AutomapCellScale(projection);
            float originX = (projection.MapWidth - 1) * 0.5f + projection.PanX;
            float originY = (projection.MapHeight - 1) * 0.5f + projection.PanY;
            return new Vector2Int(
                Mathf.RoundToInt(AutomapMapRectangle.center.x + (cellX - originX) * scale),
                Mathf.RoundToInt(AutomapMapRectangle.center.y + (cellY - originY) * scale));
        }

        /// <summary>
        /// The zoom is doubled, rounded and clamped to 1 to 6 pixels per cell: zoom 1.3 gives 3 and
        /// zoom 5 gives 6.
        /// </summary>
        private static int AutomapCellScale(ArenaAutomapProjectionV02 projection)
        {
            return Mathf.Clamp(Mathf.RoundToInt(2f * projection.Zoom), 1, 6);
        }

        private Color32 AutomapColor(ArenaAutomapCellVisualV02 visual, byte revealGrade)
        {
            const int outsideGeneratedExtendS = 21;
            // Each visual kind starts from a fixed default-palette slot; unlisted kinds use the
            // Boundary slot.
            int slot = visual switch
            {
                ArenaAutomapCellVisualV02.Floor => 148,
                ArenaAutomapCellVisualV02.Block => 74,
                ArenaAutomapCellVisualV02.Door => 180,
                ArenaAutomapCellVisualV02.Teleport => 244,
                ArenaAutomapCellVisualV02.Boundary => 212,
                ArenaAutomapCellVisualV02.Unknown => 63,
                _ => 212
            };
            int grade = Mathf.Clamp((int)revealGrade, 0, 21);
            // Lower reveal grades step back from the slot by up to 21 indices, floored at 0.
            // Example: Door (180) at grade 10 gives 169, and Floor at grade 21 stays at 148.
            int index = Math.Max(0, slot - (outsideGeneratedExtendS - grade));
            return Compositor.DefaultPaletteColor((byte)index);
        }

        private static Vector2Int HeadingVector(int heading)
        {
            // A heading of 512 units is a full turn. Heading 128 gives angle π/2 and offset (4,
            // 0); heading 0 gives (0, 4), four pixels down on the canvas.
            float angle = Mathf.Repeat(heading, 512f) * (2f * Mathf.PI / 512f);
            return new Vector2Int(
                Mathf.RoundToInt(Mathf.Sin(angle) * 4f),
                Mathf.RoundToInt(Mathf.Cos(angle) * 4f));
        }

        /// <summary>
        /// Returns the overlap, or a zero rectangle when the inputs only touch or are apart, which
        /// callers detect by a non-positive width or height.
        /// </summary>
        private static RectInt Intersect(RectInt left, RectInt right)
        {
            int x = Math.Max(left.xMin, right.xMin);
            int y = Math.Max(left.yMin, right.yMin);
            int xMax = Math.Min(left.xMax, right.xMax);
            int yMax = Math.Min(left.yMax, right.yMax);
            return xMax <= x || yMax <= y ? default : new RectInt(x, y, xMax - x, yMax - y);
        }

        /// <summary>
        /// Draws the map into the canvas, copies it to worldMapPresentationFrame, then reuses the
        /// canvas for a 40-row parchment footer at the top. PresentWorldMap relies on both, so this
        /// must run each frame before it.
        /// </summary>
        public void ComposeWorldMap(
            ArenaWorldMapRuntimeStateV01 map,
            ArenaProvinceDefinitionV01 province,
            ArenaWorldLocationDefinitionV02 selectedLocation,
            IReadOnlyList<ArenaWorldLocationDefinitionV02> visibleLocations,
            string information,
            bool localTabHovered = false,
            bool worldTabHovered = false,
            int hoveredProvinceIndex = -1,
            ArenaSourceWorldMapButtonV01 hoveredButton = ArenaSourceWorldMapButtonV01.None,
            ArenaSourceWorldMapButtonV01 selectedButton = ArenaSourceWorldMapButtonV01.None)
        {
            BeginWorldMapPresentation();
            // Both continental states show the TAMRIEL image. A province view uses the file name
            // of its map asset, and a missing province also falls back to TAMRIEL.
            bool continentalMap = map.State == ArenaWorldMapStateV01.Continental ||
                map.State == ArenaWorldMapStateV01.ContinentalSearch;
            string mapName = continentalMap || province == null
                ? "TAMRIEL"
                : Path.GetFileNameWithoutExtension(province.SourceMapAsset);
            ComposeSource(mapName);
            worldMapButtonSource = continentalMap ? null : resources.First(mapName);
            if (continentalMap && hoveredProvinceIndex >= 0)
            {
                // The pulse varies between 0.74 and 1 five times a second. The green channel then
                // runs from about 218 to 230 and the alpha from 43 to 58; ComposeRaceMap uses the
                // same pulse.
                float hover = 0.74f + 0.26f * Mathf.PingPong(Time.unscaledTime * 5f, 1f);
                byte layerAlpha = (byte)Mathf.RoundToInt((0.72f + 0.18f * hover) * 255f);
                byte fillAlpha = (byte)Mathf.RoundToInt(58f * hover);
                Compositor.Canvas.DrawProvinceMask(
                    Compositor.RaceMap,
                    hoveredProvinceIndex,
                    new Color32(255, layerAlpha, 41, fillAlpha));
            }
            // On the continental map only the province label is blitted, centered on the
            // province's continental box. On a province map, location outlines are drawn instead.
            if (continentalMap && province != null)
            {
                var label = resources.WorldProvinceLabel(province.ProvinceIndex);
                if (label != null)
                {
                    Compositor.Canvas.Blit(
                        label,
                        province.ContinentalX + (province.ContinentalWidth - label.width) / 2,
                        province.ContinentalY + (province.ContinentalHeight - label.height) / 2);
                }
            }
            else if (!continentalMap)
            {
                foreach (var location in visibleLocations)
                {
                    // The selected location is skipped here and drawn last, so its outline sits on
                    // top of its neighbours.
                    if (selectedLocation?.LocationId == location.LocationId)
                    {
                        continue;
                    }
                    var outline = resources.WorldLocationOutline((int)location.LocationClass, false);
                    if (outline != null)
                    {
                        Compositor.Canvas.Blit(
                            outline,
                            location.WorldX - outline.width / 2,
                            location.WorldY - outline.height / 2);
                    }
                }
                if (selectedLocation != null)
                {
                    // The selected outline switches between its two variants every 0.2 seconds of
                    // real time.
                    bool forward = Mathf.FloorToInt(Time.realtimeSinceStartup * 5f) % 2 == 0;
                    var outline = resources.WorldLocationOutline((int)selectedLocation.LocationClass, forward);
                    if (outline != null)
                    {
                        Compositor.Canvas.Blit(
                            outline,
                            selectedLocation.WorldX - outline.width / 2,
                            selectedLocation.WorldY - outline.height / 2);
                    }
                }
            }
            if (!continentalMap)
            {
                // The selected button gets a deep red outline. The hovered one gets a brighter
                // red, only when it differs from the selected one, so the selected colour is never
                // overdrawn.
                DrawWorldMapButtonOutline(selectedButton,
                    new Color32(214, 18, 18, 255));
                if (hoveredButton != selectedButton)
                {
                    DrawWorldMapButtonOutline(hoveredButton,
                        new Color32(255, 44, 32, 255));
                }
            }
            DrawMapTabs(false, localTabHovered, worldTabHovered);
            // The pointer check runs with the world-map flag already set, so the cursor is placed
            // through the presenter mapping and becomes part of the copied image.
            if (Event.current != null && TryPointer(out var pointer))
            {
                Compositor.DrawCursorAt(pointer);
            }
            Compositor.Canvas.Apply();
            var frame = Compositor.Canvas.Frame;
            if (worldMapPresentationFrame == null)
            {
                worldMapPresentationFrame = new Texture2D(
                    frame.width, frame.height, frame.format, false)
                {
                    name = "ArenaWorldMapPresentation"
                };
            }
            worldMapPresentationFrame.filterMode = FilterMode.Point;
            worldMapPresentationFrame.wrapMode = TextureWrapMode.Clamp;
            // A raw byte copy; the target was created from the canvas frame's own width, height
            // and format so the buffers match.
            frame.GetRawTextureData<byte>().CopyTo(worldMapPresentationFrame.GetRawTextureData<byte>());
            worldMapPresentationFrame.Apply(updateMipmaps: false);

            // From here on, the canvas holds only the footer, in rows 0 to 39. PresentWorldMap
            // samples exactly that band.
            Compositor.Canvas.Clear(Transparent);
            Compositor.DrawParchment(new RectInt(
                0, 0, 320, WorldMapFooterHeight));
            var westrenFont = Compositor.Font("ARENAFNT");
            var teenyFont = Compositor.Font(DescriptiveViewportTextFontId);
            string continent = province?.SourceName ?? "Tamriel";
            string location = selectedLocation?.SourceName ?? "";
            // The heading is the province (or "Tamriel") name, followed by " - location" when a
            // location is selected.
            string heading = location.Length == 0 ? continent : continent + " - " + location;
            // Search mode shows the search text with a caret, then the heading and the information
            // line in TEENYFNT, and returns early, skipping the normal two-line footer.
            if (map.State == ArenaWorldMapStateV01.ProvinceSearch)
            {
                Compositor.Canvas.DrawWrappedCentered(
                    westrenFont,
                    "Search: " + map.SearchText + "_",
                    new RectInt(8, 3, 304, 17),
                    ParchmentText,
                    false);
                Compositor.Canvas.DrawWrappedCentered(
                    teenyFont,
                    heading,
                    new RectInt(8, 21, 304, 8),
                    ParchmentText,
                    false);
                Compositor.Canvas.DrawWrappedCentered(
                    teenyFont,
                    information,
                    new RectInt(8, 30, 304, 8),
                    ParchmentListText,
                    false);
                return;
            }
            Compositor.Canvas.DrawWrappedCentered(
                westrenFont,
                heading,
                new RectInt(8, 4, 304, 10),
                ParchmentText,
                false);
            Compositor.Canvas.DrawWrappedCentered(
                teenyFont,
                information,
                new RectInt(8, 16, 304, 21),
                ParchmentListText,
                false);
        }

        /// <summary>
        /// Makes TryPointer use presenter coordinates until PresentWorldMap clears the flag.
        /// </summary>
        public void BeginWorldMapPresentation()
        {
            worldMapPresentationActive = true;
        }

        public static Rect WorldMapPresentationMapRectangle(Rect viewport)
        {
            // The map takes 5/6 of the viewport in both directions, centered horizontally and
            // flush with the top. Example: for a 1280x800 viewport it spans (106.7, 0, 1066.7,
            // 666.7).
            const float mapScale = 0.8333333f;
            return new Rect(
                viewport.x + viewport.width * (1f - mapScale) * 0.5f,
                viewport.y,
                viewport.width * mapScale,
                viewport.height * mapScale);
        }

        public static Rect WorldMapPresentationFooterRectangle(Rect viewport)
        {
            // The footer fills the strip under the map at the map's width. In the 1280x800 example
            // it is 133.3 pixels high.
            var map = WorldMapPresentationMapRectangle(viewport);
            return new Rect(
                map.x,
                map.yMax,
                map.width,
                viewport.yMax - map.yMax);
        }

        public static bool TryWorldMapPresentationPointer(
            Rect viewport, Vector2 client, out Vector2Int logical)
        {
            // Scales the map rectangle to 320x200 logical pixels. In the 1280x800 example, client
            // (640, 333.3) maps to (160, 100); points outside the map fail.
            var map = WorldMapPresentationMapRectangle(viewport);
            if (map.width <= 0f || map.height <= 0f || !map.Contains(client))
            {
                logical = default;
                return false;
            }
            logical = new Vector2Int(
                Mathf.FloorToInt((client.x - map.x) *
                    320f / map.width),
                Mathf.FloorToInt((client.y - map.y) *
                    200f / map.height));
            return true;
        }

        /// <summary>World Map exception: opaque presenter plus parchment footer.</summary>
        public void PresentWorldMap()
        {
            // Throws if ComposeWorldMap never produced a copy. The copy persists between frames,
            // so a stale map is shown if composing was skipped.
            if (worldMapPresentationFrame == null)
            {
                throw new InvalidOperationException("WORLD_MAP_PRESENTATION_NOT_COMPOSED");
            }
            var viewport = Viewport.ClientRect;
            Compositor.Canvas.Apply();
            GUI.DrawTexture(
                new Rect(0, 0, Screen.width, Screen.height),
                Texture2D.blackTexture,
                ScaleMode.StretchToFill,
                false);
            GUI.DrawTexture(
                WorldMapPresentationMapRectangle(viewport),
                worldMapPresentationFrame,
                ScaleMode.StretchToFill,
                false);
            // The footer is sampled from the top 40 canvas rows, which is texture v 0.8 to 1.0,
            // and alpha-blended under the map.
            GUI.DrawTextureWithTexCoords(
                WorldMapPresentationFooterRectangle(viewport),
                Compositor.Canvas.Frame,
                new Rect(
                    0,
                    (float)(200 - WorldMapFooterHeight) / 200,
                    1,
                    (float)WorldMapFooterHeight / 200),
                alphaBlend: true);
            // The hardware cursor shows only over the footer and letterbox, and never while the
            // virtual pointer is active.
            Cursor.visible = !virtualPointerActive &&
                !WorldMapPresentationMapRectangle(viewport)
                    .Contains(Event.current.mousePosition);
            // Clearing the flag here means every presented frame needs its own ComposeWorldMap or
            // BeginWorldMapPresentation first.
            worldMapPresentationActive = false;
        }
        private void DrawWorldMapButtonOutline(
            ArenaSourceWorldMapButtonV01 button, Color32 color)
        {
            // A zero rectangle (the None button) draws nothing.
            var bounds = WorldMapButtonRectangle(button);
            if (bounds.width <= 0 || bounds.height <= 0)
            {
                return;
            }
            Compositor.Canvas.DrawSourceButtonOutline(worldMapButtonSource, bounds, color);
        }

        /// <summary>
        /// The active tab, or a hovered one, uses SheetChoice. The automap passes localActive true
        /// and the world map passes false.
        /// </summary>
        private void DrawMapTabs(bool localActive, bool localHovered, bool worldHovered)
        {
            var font = Compositor.Font(DescriptiveViewportTextFontId);
            DrawMapTabParchment(MapLocalTabRectangle);
            DrawMapTabParchment(MapWorldTabRectangle);
            Compositor.Canvas.DrawCenteredText(
                font,
                "Local Map",
                Mathf.RoundToInt(MapLocalTabRectangle.center.x),
                MapLocalTabRectangle.y + 4,
                localActive || localHovered ? SheetChoice : ParchmentText,
                true);
            Compositor.Canvas.DrawCenteredText(
                font,
                "World Map",
                Mathf.RoundToInt(MapWorldTabRectangle.center.x),
                MapWorldTabRectangle.y + 4,
                !localActive || worldHovered ? SheetChoice : ParchmentText,
                true);
        }

        /// <summary>
        /// Fills with one character-palette index, then bevels the top and left edges with a second
        /// index and the bottom and right edges with a third.
        /// </summary>
        private void DrawMapTabParchment(RectInt bounds)
        {
            Compositor.Canvas.FillRect(bounds, Compositor.CharacterPaletteColor(250));
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, bounds.width, 1), Compositor.CharacterPaletteColor(251));
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, 1, bounds.height), Compositor.CharacterPaletteColor(251));
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.yMax - 1, bounds.width, 1), Compositor.CharacterPaletteColor(249));
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.y, 1, bounds.height), Compositor.CharacterPaletteColor(249));
        }

        /// <summary>
        /// Draws three stacked bevelled rows on a transparent canvas, header first; only the two
        /// lower rows are hit-tested by RestCampOptionAt.
        /// </summary>
        public void ComposeRestCampOptions()
        {
            Compositor.Canvas.Clear(Transparent);
            var font = Compositor.Font("FONT_A");

            DrawRestCampRow(RestCampHeaderRectangle, RestCampHeaderText, font);
            DrawRestCampRow(RestCampForAWhileRectangle, RestCampForAWhileText, font);
            DrawRestCampRow(RestUntilFullyHealedRectangle, RestUntilFullyHealedText, font);
        }

        private void DrawRestCampRow(
            RectInt rectangle,
            string text,
            ArenaClassicBitmapFontV01 font)
        {
            // The outer fill leaves a 1-pixel edge on the left, top and bottom. The inner fill
            // stops 3 pixels short on the right, leaving two columns for the darker and brighter
            // right bevels.
            var edge = Compositor.DefaultPaletteColor(RestCampBottomPaletteIndex);
            Compositor.Canvas.FillRect(rectangle, edge);
            Compositor.Canvas.FillRect(
                new RectInt(
                    rectangle.x + 1, rectangle.y + 1,
                    rectangle.width - 3, rectangle.height - 2),
                Compositor.DefaultPaletteColor(RestCampFillPaletteIndex));
            Compositor.Canvas.FillRect(
                new RectInt(
                    rectangle.x + 1, rectangle.y + 1, rectangle.width - 3, 1),
                Compositor.DefaultPaletteColor(RestCampTopPaletteIndex));
            Compositor.Canvas.FillRect(
                new RectInt(
                    rectangle.xMax - 2, rectangle.y + 1, 1,
                    rectangle.height - 2),
                Compositor.DefaultPaletteColor(RestCampRightPaletteIndex));
            Compositor.Canvas.FillRect(
                new RectInt(rectangle.xMax - 1, rectangle.y, 1, rectangle.height),
                Compositor.DefaultPaletteColor(RestCampRightBrightPaletteIndex));

            int y = rectangle.y + (rectangle.height - font.Height) / 2;
            // Text is vertically centered and drawn with packed glyph spacing, centered on the
            // row's midpoint.
            Compositor.Canvas.DrawCenteredPackedText(
                font, text, rectangle.x + rectangle.width / 2, y, SheetChoice, true);
        }

        public void ComposeRestDurationEntry(string enteredHours)
        {
            Compositor.Canvas.Clear(Transparent);
            DrawSourceDarkPattern(RestDurationModalRectangle);
            var font = Compositor.Font("ARENAFNT");
            // Fixed prompt position. The typed hours are followed by an underscore caret at (250,
            // 73).
            Compositor.Canvas.DrawText(font, "How many hours do you wish to rest?", 56, 65, SheetChoice, true);
            Compositor.Canvas.DrawText(
                font,
                enteredHours + "_",
                250,
                73,
                SheetChoice,
                true);
        }

        /// <summary>
        /// Every character-creation parchment follows the same pattern: source backdrop, then
        /// parchment and text revealed by openProgress through DrawDitheredParchment.
        /// </summary>
        public void ComposeClassMethod(float openProgress = 1f)
        {
            ComposeSource("STARTGAM");
            DrawDitheredParchment(ClassMethodParchment, openProgress, () =>
            {
                var font = Compositor.Font("FONT_A");
                Compositor.Canvas.DrawCenteredText(font, "How do you wish", 159, 71, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "to select your class?", 159, 83, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "Generate", 159, 115, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "Select", 159, 155, ParchmentText, false);
            });
        }

        public void ComposeQuestionnaireInstructions(float openProgress = 1f)
        {
            ComposeSource("STARTGAM");
            DrawDitheredParchment(QuestionnaireInstructionParchment, openProgress, () =>
            {
                var font = Compositor.Font("FONT_A");
                const string instructions = "10 questions shall be asked that will\ndetermine the path of your destiny.\nThe scroll bars roll the parchment up\nor down. Use the 'A', 'B', or 'C' keys\nto answer the questions.";
                DrawCenteredLines(font, instructions, 159, 67, ParchmentText);
            });
        }

        public void ComposeQuestion(
            ArenaQuestionV01 question,
            float openProgress = 1f)
        {
            // Shortcut with no scroll and no hovered answer (-1).
            ComposeQuestion(question, 0, -1, openProgress);
        }

        public void ComposeQuestion(
            ArenaQuestionV01 question,
            int scrollLine,
            int hoveredAnswer,
            float openProgress = 1f)
        {
            ComposeSource("STARTGAM");
            DrawDitheredParchment(QuestionnaireParchment, openProgress, () =>
            {
                var font = Compositor.Font("ARENAFNT");
                // The layout is rebuilt on every call, with the same font and scroll line as the
                // hit-testing methods, so drawn text and hit rectangles agree.
                var layout = BuildQuestionnaireLayout(question, font, scrollLine);
                foreach (var line in layout.Lines)
                {
                    DrawQuestionnaireLine(
                        font, line.Text, line.X, line.Y,
                        hoveredAnswer >= 0 && line.AnswerIndex == hoveredAnswer);
                }
                DrawQuestionnaireScrollbar(scrollLine, layout.MaximumScrollLine, font);
            });
        }

        public int QuestionnaireAnswerAt(ArenaQuestionV01 question, Vector2Int logicalPoint)
        {
            return QuestionnaireAnswerAt(question, 0, logicalPoint);
        }

        /// <summary>
        /// Returns the answer under the point, or -1 for prompt lines, blank space and lines
        /// scrolled out of view.
        /// </summary>
        public int QuestionnaireAnswerAt(
            ArenaQuestionV01 question,
            int scrollLine,
            Vector2Int logicalPoint)
        {
            var font = Compositor.Font("ARENAFNT");
            var layout = BuildQuestionnaireLayout(question, font, scrollLine);
            foreach (var hit in layout.HitRectangles)
            {
                var rectangle = hit.Bounds;
                if (rectangle.Contains(logicalPoint))
                {
                    return hit.AnswerIndex;
                }
            }
            return -1;
        }

        public IReadOnlyList<RectInt> QuestionnaireAnswerHitRegions(ArenaQuestionV01 question)
        {
            return QuestionnaireAnswerHitRegions(question, 0);
        }

        /// <summary>
        /// Merges the hit rectangles of each answer's visible lines into one bounding box. Answers
        /// with no visible line keep a zero rectangle.
        /// </summary>
        public IReadOnlyList<RectInt> QuestionnaireAnswerHitRegions(
            ArenaQuestionV01 question,
            int scrollLine)
        {
            var font = Compositor.Font("ARENAFNT");
            var layout = BuildQuestionnaireLayout(question, font, scrollLine);
            var regions = new RectInt[question.Answers.Count];
            var hit = new bool[question.Answers.Count];
            foreach (var item in layout.HitRectangles)
            {
                int answer = item.AnswerIndex;
                if (!hit[answer])
                {
                    regions[answer] = item.Bounds;
                    hit[answer] = true;
                    continue;
                }
                var current = regions[answer];
                regions[answer] = RectInt.MinMaxRect(
                    Math.Min(current.xMin, item.Bounds.xMin),
                    Math.Min(current.yMin, item.Bounds.yMin),
                    Math.Max(current.xMax, item.Bounds.xMax),
                    Math.Max(current.yMax, item.Bounds.yMax));
            }
            return regions;
        }

        /// <summary>
        /// Passing int.MaxValue is safe because the layout clamps the scroll line; only its maximum
        /// is used here.
        /// </summary>
        public int QuestionnaireMaximumScrollLine(ArenaQuestionV01 question)
        {
            var font = Compositor.Font("ARENAFNT");
            return BuildQuestionnaireLayout(
                question,
                font,
                int.MaxValue).MaximumScrollLine;
        }

        /// <summary>
        /// Gives -1 for the up arrow, +1 for the down arrow and 0 elsewhere; the track is not
        /// handled here.
        /// </summary>
        public int QuestionnaireScrollDeltaAt(Vector2Int logicalPoint)
        {
            if (QuestionnaireScrollUpRectangle.Contains(logicalPoint))
            {
                return -1;
            }
            if (QuestionnaireScrollDownRectangle.Contains(logicalPoint))
            {
                return 1;
            }
            return 0;
        }

        public bool TryQuestionnaireScrollTargetAt(
            Vector2Int logicalPoint,
            int currentScrollLine,
            int maximumScrollLine,
            out int targetScrollLine)
        {
            // Arrow clicks step one line within 0 to maximum. A track click jumps to the
            // proportional line: with maximum 5, y 170 gives (170 - 119) / 64 ≈ 0.80, and 0.80 × 5
            // rounds to 4.
            int maximum = Math.Max(0, maximumScrollLine);
            int clamped = Math.Clamp(currentScrollLine, 0, maximum);
            if (QuestionnaireScrollUpRectangle.Contains(logicalPoint))
            {
                targetScrollLine = Math.Max(0, clamped - 1);
                return true;
            }
            if (QuestionnaireScrollDownRectangle.Contains(logicalPoint))
            {
                targetScrollLine = Math.Min(maximum, clamped + 1);
                return true;
            }
            if (QuestionnaireScrollTrackRectangle.Contains(logicalPoint))
            {
                if (maximum == 0)
                {
                    targetScrollLine = 0;
                    return true;
                }
                float normalized = (float)
                    (logicalPoint.y - QuestionnaireScrollTrackRectangle.yMin) /
                    Math.Max(1, QuestionnaireScrollTrackRectangle.height - 1);
                targetScrollLine = Math.Clamp(
                    Mathf.RoundToInt(Mathf.Clamp01(normalized) * maximum),
                    0,
                    maximum);
                return true;
            }
            // A miss returns false and leaves the target at the clamped current line.
            targetScrollLine = clamped;
            return false;
        }

        /// <summary>
        /// Uses the same thumb geometry as DrawQuestionnaireScrollbar, so a hit test can match the
        /// drawn thumb.
        /// </summary>
        public RectInt QuestionnaireScrollbarThumbRectangle(
            ArenaQuestionV01 question,
            int scrollLine)
        {
            var font = Compositor.Font("ARENAFNT");
            int maximum = QuestionnaireMaximumScrollLine(question);
            return QuestionnaireScrollbarThumbRectangle(
                scrollLine,
                maximum,
                QuestionnaireVisibleLineCount(font));
        }

        public void ComposeClassResultWithoutBackground(
            string className,
            float openProgress = 1f)
        {
            ComposeClassResult(className, null, openProgress);
        }

        public void ComposeClassResult(string className, ArenaQuestionV01 backgroundQuestion, float openProgress = 1f)
        {
            if (backgroundQuestion == null)
            {
                ComposeSource("STARTGAM");
            }
            else
            {
                // With a background question, the question parchment is composed fully open, then
                // the result parchment dithers in over it.
                ComposeQuestion(backgroundQuestion);
            }
            DrawDitheredParchment(ClassResultParchment, openProgress, () =>
            {
                var font = Compositor.Font("FONT_A");
                Compositor.Canvas.DrawCenteredText(font, "Thou wouldst survive", 159, 54, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "longest as a " + className + ".", 159, 66, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "Wilt thou accept this", 159, 78, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "as thy destiny?", 159, 90, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "Yes", 159, 125, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "No", 159, 165, ParchmentText, false);
            });
        }

        public void ComposeDirectClass(
            IReadOnlyList<string> alphabeticalClasses,
            int firstVisible,
            int selected,
            float openProgress = 1f)
        {
            ComposeSource("STARTGAM");
            // The snapshot is taken after the backdrop and before the popup, so the reveal
            // dissolves from the plain backdrop into the class list.
            var backdrop = Compositor.Canvas.Snapshot();
            Compositor.DrawCharacterCreationPaletteAsset(
                resources.First("POPUP2"),
                55,
                9,
                true);
            var titleFont = Compositor.Font("FONT_C");
            var font = Compositor.Font("FONT_A");
            Compositor.Canvas.DrawText(
                titleFont, "Choose thy class...",
                89, 32,
                new Color32(211, 211, 211, 255),
                true);
            // Draws up to six classes, 11 pixels apart from y 45, starting at firstVisible. The
            // selected class is drawn in gold.
            for (int row = 0; row < 6; row++)
            {
                int classIndex = firstVisible + row;
                if (classIndex >= alphabeticalClasses.Count)
                {
                    break;
                }
                var color = classIndex == selected
                    ? new Color32(255, 207, 0, 255)
                    : ParchmentListText;
                Compositor.Canvas.DrawText(
                    font,
                    alphabeticalClasses[classIndex],
                    84,
                    45 + row * 11,
                    color,
                    false);
            }
            // The reveal is limited to the 200x123 popup area at (55, 9).
            Compositor.Canvas.DitherRevealFrom(backdrop, Compositor.DitherThresholds, openProgress, new RectInt(
                55,
                9,
                200,
                123));
        }

        public void ComposeName(
            string selectedClass,
            string name,
            bool caretVisible,
            float openProgress = 1f)
        {
            ComposeSource("STARTGAM");
            DrawDitheredParchment(NameParchment, openProgress, () =>
            {
                var font = Compositor.Font("FONT_A");
                Compositor.Canvas.DrawText(font, "What will be thy name, " + selectedClass + "?", 7, 82, ParchmentText, false);
                const int inputY = 101;
                Compositor.Canvas.DrawText(font, name, 61, inputY, ParchmentText, false);
                if (caretVisible)
                {
                    // The caret is a 1-pixel bar right after the measured name, one font height
                    // tall.
                    Compositor.Canvas.FillRect(new RectInt(61 + font.Measure(name), inputY, 1, font.Height), ParchmentText);
                }
            });
        }

        public void ComposeGender(float openProgress = 1f)
        {
            ComposeSource("STARTGAM");
            DrawDitheredParchment(GenderParchment, openProgress, () =>
            {
                var font = Compositor.Font("FONT_A");
                Compositor.Canvas.DrawCenteredText(font, "Choose thy gender...", SaveSlotCenterX, 74, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "Male", SaveSlotCenterX, 114, ParchmentText, false);
                Compositor.Canvas.DrawCenteredText(font, "Female", SaveSlotCenterX, 154, ParchmentText, false);
            });
        }

        public void ComposeRaceMap(int hoveredRace)
        {
            ComposeSource("TAMRIEL");
            // A negative race means no hover. Otherwise the race's mask pulses with the same
            // timing and colours as the province hover in ComposeWorldMap.
            if (hoveredRace >= 0)
            {
                float hover = 0.74f + 0.26f * Mathf.PingPong(Time.unscaledTime * 5f, 1f);
                byte layerAlpha = (byte)Mathf.RoundToInt((0.72f + 0.18f * hover) * 255f);
                byte fillAlpha = (byte)Mathf.RoundToInt(58f * hover);
                Compositor.Canvas.DrawRaceMask(
                    Compositor.RaceMap,
                    hoveredRace,
                    new Color32(255, layerAlpha, 41, fillAlpha));
            }
        }

        public void ComposeRaceDialog(
            int frozenRaceId,
            string text,
            string leftChoice = null,
            string rightChoice = null,
            float openProgress = 1f)
        {
            ComposeRaceMap(frozenRaceId);
            bool choices = leftChoice != null || rightChoice != null;
            var font = Compositor.Font("FONT_A");
            // With choices, the fixed confirmation parchment is used; a plain message gets a
            // parchment sized to its text by SourceSizedMessageBounds.
            var bounds = choices ? RaceConfirmationParchment : SourceSizedMessageBounds(font, text);
            DrawDitheredParchment(bounds, openProgress, () =>
            {
                // A plain message is inset 12 pixels on the left and 10 at the top, and is 24
                // pixels narrower and 20 shorter than the parchment.
                var messageBounds = choices
                    ? new RectInt(48, 49, 224, 55)
                    : new RectInt(
                        bounds.x + 12,
                        bounds.y + 10,
                        bounds.width - DialogueMenuRowHeight,
                        bounds.height - 20);
                Compositor.Canvas.DrawWrappedCentered(font, text, messageBounds, ParchmentText, false);
                if (leftChoice != null)
                {
                    Compositor.Canvas.DrawCenteredText(font, leftChoice, SaveSlotCenterX, 125, ParchmentText, false);
                }
                if (rightChoice != null)
                {
                    Compositor.Canvas.DrawCenteredText(font, rightChoice, SaveSlotCenterX, 165, ParchmentText, false);
                }
            });
        }

        public void ComposeCharacterSheet(
            ArenaCharacterCreationDraftV01 draft,
            ArenaGlobalRpgRegistryV01 registry,
            bool showArrows,
            int activeAttribute = 0,
            IReadOnlyDictionary<ArenaAttributeIdV01, int> displayOverride = null,
            IReadOnlyDictionary<ArenaStatScreenFieldIdV01, string> statDisplayOverride = null,
            ArenaPaperDollCompositionV01 paperDoll = null)
        {
            // Race is clamped to 0 to 7 and the portrait is parsed and clamped to 0 to 9 before
            // any art is chosen.
            lastStatDrawTrace.Clear();
            int race = Math.Clamp(draft.Choice.RaceId, 0, 7);
            int portrait = ParsePortrait(draft.Choice.PortraitId);
            if (paperDoll == null)
            {
                ComposeCharacterComposite(draft.Choice.SexVariant, race, portrait);
            }
            else
            {
                ComposePaperDoll(paperDoll);
                Compositor.Canvas.Blit(resources.First("CHARSTAT"), 0, 0, true);
            }
            var font = Compositor.Font("ARENAFNT");
            var statFont = Compositor.Font("CHARFNT");
            // Override text for a field replaces the computed value entirely; DrawStatField then
            // rejects it if it is too wide.
            void DrawDerived(ArenaStatScreenFieldIdV01 fieldId, string fallback)
            {
                var field = ArenaStatScreenFixedFieldRegistryV01.ById(fieldId);
                DrawStatField(
                    statFont,
                    statDisplayOverride?.GetValueOrDefault(fieldId) ?? fallback,
                    field);
            }

            Compositor.Canvas.DrawText(font, draft.Choice.Name, 10, 8, SheetText, drawShadow: false);
            Compositor.Canvas.DrawText(font, registry.Race(race).OriginalName, 10, 17, SheetText, drawShadow: false);
            Compositor.Canvas.DrawText(font, registry.Class(draft.Choice.ClassId).OriginalName, 10, 26, SheetText, drawShadow: false);
            // Without a candidate RPG state, only name, race and class are drawn, and the stat
            // trace stays empty.
            if (draft.CandidateRpgState == null)
            {
                return;
            }
            ArenaStatScreenFixedFieldRegistryV01.Validate();
            ArenaAttributeNativeRowRegistryV03.Validate(registry.Attributes);
            foreach (var row in ArenaAttributeNativeRowRegistryV03.Rows)
            {
                // An attribute override is a percentage shown as given. Otherwise the encoded
                // attribute is converted to a percentage.
                int percent = displayOverride != null && displayOverride.TryGetValue(row.AttributeId, out var overridePercent)
                    ? overridePercent
                    : ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(draft.CandidateRpgState.AttributesEncoded[row.StableId]);
                var field = ArenaStatScreenFixedFieldRegistryV01.ByAttribute(row.AttributeId);
                DrawStatField(
                    statFont,
                    statDisplayOverride?.GetValueOrDefault(field.FieldId) ?? percent.ToString(),
                    field);
            }
            if (showArrows)
            {
                var activeRow = ArenaAttributeNativeRowRegistryV03.ByRow(
                    Math.Clamp(activeAttribute, 0, ArenaAttributeNativeRowRegistryV03.Rows.Count - 1));
                // The up/down arrows sit at the plus-control position of the active row, which is
                // clamped to the existing rows.
                Compositor.Canvas.Blit(resources.First("UPDOWN"), activeRow.PlusControlRectangle.X, activeRow.PlusControlRectangle.Y, true);
            }
            // Shows the remaining attribute pool next to the BONUS art.
            Compositor.Canvas.Blit(resources.First("BONUS"), 45, 109, true);
            Compositor.Canvas.DrawText(font, draft.AttributePool.ToString(), 92, 113, SheetText, drawShadow: false);

            var rpg = draft.CandidateRpgState.Derived;
            var state = draft.CandidateRpgState;
            byte willpower = state.AttributesEncoded["Willpower"];
            byte agility = state.AttributesEncoded["Agility"];
            byte endurance = state.AttributesEncoded["Endurance"];
            byte personality = state.AttributesEncoded["Personality"];
            int heal = ArenaDerivedStatPresentationV05.HealModifier(endurance);
            DrawDerived(ArenaStatScreenFieldIdV01.DamageBonus,
                rpg.StrengthDamageAddend.ToString("+#;-#;0"));
            DrawDerived(ArenaStatScreenFieldIdV01.MaximumHealth,
                rpg.MaximumHealth.ToString());
            DrawDerived(ArenaStatScreenFieldIdV01.SpellPoints,
                $"{state.Magicka}/{rpg.MaximumMagicka}");
            DrawDerived(ArenaStatScreenFieldIdV01.MagicDefense,
                ArenaDerivedStatPresentationV05.MagicDefense(willpower).ToString("+#;-#;0"));
            DrawDerived(ArenaStatScreenFieldIdV01.ToHit,
                ArenaDerivedStatPresentationV05.ToHit(agility).ToString("+#;-#;0"));
            DrawDerived(ArenaStatScreenFieldIdV01.ToDefend,
                ArenaDerivedStatPresentationV05.ToDefend(agility).ToString("+#;-#;0"));
            DrawDerived(ArenaStatScreenFieldIdV01.HealthHeal, heal.ToString("+#;-#;0"));
            DrawDerived(ArenaStatScreenFieldIdV01.HealModifier, heal.ToString("+#;-#;0"));
            DrawDerived(ArenaStatScreenFieldIdV01.Charisma,
                ArenaDerivedStatPresentationV05.Charisma(personality).ToString("+#;-#;0"));
            // Health, fatigue, gold, experience and level are right-aligned in fixed 43x8 slots at
            // x 39 and are not traced.
            DrawRightAligned(font, $"{state.Health}/{rpg.MaximumHealth}",
                new RectInt(39, 127, 43, 8), SheetText);
            DrawRightAligned(font, ArenaFatiguePresentationV01.CurrentAndMaximum(
                state.FatigueStored, rpg.MaximumFatigueStored), new RectInt(39, 135, 43, 8), SheetText);
            DrawRightAligned(font, state.Gold.ToString(), new RectInt(39, 143, 43, 8), SheetText);
            DrawRightAligned(font, state.Experience.ToString(), new RectInt(39, 158, 43, 8), SheetText);
            DrawRightAligned(font, state.DisplayLevel.ToString(), new RectInt(39, 167, 43, 8), SheetText);
        }
        public void ComposeCharacterComposite(
            bool female,
            int raceId,
            int portraitIndex)
        {
            int race = Math.Clamp(raceId, 0, 7);
            int portrait = Math.Clamp(portraitIndex, 0, 9);
            // The backdrop name is a prefix plus the two-digit race: a female of race 3 gives
            // "CHRBKF03", a male of race 3 "CHARBK03".
            string backdrop = (female ? "CHRBKF" : "CHARBK") + race.ToString("D2");
            ComposeSource(backdrop);
            // The character sheet overlay is drawn at the top-left, never centered.
            Compositor.Canvas.Blit(resources.First("CHARSTAT"), 0, 0, true);
            var head = resources.HeadFrame(female, race, portrait);
            var origin = resources.HeadOrigin(female, race, portrait);
            // The head is placed at the origin that resources supplies for that sex, race and
            // portrait, over the CHARSTAT overlay.
            Compositor.Canvas.Blit(head, origin.x, origin.y);
        }
        public void ComposePaperDoll(ArenaPaperDollCompositionV01 composition)
        {
            int race = Math.Clamp(composition.RaceId, 0, 7);
            int portrait = Math.Clamp(composition.PortraitIndex, 0, 9);
            // Layer order: backdrop, base trousers, base shirt, head, then each composition layer
            // in list order, so later layers cover earlier ones.
            ComposeSource((composition.Female ? "CHRBKF" : "CHARBK") + race.ToString("D2"));
            Compositor.Canvas.Blit(
                resources.First(composition.Female ? "FPANTS" : "MPANTS"));
            Compositor.Canvas.Blit(resources.First(composition.Female ? "FSSHIRT" : "MSSHIRT"));
            var head = resources.HeadFrame(composition.Female, race, portrait);
            var headOrigin = resources.HeadOrigin(composition.Female, race, portrait);
            Compositor.Canvas.Blit(head, headOrigin.x, headOrigin.y);
            foreach (var layer in composition.Layers)
            {
                Compositor.Canvas.Blit(resources.Frame(layer.SourceName, layer.FrameIndex));
            }
        }

        public void DrawStatisticsInstruction(string text, float openProgress = 1f)
        {
            const int modalX = 36;
            const int modalY = 62;
            const int modalWidth = 248;
            const int modalHeight = 76;
            var modal = new RectInt(modalX, modalY, modalWidth, modalHeight);
            // Both statistics modals are a fixed-size dark box revealed by openProgress, with
            // their text drawn inside the same layer.
            DrawDitheredLayer(modal, openProgress, () =>
            {
                DrawSourceDarkPattern(modal);
                Compositor.Canvas.DrawWrappedCentered(
                    Compositor.Font("ARENAFNT"),
                    text,
                    new RectInt(46, 73, 228, 52),
                    SheetText,
                    false);
            });
        }

        public void DrawStatisticsChoice(float openProgress = 1f)
        {
            const int modalX = 55;
            const int modalY = 63;
            const int modalWidth = 210;
            const int modalHeight = 75;
            var modal = new RectInt(modalX, modalY, modalWidth, modalHeight);
            DrawDitheredLayer(modal, openProgress, () =>
            {
                DrawSourceDarkPattern(modal);
                var font = Compositor.Font("FONT_A");
                Compositor.Canvas.DrawCenteredText(
                    font, "Which dost thou choose?", SaveSlotCenterX, 78, SheetText, false);
                Compositor.Canvas.DrawCenteredText(
                    font, "Save stats", SaveSlotCenterX, 99, SheetChoice, false);
                Compositor.Canvas.DrawCenteredText(
                    font, "Reroll stats", SaveSlotCenterX, 119, SheetChoice, false);
            });
        }

        public void DrawAppearanceInstructions(float openProgress = 1f)
        {
            var modal = new RectInt(25, 53, 270, 94);
            DrawDitheredLayer(modal, openProgress, () =>
            {
                DrawSourceDarkPattern(modal);
                // Four fixed lines, centered on x 160 from y 67 at the ARENAFNT line height.
                const string text = "Thou wilt now choose thy appearance.\nThy mien canst be altered by clicking thy face.\nWhen thou art finished, select 'Done' to enter\nthe world of Tamriel, home of the Arena...";
                DrawCenteredLines(
                    Compositor.Font("ARENAFNT"), text, SaveSlotCenterX, 67, SheetText);
            });
        }

        public void DrawDoneControl()
        {
        }

        public void ComposeRia(int frame, string subtitle)
        {
            // Uses the VISION frame set with the same light blue subtitle as the other vision
            // screens.
            ComposeFrame("VISION", frame);
            DrawSourceCinematicSubtitle(subtitle, new Color32(105, 174, 207, 255));
        }

        public void ComposeQuestCinematic(
            string sourceName,
            int frame,
            string subtitle,
            Color32 subtitleColor)
        {
            ComposeFrame(sourceName, frame);
            DrawSourceCinematicSubtitle(subtitle, subtitleColor);
        }

        public void ComposeEarlyDungeonDeath(
            int frame,
            string subtitle,
            float fadeToBlack)
        {
            ComposeSourceDeath("VISION", frame, subtitle, new Color32(105, 174, 207, 255), fadeToBlack);
        }

        public void ComposeSourceDeath(
            string sourceName,
            int frame,
            string subtitle,
            Color32 subtitleColor,
            float fadeToBlack)
        {
            ComposeFrame(sourceName, frame);
            DrawSourceCinematicSubtitle(subtitle, subtitleColor);
            // The fade runs after the subtitle is drawn, so the subtitle fades to black with the
            // frame. Values above 1 are clamped.
            if (fadeToBlack > 0f)
            {
                Compositor.Canvas.FadeToBlack(Mathf.Clamp01(fadeToBlack));
            }
        }

        private void DrawSourceCinematicSubtitle(string subtitle, Color32 subtitleColor)
        {
            // The bottom strip is blacked out even when there is no subtitle. The subtitle must be
            // non-null, since its length is read.
            Compositor.Canvas.FillRect(CinematicSubtitleRectangle, Black);
            if (subtitle.Length == 0)
            {
                return;
            }
            var lines = subtitle.Replace("\r", string.Empty).Split('\n');
            // Input must already be paged, as by SourceCinematicSubtitlePages; more than 3 lines
            // or a line over 60 characters throws.
            if (lines.Length > 3 || lines.Any(line => line.Length > 60))
            {
                throw new InvalidOperationException(
                    "SOURCE_CINEMATIC_SUBTITLE_PAGE_OVERFLOW");
            }
            var font = Compositor.Font("ARENAFNT");
            for (int index = 0; index < lines.Length; index++)
            {
                Compositor.Canvas.DrawCenteredSourceText(
                    font,
                    lines[index],
                    SaveSlotCenterX,
                    CinematicSubtitleFirstLineY + index * CinematicSubtitleLineStep,
                    subtitleColor,
                    false);
            }
        }

        public void ComposePause(int soundValue, int musicValue, int detailValue)
        {
            Compositor.Canvas.Clear(Black);
            // The OP image is scaled to the full 320x200 canvas with nearest-neighbour sampling,
            // then the volume values are clamped to 0 to 100 and centered in their boxes.
            Compositor.Canvas.BlitScaledNearest(
                resources.First("OP"), new RectInt(0, 0, 320, 200));
            var font = Compositor.Font("ARENAFNT");
            DrawCenteredInRectangle(
                font,
                Math.Clamp(soundValue, 0, 100).ToString(),
                PauseSoundValueRectangle,
                SheetChoice,
                true);
            DrawCenteredInRectangle(
                font,
                Math.Clamp(musicValue, 0, 100).ToString(),
                PauseMusicValueRectangle,
                SheetChoice,
                true);
            // The settings button is drawn as a dark bevelled box, with its label centered and at
            // least 1 pixel below the top.
            DrawSourceDarkPattern(PauseSettingsButtonRectangle);
            Compositor.Canvas.DrawCenteredText(
                font,
                "SETTINGS",
                Mathf.RoundToInt(PauseSettingsButtonRectangle.center.x),
                PauseSettingsButtonRectangle.y +
                Math.Max(1, (PauseSettingsButtonRectangle.height - font.Height) / 2),
                SheetChoice,
                true);
        }

        public void Present(bool cursorVisible)
        {
            if (cursorVisible && TryPointer(out var pointer))
            {
                Compositor.DrawCursorAt(pointer);
            }

            // The cursor is drawn into the canvas before presenting. The hardware cursor shows
            // only outside the client rectangle and never while the virtual pointer is active.
            Compositor.Canvas.Present(Compositor.Viewport);
            Cursor.visible = !virtualPointerActive &&
                !Compositor.Viewport.ClientRect.Contains(Event.current.mousePosition);
        }

        /// <summary>Presents the logical canvas over the active full-window 3-D projection.</summary>
        public void PresentGameplayOverlay(bool cursorVisible)
        {
            if (cursorVisible && TryPointer(out var pointer))
            {
                Compositor.DrawCursorAt(pointer);
            }

            // Draws the whole canvas over the 3-D view. The hardware cursor is hidden whenever the
            // mouse is inside the client rectangle.
            Compositor.Canvas.Apply();
            var viewport = Viewport;
            GUI.DrawTexture(viewport.ClientRect, Compositor.Canvas.Frame);
            Cursor.visible = !viewport.ClientRect.Contains(Event.current.mousePosition);
        }

        public void Dispose()
        {
            if (worldMapPresentationFrame != null)
            {
                // Object.Destroy is not allowed outside play mode, so edit-mode disposal uses
                // DestroyImmediate. The compositor is disposed in both cases.
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(worldMapPresentationFrame);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(worldMapPresentationFrame);
                }
            }
            Compositor.Dispose();
        }

        /// <summary>
        /// Builds the questionnaire text layout: the prompt and each answer are wrapped, and every
        /// line is centered in the text rectangle. Returns the visible lines, their answer hit
        /// rectangles and the largest valid scroll line.
        /// </summary>
        private (
            IReadOnlyList<(string Text, int X, int Y, int AnswerIndex)> Lines,
            IReadOnlyList<(int AnswerIndex, RectInt Bounds)> HitRectangles,
            int MaximumScrollLine) BuildQuestionnaireLayout(
                ArenaQuestionV01 question,
                ArenaClassicBitmapFontV01 font,
                int scrollLine)
        {
            var sourceLines = new List<(string Text, int X, int AnswerIndex)>();
            void AppendParagraph(int answerIndex, string text)
            {
                foreach (var wrapped in Compositor.Canvas.WrappedLines(
                    font,
                    text,
                    QuestionnaireTextRectangle.width))
                {
                    int width = font.Measure(wrapped);
                    int x = QuestionnaireTextRectangle.x +
                        (QuestionnaireTextRectangle.width - width) / 2;
                    sourceLines.Add((wrapped, x, answerIndex));
                }
            }

            // The prompt lines carry answer index -1, so they are drawn but never hit.
            AppendParagraph(-1, question.Prompt);
            for (int answerIndex = 0; answerIndex < question.Answers.Count; answerIndex++)
            {
                var answer = question.Answers[answerIndex];
                // Each answer paragraph reads "Label) Text", and every wrapped line of it keeps
                // the answer's index.
                AppendParagraph(answerIndex, $"{answer.Label}) {answer.Text}");
            }

            int visibleLines = QuestionnaireVisibleLineCount(font);
            // The maximum scroll is the overflow beyond one screen, never negative. For example,
            // 14 lines with 9 visible give 5.
            int maximumScrollLine = Math.Max(0, sourceLines.Count - visibleLines);
            int firstLine = Math.Clamp(scrollLine, 0, maximumScrollLine);
            var lines = new List<(string Text, int X, int Y, int AnswerIndex)>();
            var hitRectangles = new List<(int AnswerIndex, RectInt Bounds)>();
            for (int visibleIndex = 0;
                 visibleIndex < visibleLines && firstLine + visibleIndex < sourceLines.Count;
                 visibleIndex++)
            {
                var sourceLine = sourceLines[firstLine + visibleIndex];
                int y = QuestionnaireTextRectangle.y + visibleIndex * font.LineHeight;
                lines.Add((sourceLine.Text, sourceLine.X, y, sourceLine.AnswerIndex));
                // Hit boxes pad the text by 2 pixels on each side, stay inside the text rectangle
                // and skip blank wrapped lines.
                if (sourceLine.AnswerIndex >= 0 && sourceLine.Text.Length > 0)
                {
                    int textWidth = font.Measure(sourceLine.Text);
                    int left = Math.Max(
                        QuestionnaireTextRectangle.x,
                        sourceLine.X - 2);
                    int right = Math.Min(
                        QuestionnaireTextRectangle.xMax,
                        sourceLine.X + textWidth + 2);
                    hitRectangles.Add((
                        sourceLine.AnswerIndex,
                        new RectInt(left, y, Math.Max(1, right - left), font.Height)));
                }
            }
            return (lines, hitRectangles, maximumScrollLine);
        }

        private static int QuestionnaireVisibleLineCount(ArenaClassicBitmapFontV01 font)
        {
            int visibleLines = 0;
            int y = QuestionnaireTextRectangle.y;
            // Counts rows whose full glyph height fits in the 82-pixel area. With a 7-pixel font
            // and 9-pixel lines, rows start at y 110, 119, ... 182, so 9 fit. The result is never
            // below 1.
            while (y + font.Height <= QuestionnaireTextRectangle.yMax)
            {
                visibleLines++;
                y += font.LineHeight;
            }
            return Math.Max(1, visibleLines);
        }

        private static RectInt QuestionnaireScrollbarThumbRectangle(
            int scrollLine,
            int maximumScrollLine,
            int visibleLineCount)
        {
            var track = QuestionnaireScrollTrackVisualRectangle;
            int maximum = Math.Max(0, maximumScrollLine);
            int visibleContentLines = visibleLineCount + maximum;
            // The thumb height is proportional to the visible share, at least 6 pixels. Example: 9
            // visible and maximum 6 give 65 × 9/15 = 39; the travel is 26, so scroll 3 puts the
            // top at 119 + 13 = 132.
            int thumbHeight = maximum == 0
                ? track.height
                : Math.Max(
                    6,
                    Mathf.RoundToInt(track.height * (visibleLineCount / (float)Math.Max(1, visibleContentLines))));
            thumbHeight = Math.Clamp(thumbHeight, 1, track.height);
            int travel = track.height - thumbHeight;
            int y = maximum == 0
                ? track.y
                : track.y + Mathf.RoundToInt(
                    (Math.Clamp(scrollLine, 0, maximum) / (float)maximum) * travel);
            // The thumb extends one pixel past each side of the 4-pixel track, at x 307 with width
            // 6.
            return new RectInt(track.x - 1, y, track.width + 2, thumbHeight);
        }

        private void DrawQuestionnaireScrollbar(
            int scrollLine,
            int maximumScrollLine,
            ArenaClassicBitmapFontV01 font)
        {
            var source = resources.First("UPDOWN");
            // The up and down arrows are the top and bottom 8x8 cells of UPDOWN. The track is
            // drawn with a 1-pixel dark border around a lighter inner column.
            Compositor.Canvas.BlitRegion(source, new RectInt(0, 0, 8, 8), QuestionnaireScrollUpVisualRectangle.x, QuestionnaireScrollUpVisualRectangle.y, true);
            Compositor.Canvas.FillRect(QuestionnaireScrollTrackVisualRectangle, ParchmentText);
            Compositor.Canvas.FillRect(new RectInt(
                QuestionnaireScrollTrackVisualRectangle.x + 1,
                QuestionnaireScrollTrackVisualRectangle.y + 1,
                QuestionnaireScrollTrackVisualRectangle.width - 2,
                QuestionnaireScrollTrackVisualRectangle.height - 2),
                ParchmentListText);
            var thumb = QuestionnaireScrollbarThumbRectangle(
                scrollLine,
                maximumScrollLine,
                QuestionnaireVisibleLineCount(font));
            Compositor.Canvas.FillRect(thumb, SheetChoice);
            DrawBorder(thumb, ParchmentText);
            Compositor.Canvas.BlitRegion(source, new RectInt(0, 8, 8, 8), QuestionnaireScrollDownVisualRectangle.x, QuestionnaireScrollDownVisualRectangle.y, true);
        }

        private void DrawQuestionnaireLine(
            ArenaClassicBitmapFontV01 font,
            string text,
            int x,
            int y,
            bool hovered)
        {
            // Draws the text offset by one pixel in each direction in the outline colour, then the
            // text itself on top.
            if (hovered)
            {
                // Outline the hovered answer line without leaving the text area.
                Compositor.Canvas.DrawText(font, text, x - 1, y, ParchmentHoverOutline, false);
                Compositor.Canvas.DrawText(font, text, x + 1, y, ParchmentHoverOutline, false);
                // The vertical outline copies are skipped at the top and bottom edges of the text
                // rectangle so they do not spill outside it.
                if (y > QuestionnaireTextRectangle.y)
                {
                    Compositor.Canvas.DrawText(
                        font, text, x, y - 1, ParchmentHoverOutline, false);
                }
                if (y + font.Height < QuestionnaireTextRectangle.yMax)
                {
                    Compositor.Canvas.DrawText(
                        font, text, x, y + 1, ParchmentHoverOutline, false);
                }
            }
            Compositor.Canvas.DrawText(font, text, x, y, ParchmentText, false);
        }

        /// <summary>
        /// Replaces lit pixels with the new layer using a changing threshold
        /// field. This is not artificial rectangle alpha.
        /// </summary>
        private void DrawDitheredParchment(
            RectInt bounds,
            float openProgress,
            Action drawContent)
        {
            // The parchment itself is drawn inside the dithered layer, so it dissolves in with its
            // text.
            DrawDitheredLayer(bounds, openProgress, () =>
            {
                Compositor.DrawParchment(bounds);
                drawContent();
            });
        }

        private void DrawDitheredLayer(
            RectInt bounds,
            float openProgress,
            Action drawContent)
        {
            // The snapshot holds the canvas before drawContent runs. DitherRevealFrom then
            // receives the snapshot, the compositor's threshold table, the progress and the
            // bounds, so only the layer's area changes.
            var backdrop = Compositor.Canvas.Snapshot();
            drawContent();
            Compositor.Canvas.DitherRevealFrom(
                backdrop,
                Compositor.DitherThresholds,
                openProgress,
                bounds);
        }

        /// <summary>
        /// Draws the dark bevelled pattern used by boxed popups and menu rows.
        /// </summary>
        public void DrawSourceDarkPattern(RectInt bounds)
        {
            // Anything smaller than 4x4 throws, because the 2-pixel edges on opposite sides would
            // overlap.
            if (bounds.width < 4 || bounds.height < 4)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(bounds),
                    "Arena's source dark pattern requires at least 4x4 pixels.");
            }

            // Fill order matters: the left edge repaints the top-left with the bottom colour, the
            // right edge covers both right corners, and the single-pixel touches then set the
            // corner highlights.
            Compositor.Canvas.FillRect(bounds, DarkModal);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.x, bounds.y, bounds.width, 2), DarkModalTop);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.x, bounds.yMax - 2, bounds.width, 2), DarkModalBottom);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.x, bounds.y, 2, bounds.height), DarkModalBottom);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 2, bounds.y, 2, bounds.height), DarkModalRight);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.x + 1, bounds.y, 1, 1), DarkModalTop);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 2, bounds.y, 1, 1), DarkModalTop);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 1, bounds.y, 1, 1), DarkModalTopRight);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 2, bounds.y + 1, 1, 1), DarkModalTopRight);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 2, bounds.yMax - 2, 1, 1), DarkModalBottomRight);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 2, bounds.yMax - 1, 1, 1), DarkModalBottom);
            Compositor.Canvas.FillRect(
                new RectInt(bounds.xMax - 1, bounds.yMax - 1, 1, 1), DarkModalBottomRight);
        }

        /// <summary>
        /// Exposes the private message sizing so that its numbers can be checked directly.
        /// </summary>
        public RectInt MeasureSourceMessageBoundsForTests(
            ArenaClassicBitmapFontV01 font,
            string text)
        {
            return SourceSizedMessageBounds(font, text);
        }

        private RectInt SourceSizedMessageBounds(
            ArenaClassicBitmapFontV01 font,
            string text)
        {
            var lines = text.Replace("\r", string.Empty).Split('\n');
            int longest = lines.Length == 0 ? 0 : lines.Max(font.Measure);
            // Width rounds longest + 39 down to a multiple of 20, clamped to 80 to 280. Example: a
            // 150-pixel line gives 189 / 20 = 9, so the width is 180.
            int width = Math.Clamp(
                ((longest + 39) / 20) * 20,
                80,
                280);
            // Height is computed the same way from wrapped lines × line height, wrapped to the
            // width minus 24, and clamped to 40 to 120. Example: 4 lines of 10 pixels give 79 / 20
            // = 3, so 60. The box is centered on (160, 100).
            int height = Math.Clamp(
                ((Compositor.Canvas.WrappedLineCount(
                    font,
                    text,
                    Math.Max(
                        1,
                        width - DialogueMenuRowHeight)) *
                    font.LineHeight) +
                    39) / 20 * 20,
                WorldMapFooterHeight,
                120);
            return new RectInt(SaveSlotCenterX - width / 2, 100 - height / 2, width, height);
        }

        private void DrawBorder(RectInt bounds, Color32 color)
        {
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, bounds.width, 1), color);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.yMax - 1, bounds.width, 1), color);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, 1, bounds.height), color);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.y, 1, bounds.height), color);
        }

        private void DrawCenteredLines(
            ArenaClassicBitmapFontV01 font,
            string text,
            int centerX,
            int y,
            Color32 color)
        {
            // Only '\n' splits lines, so a carriage return stays in the text.
            foreach (var line in text.Split('\n'))
            {
                Compositor.Canvas.DrawCenteredText(font, line, centerX, y, color, false);
                y += font.LineHeight;
            }
        }

        private void DrawCenteredInRectangle(
            ArenaClassicBitmapFontV01 font,
            string text,
            RectInt bounds,
            Color32 color,
            bool shadow = false)
        {
            // Only the horizontal position is centered; the text top sits at bounds.y.
            Compositor.Canvas.DrawText(
                font,
                text,
                CenteredTextOrigin(bounds, font.Measure(text)),
                bounds.y,
                color,
                shadow);
        }

        private void DrawMeter(RectInt bounds, int current, int maximum, Color32 color)
        {
            Compositor.Canvas.FillRect(bounds, Black);
            // Fills from the bottom up in proportion to current/maximum. Example: 13 of 40 in a
            // 26-pixel meter gives 0.325 × 26 = 8.45, so 8 pixels from y 186.
            int height = Mathf.RoundToInt(bounds.height * HealthRatio(current, maximum));
            height = Mathf.Clamp(height, 0, bounds.height);
            if (height > 0)
            {
                Compositor.Canvas.FillRect(new RectInt(
                    bounds.x, bounds.yMax - height, bounds.width, height), color);
            }
        }

        /// <summary>Shared meter ratio: under-range is empty, over-range is full.</summary>
        private static float HealthRatio(int current, int maximum)
        {
            // A non-positive maximum reads as empty, which also avoids dividing by zero.
            if (maximum <= 0)
            {
                return 0f;
            }
            return Mathf.Clamp01(current / (float)maximum);
        }

        /// <summary>
        /// Returns the left origin that centers text of the given width within the bounds.
        /// </summary>
        public static int CenteredTextOrigin(RectInt bounds, int textWidth)
        {
            // Integer division floors odd slack: a 13-pixel text in 25 pixels at x 42 starts at
            // 48. Text wider than the bounds starts left of them.
            return bounds.x + (bounds.width - textWidth) / 2;
        }

        private static RectInt Native(ArenaNativeRectV01 value)
        {
            return new RectInt(value.X, value.Y, value.Width, value.Height);
        }
        private static RectInt Native(
            ArenaInGameCharacterSheetNativeRectV01 value)
        {
            return new RectInt(value.X, value.Y, value.Width, value.Height);
        }

        private static RectInt StatFieldRectangle(
            ArenaStatScreenFieldIdV01 id)
        {
            return Native(ArenaStatScreenFixedFieldRegistryV01.ById(id).ValueRectangle);
        }

        private void DrawStatField(
            ArenaClassicBitmapFontV01 font,
            string text,
            ArenaStatScreenFieldV01 field)
        {
            // Each stat field accepts only its registered bitmap font, and text wider than its
            // fixed rectangle throws instead of being clipped.
            if (!string.Equals(font.SourceId, field.SourceBitmapFont, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"{field.FieldId} requested {font.SourceId}, expected {field.SourceBitmapFont}.");
            }
            int width = font.Measure(text);
            if (width > field.ValueRectangle.Width)
            {
                throw new InvalidOperationException(
                    $"{field.FieldId} text '{text}' ({width}px) exceeds its fixed {field.ValueRectangle.Width}px source rectangle.");
            }
            var rectangle = Native(field.ValueRectangle);
            // Right-aligned fields end exactly at xMax. The trace records the same origin and
            // measured width that were drawn.
            int drawnX = field.HorizontalAlignment == ArenaStatScreenTextAlignmentV01.Right
                ? rectangle.xMax - width
                : rectangle.x;
            Compositor.Canvas.DrawText(font, text, drawnX, rectangle.y, SheetText, false);
            lastStatDrawTrace.Add(new ArenaStatScreenDrawTraceV01(
                field.FieldId,
                text,
                font.SourceId,
                rectangle,
                new Vector2Int(drawnX, rectangle.y),
                width,
                new RectInt(drawnX, rectangle.y, width, font.Height)));
        }

        private void DrawRightAligned(
            ArenaClassicBitmapFontV01 font,
            string text,
            RectInt bounds,
            Color32 color,
            bool shadow = false)
        {
            DrawClippedText(font, text, bounds, color, shadow, rightAligned: true);
        }

        private void DrawClippedText(
            ArenaClassicBitmapFontV01 font,
            string text,
            RectInt bounds,
            Color32 color,
            bool shadow = false,
            bool rightAligned = false)
        {
            string clipped = text;
            // Removes characters from the end until the text fits, down to empty if needed. Right
            // alignment measures the trimmed text, so it still ends at xMax.
            while (clipped.Length > 0 && font.Measure(clipped) > bounds.width)
            {
                clipped = clipped[..^1];
            }
            int x = rightAligned ? bounds.xMax - font.Measure(clipped) : bounds.x;
            Compositor.Canvas.DrawText(font, clipped, x, bounds.y, color, shadow);
        }

        private static int ParsePortrait(string value)
        {
            // The token before the last '-' is the index: "A-4-B" gives 4. Fewer than two tokens
            // or a non-numeric token gives 0, and other values are clamped to 0 to 9.
            var tokens = value.Split('-');
            if (tokens.Length < 2 || !int.TryParse(tokens[^2], out int index))
            {
                return 0;
            }
            return Math.Clamp(index, 0, 9);
        }

        public static int FatigueDisplay(int stored)
        {
            return ArenaFatiguePresentationV01.ToDisplay(stored);
        }
    }
}
