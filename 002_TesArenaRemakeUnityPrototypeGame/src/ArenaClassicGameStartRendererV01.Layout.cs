using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
{
    /// <summary>
    /// All rectangles share one 320 by 200 pixel grid. HudWorldRectangle covers rows 0 to 146 and
    /// HudFrameRectangle rows 147 to 199.
    /// </summary>
    private static readonly Color32 EnhancedPanelBackground = new(41, 35, 27, 255);
    private static readonly Color32 EnhancedPanelBorder = new(144, 116, 72, 255);
    private static readonly Color32 EnhancedFog = new(21, 20, 18, 255);
    private static readonly Color32 EnhancedGround = new(183, 157, 114, 255);

    public static readonly RectInt InventoryFavoriteButtonRectangle = new(35, 127, 102, 12);

    public static readonly RectInt ClassMethodParchment = new(69, 61, 180, 120);
    public static readonly RectInt QuestionnaireInstructionParchment = new(0, 60, 320, 80);
    public static readonly RectInt QuestionnaireParchment = new(0, 100, 320, 100);
    public static readonly RectInt QuestionnaireTextRectangle = new(18, 110, 284, 82);
    /// <summary>
    /// The three hit targets stack with no gap down the right edge: 104 + 15 = 119, 119 + 65 = 184,
    /// 184 + 16 = 200.
    /// </summary>
    public static readonly RectInt QuestionnaireScrollUpRectangle = new(302, 104, 18, 15);
    public static readonly RectInt QuestionnaireScrollTrackRectangle = new(302, 119, 18, 65);
    public static readonly RectInt QuestionnaireScrollDownRectangle = new(302, 184, 18, 16);
    // Visual bounds of the scroll controls, drawn inside the wider hit targets above.
    public static readonly RectInt QuestionnaireScrollUpVisualRectangle = new(306, 108, 8, 8);
    public static readonly RectInt QuestionnaireScrollTrackVisualRectangle = new(308, 119, 4, 65);
    public static readonly RectInt QuestionnaireScrollDownVisualRectangle = new(306, 184, 8, 8);
    public static readonly RectInt ClassResultParchment = new(55, 47, 210, 153);
    public static readonly RectInt NameParchment = new(0, 70, 320, 60);
    public static readonly RectInt GenderParchment = new(69, 61, 180, 120);
    public static readonly RectInt RaceConfirmationParchment = new(35, 36, 250, 164);
    public static readonly Color32 ParchmentText = new(48, 12, 12, 255);
    public static readonly Color32 ParchmentHoverOutline = new(190, 18, 18, 255);
    public static readonly Color32 ParchmentListText = new(85, 44, 20, 255);
    public static readonly Color32 SheetText = new(199, 199, 199, 255);
    public static readonly Color32 SheetChoice = new(190, 113, 0, 255);
    public static readonly Color32 LootText = new(211, 142, 0, 255);
    public static readonly Color32 White = new(255, 255, 255, 255);
    public static readonly Color32 Black = new(0, 0, 0, 255);
    public static readonly Color32 Transparent = new(0, 0, 0, 0);
    public static readonly Color32 DarkModal = new(28, 24, 36, 255);
    public static readonly Color32 DarkModalTop = new(36, 36, 48, 255);
    public static readonly Color32 DarkModalBottom = new(12, 12, 24, 255);
    public static readonly Color32 DarkModalRight = new(56, 69, 77, 255);
    public static readonly Color32 DarkModalTopRight = new(69, 85, 89, 255);
    public static readonly Color32 DarkModalBottomRight = new(36, 36, 48, 255);
    /// <summary>
    /// An alias, so changing DarkModalBottom also changes the border.
    /// </summary>
    public static readonly Color32 DarkModalBorder = DarkModalBottom;
    public static readonly Color32 StatusPopUpText = new(251, 239, 77, 255);
    public static readonly Vector2Int StatusPopUpCenter = new(160, 73);
    /// <summary>
    /// The three rest rows sit 24 pixels apart (67, 91, 115) and touch each other.
    /// </summary>
    public static readonly RectInt RestCampHeaderRectangle = new(82, 67, 155, 24);
    public static readonly RectInt RestCampForAWhileRectangle = new(82, 91, 155, 24);
    public static readonly RectInt RestUntilFullyHealedRectangle = new(82, 115, 155, 24);
    public static readonly RectInt RestDurationModalRectangle = new(46, 58, 228, 32);
    public static readonly RectInt RestElapsedTextRectangle = new(0, 18, 320, 12);
    public static readonly RectInt ServicePurchaseConfirmationRectangle = new(46, 58, 228, 78);
    public static readonly RectInt ServicePurchaseYesRectangle = new(58, 108, 96, 20);
    public static readonly RectInt ServicePurchaseNoRectangle = new(166, 108, 96, 20);
    public static readonly RectInt JournalTextRectangle = new(30, 30, 260, 134);
    public static readonly RectInt JournalMoreRectangle = new(263, 160, 57, 40);
    public static readonly RectInt CinematicSubtitleRectangle = new(0, 167, 320, 32);
    public static readonly RectInt DialogueResponsePanelRectangle = new(36, 22, 248, 104);
    public static readonly RectInt DialogueResponseTextRectangle = new(42, 28, 236, 92);
    public static readonly RectInt PauseSoundValueRectangle = new(42, 90, 25, 14);
    public static readonly RectInt PauseMusicValueRectangle = new(115, 90, 25, 14);
    public static readonly RectInt PauseSettingsButtonRectangle = new(162, 88, 145, 15);
    public static readonly RectInt InventoryListRectangle = new(8, 54, 154, 71);
    public static readonly RectInt InventoryScrollDownRectangle = new(7, 126, 24, 14);
    public static readonly RectInt InventoryScrollUpRectangle = new(139, 126, 24, 14);
    public static readonly RectInt InventoryDetailRectangle = new(8, 145, 154, 31);
    public static readonly RectInt InventoryEquipmentButtonRectangle = new(51, 38, 65, 12);
    public static readonly RectInt LootPopupRectangle = new(56, 10, 200, 100);
    public static readonly RectInt LootListRectangle = new(85, 34, 163, 63);
    public static readonly RectInt LootScrollUpRectangle = new(65, 19, 9, 9);
    public static readonly RectInt LootScrollDownRectangle = new(65, 92, 9, 9);
    public static readonly RectInt SaveLoadListRectangle = new(2, 2, 316, 139);
    public static readonly RectInt HudFrameRectangle = new(0, 147, 320, 53);
    public static readonly RectInt HudWorldRectangle = new(0, 0, 320, 147);
    public static readonly RectInt HudPortraitRectangle = new(14, 166, 40, 29);
    public static readonly RectInt HudFatigueRectangle = new(57, 168, 4, 26);
    public static readonly RectInt HudHealthRectangle = new(67, 168, 4, 26);
    public static readonly RectInt HudMagickaRectangle = new(77, 168, 4, 26);
    public static readonly RectInt ModernMinimalStatusClusterRectangle = new(14, 166, 68, 29);
    public static readonly RectInt HudCompassRectangle = new(141, 0, 38, 17);
    /// <summary>
    /// The same rectangle as HudPortraitRectangle, so clicking the portrait opens the character
    /// screen.
    /// </summary>
    public static readonly RectInt HudCharacterButton = new(14, 166, 40, 29);
    /// <summary>
    /// The eight buttons form a grid of 4 columns (x 88, 118, 147, 177) by 2 rows (y 151, 175).
    /// </summary>
    public static readonly RectInt HudWeaponButton = new(88, 151, 29, 22);
    public static readonly RectInt HudAutomapButton = new(118, 151, 29, 22);
    public static readonly RectInt HudStealButton = new(147, 151, 29, 22);
    public static readonly RectInt HudStatusButton = new(177, 151, 29, 22);
    public static readonly RectInt HudSpellbookButton = new(88, 175, 29, 22);
    public static readonly RectInt HudJournalButton = new(118, 175, 29, 22);
    public static readonly RectInt HudInventoryButton = new(147, 175, 29, 22);
    public static readonly RectInt HudRestButton = new(177, 175, 29, 22);
    public static readonly RectInt HudMessageScrollUpButton = new(208, 150, 9, 9);
    public static readonly RectInt HudMessageScrollDownButton = new(208, 191, 9, 9);
    public static readonly RectInt HudMessageRectangle = new(220, 151, 92, 45);
    public static readonly RectInt WaterViewportRectangle = new(0, 47, 320, 100);
    public static readonly RectInt DescriptiveViewportTextRectangle = new(22, 20, 276, 52);
    public static readonly RectInt ContinentalWorldMapInformationRectangle = new(18, 156, 284, 40);
    /// <summary>
    /// Yes spans x 105 to 209 and No x 210 to 319, so the two meet without overlapping.
    /// </summary>
    public static readonly RectInt SaveOverwriteYesRectangle = new(105, 162, 105, 38);
    public static readonly RectInt SaveOverwriteNoRectangle = new(210, 162, 110, 38);
    /// <summary>
    /// Four 80-pixel columns cover the full 320 width at y 162.
    /// </summary>
    public static readonly RectInt SaveActionSaveRectangle = new(0, 162, 80, 38);
    public static readonly RectInt SaveActionLoadRectangle = new(80, 162, 80, 38);
    public static readonly RectInt SaveActionDeleteRectangle = new(160, 162, 80, 38);
    public static readonly RectInt LoadMenuDeleteRectangle = new(158, 169, 59, 24);
    public static readonly RectInt SaveActionExitRectangle = new(240, 162, 80, 38);
    public static readonly RectInt WorldMapTravelButtonRectangle = new(53, 167, 18, 28);
    public static readonly RectInt WorldMapSearchButtonRectangle = new(34, 167, 18, 28);
    public static readonly RectInt WorldMapExitButtonRectangle = new(72, 167, 18, 28);
    public static readonly RectInt MapLocalTabRectangle = new(4, 2, 72, 16);
    public static readonly RectInt MapWorldTabRectangle = new(80, 2, 78, 16);
    public static readonly RectInt AutomapTitleRectangle = new(12, 20, 220, 12);
    public static readonly RectInt AutomapMapRectangle = new(25, 40, 180, 126);
    public static readonly RectInt AutomapNotesRectangle = new(236, 68, 78, 70);
    public static readonly RectInt AutomapNotesPreviousRectangle = new(236, 142, 37, 12);
    public static readonly RectInt AutomapNotesNextRectangle = new(277, 142, 37, 12);
    public static readonly RectInt AutomapZoomOutRectangle = new(25, 170, 22, 12);
    public static readonly RectInt AutomapZoomInRectangle = new(50, 170, 22, 12);
    public static readonly RectInt AutomapFitRectangle = new(75, 170, 35, 12);
    public static readonly RectInt AutomapCompassNorthRectangle = new(270, 18, 18, 18);
    public static readonly RectInt AutomapCompassSouthRectangle = new(270, 48, 18, 18);
    public static readonly RectInt AutomapCompassWestRectangle = new(246, 34, 20, 18);
    public static readonly RectInt AutomapCompassEastRectangle = new(290, 34, 20, 18);
    public static readonly RectInt AutomapCompassCenterRectangle = new(267, 34, 22, 18);
    public static readonly RectInt AutomapExitRectangle = new(240, 160, 66, 28);
    public static readonly RectInt OriginalDiagnosticRectangle = new(3, 3, 112, 20);
    /// <summary>
    /// Seven entries, in the same order and length as the female table. Only the second and last
    /// positions differ.
    /// </summary>
    private static readonly Vector2Int[] regionalArmorRatingPositions =
    {
        new(200, 51),
        new(178, 74),
        new(198, 117),
        new(290, 35),
        new(206, 35),
        new(205, 21),
        new(217, 154)
    };
    private static readonly Vector2Int[] femaleRegionalArmorRatingPositions =
    {
        new(200, 51),
        new(207, 70),
        new(198, 117),
        new(290, 35),
        new(206, 35),
        new(205, 21),
        new(197, 149)
    };
    public static readonly RectInt SpellbookDetailsRectangle = new(114, 180, 57, 20);
    public static readonly RectInt SpellbookDeleteRectangle = new(124, 174, 70, 10);
    public static readonly RectInt SpellbookNextRectangle = new(6, 184, 67, 16);
    public static readonly RectInt SpellbookPreviousRectangle = new(92, 184, 80, 16);
    public static readonly RectInt SpellbookPageRectangle = new(201, 184, 73, 16);
    public static readonly RectInt SpellbookExitRectangle = new(282, 184, 38, 16);
    public static readonly RectInt SpellmakerEditorUpRectangle = new(292, 44, 12, 12);
    public static readonly RectInt SpellmakerEditorDownRectangle = new(292, 148, 12, 12);
    public static readonly RectInt SpellmakerEditorDoneRectangle = new(220, 181, 74, 13);
}

// built copy: ArenaClassicRaceCreationV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
/// <summary>
/// Right text defaults to empty, so a line without a second column needs only text and colour.
/// </summary>
public sealed class ArenaClassicInventoryLineV02
{
    public string Text { get; }
    public string RightText { get; }
    public Color32 Color { get; }

    public ArenaClassicInventoryLineV02(
        string text,
        Color32 color,
        string rightText = "")
    {
        Text = text;
        Color = color;
        RightText = rightText;
    }
}
#endif

// built copy: ArenaClassicRaceCreationV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
/// <summary>
/// Read-only record of one drawn stat value: its text, font, target box, origin and measured width.
/// </summary>
public sealed class ArenaStatScreenDrawTraceV01
{
    public ArenaStatScreenFieldIdV01 FieldId { get; }
    public string FormattedText { get; }
    public string BitmapFont { get; }
    public RectInt ValueRectangle { get; }
    public Vector2Int DrawOrigin { get; }
    public int MeasuredWidth { get; }
    public RectInt OccupiedBounds { get; }

    public ArenaStatScreenDrawTraceV01(
        ArenaStatScreenFieldIdV01 fieldId,
        string formattedText,
        string bitmapFont,
        RectInt valueRectangle,
        Vector2Int drawOrigin,
        int measuredWidth,
        RectInt occupiedBounds)
    {
        FieldId = fieldId;
        FormattedText = formattedText;
        BitmapFont = bitmapFont;
        ValueRectangle = valueRectangle;
        DrawOrigin = drawOrigin;
        MeasuredWidth = measuredWidth;
        OccupiedBounds = occupiedBounds;
    }
}
#endif

// built copy: ArenaClassicRaceCreationV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
public sealed class ArenaInGameCharacterSheetDrawTraceV01
{
    public ArenaInGameCharacterSheetFieldIdV01 FieldId { get; }
    public string FormattedText { get; }
    public RectInt ValueRectangle { get; }
    public Vector2Int DrawOrigin { get; }
    public int MeasuredWidth { get; }

    public ArenaInGameCharacterSheetDrawTraceV01(
        ArenaInGameCharacterSheetFieldIdV01 fieldId,
        string formattedText,
        RectInt valueRectangle,
        Vector2Int drawOrigin,
        int measuredWidth)
    {
        FieldId = fieldId;
        FormattedText = formattedText;
        ValueRectangle = valueRectangle;
        DrawOrigin = drawOrigin;
        MeasuredWidth = measuredWidth;
    }
}
#endif

// built copy: ArenaClassicRaceCreationV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
public sealed class ArenaSourceJournalLineV01(string text, bool special)
{
    public string Text { get; } = text;
    public bool Special { get; } = special;
}
#endif

// built copy: ArenaClassicRaceCreationV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
/// <summary>
/// HasMore tells whether another page follows. The flag is set independently of how many lines the
/// page holds.
/// </summary>
public sealed class ArenaSourceJournalPageV01(IReadOnlyList<ArenaSourceJournalLineV01> lines, bool hasMore)
{
    public IReadOnlyList<ArenaSourceJournalLineV01> Lines { get; } = lines;
    public bool HasMore { get; } = hasMore;
}
#endif

public sealed class ArenaKeyboardMenuFocusV01
{
    private readonly List<RectInt> targets = [];
    private readonly List<RectInt> renderedTargets = [];
    private string context = "";
    private bool enabled;
    private bool arrowsSelect;
    private bool collecting;
    private RectInt? focused;
    private RectInt? pending;
    private int pendingFrame = -1;

    public int ConsumedFrame { get; private set; } = -1;
    public bool HasFocus => enabled && focused.HasValue;
    public RectInt? Focused => HasFocus ? focused : null;

    /// <summary>
    /// Call once per IMGUI event, before the screen draws. An empty context disables focus, while
    /// Tab and Enter pass through untouched. Any change of context drops all targets and focus, so
    /// focus never carries over between screens.
    /// </summary>
    public void Begin(string nextContext, bool useArrows, Event input, int frame)
    {
        enabled = nextContext.Length > 0;
        arrowsSelect = useArrows;
        if (!string.Equals(context, nextContext, StringComparison.Ordinal))
        {
            context = nextContext;
            targets.Clear();
            focused = pending = null;
        }
        // A pending activation is valid only for the frame it was set in, so a press that went
        // unhandled cannot fire later.
        if (pendingFrame != frame)
        {
            pending = null;
        }
        // Targets are gathered only on the Layout pass. Other passes keep the list from the last
        // layout, so Register calls made while handling a key do not change the order.
        collecting = enabled && input.type == EventType.Layout;
        if (collecting)
        {
            renderedTargets.Clear();
        }
        if (!enabled)
        {
            return;
        }
        switch (input.type)
        {
            case EventType.MouseDown:
            case EventType.MouseDrag:
            case EventType.ScrollWheel:
                CancelFocus();
                return;
        }
        // With no registered targets the key is left unconsumed for other handlers.
        if (input.type != EventType.KeyDown || targets.Count == 0)
        {
            return;
        }
        // Character-oriented screens type letters/numbers; cardinal keys remain movement there.
        if (!arrowsSelect && (input.keyCode is KeyCode.UpArrow or KeyCode.DownArrow or KeyCode.LeftArrow or KeyCode.RightArrow))
        {
            CancelFocus();
            return;
        }
        var direction = input.keyCode == KeyCode.Tab ? input.shift ? -1 : 1
            : arrowsSelect && input.keyCode is KeyCode.UpArrow or KeyCode.LeftArrow ? -1
            : arrowsSelect && input.keyCode is KeyCode.DownArrow or KeyCode.RightArrow ? 1 : 0;
        if (direction != 0)
        {
            var index = focused.HasValue ? targets.IndexOf(focused.Value) : -1;
            // Entering a registry from the unfocused state chooses the edge unambiguously.
            index = index < 0 ? direction > 0 ? 0 : targets.Count - 1
                : (index + direction + targets.Count) % targets.Count;
            focused = targets[index];
        }
        else if (focused.HasValue && input.keyCode is KeyCode.Return or KeyCode.KeypadEnter or KeyCode.Space)
        {
            pending = focused;
            pendingFrame = frame;
        }
        else
        {
            return;
        }
        // Only navigation and activation keys reach this point. Other keys return above and stay
        // available.
        ConsumedFrame = frame;
        input.Use();
    }

    /// <summary>
    /// Registration order is the Tab order. Empty rectangles are skipped. Duplicates are skipped
    /// too, because IndexOf finds only the first copy and cycling would stall on it.
    /// </summary>
    public void Register(RectInt region)
    {
        if (collecting && region.width > 0 && region.height > 0 && !renderedTargets.Contains(region))
        {
            renderedTargets.Add(region);
        }
    }

    /// <summary>
    /// Must follow a Begin that saw Layout. Focus on a rectangle that is no longer drawn is
    /// cleared, not kept pointing at something invisible.
    /// </summary>
    public void End()
    {
        if (!collecting)
        {
            return;
        }
        targets.Clear();
        targets.AddRange(renderedTargets);
        if (focused.HasValue && !targets.Contains(focused.Value))
        {
            focused = pending = null;
        }
        collecting = false;
    }

    public void CancelFocus()
    {
        focused = pending = null;
    }

    public bool HasPending(int frame)
    {
        return enabled && pending.HasValue && pendingFrame == frame;
    }

    public bool PendingMatches(RectInt region, int frame)
    {
        return HasPending(frame) && pending == region;
    }

    /// <summary>
    /// The pending target's centre, rounded to whole pixels. ServicePurchaseYesRectangle
    /// (58,108,96,20) gives (106,118). With nothing pending it is (-1,-1), which lies outside every
    /// rectangle here.
    /// </summary>
    public Vector2Int PendingPoint => pending.HasValue
        ? Vector2Int.RoundToInt(pending.Value.center) : new Vector2Int(-1, -1);

    public void Consume()
    {
        pending = null;
    }

    /// <summary>
    /// Callers check this before treating these keys as game input. Arrows count only when they
    /// select.
    /// </summary>
    public bool OwnsKey(KeyCode key)
    {
        if (!HasFocus)
        {
            return false;
        }
        return key is KeyCode.Tab or KeyCode.Return or KeyCode.KeypadEnter or KeyCode.Space
            || (arrowsSelect && key is KeyCode.UpArrow or KeyCode.DownArrow or KeyCode.LeftArrow or KeyCode.RightArrow);
    }
}

// built copy: ArenaClassicRaceCreationV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
public sealed class ArenaClassicInputOwnershipV01
{
    /// <summary>
    /// Increases by one on every EnterState. Owner generations are compared against it.
    /// </summary>
    public int StateGeneration { get; private set; }
    public int PointerDownOwnerGeneration { get; private set; } = -1;
    public int PointerUpOwnerGeneration { get; private set; } = -1;
    public bool WaitingForRelease { get; private set; }
    public bool ClickConsumed { get; private set; }
    public bool CanAcceptPointer => !WaitingForRelease && !ClickConsumed;

    /// <summary>
    /// Starts a new screen state. A press already held on entry is credited to the previous
    /// generation, and input stays blocked until release. So a click that began on the old screen
    /// never reaches this one. With state 3 and the button held while entering state 4, down-owner
    /// becomes 3.
    /// </summary>
    public void EnterState(bool pointerIsDown)
    {
        StateGeneration++;
        WaitingForRelease = pointerIsDown;
        ClickConsumed = pointerIsDown;
        if (pointerIsDown)
        {
            PointerDownOwnerGeneration = StateGeneration - 1;
        }
    }

    /// <summary>
    /// While the button is held nothing changes. The first release clears the block. If that press
    /// was blocked or taken, the release is credited to the current generation, so in the example
    /// above up-owner becomes 4.
    /// </summary>
    public void ObservePointer(bool pointerIsDown)
    {
        if (pointerIsDown)
        {
            return;
        }
        if (WaitingForRelease || ClickConsumed)
        {
            PointerUpOwnerGeneration = StateGeneration;
        }
        WaitingForRelease = false;
        ClickConsumed = false;
    }

    /// <summary>
    /// Accepts at most one press per hold. The flag stays set until ObservePointer sees a release,
    /// so later calls return false.
    /// </summary>
    public bool TryConsumePointerDown()
    {
        if (!CanAcceptPointer)
        {
            return false;
        }
        ClickConsumed = true;
        PointerDownOwnerGeneration = StateGeneration;
        return true;
    }
}
#endif
