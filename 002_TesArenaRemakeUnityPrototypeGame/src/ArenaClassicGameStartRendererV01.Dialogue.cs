/*
 * Draws Arena-style windows onto the shared Compositor canvas: the logbook, cinematic subtitles,
 * citizen and quest dialogue, save/load, both character sheets and the automap. Paging helpers
 * split text into line groups, either by a fixed character width (subtitles) or by font metrics
 * against a target rectangle (dialogue and descriptive text). Screens start from ComposeSource's
 * background or a Transparent clear and then draw text; dialogue windows are drawn inside
 * DrawDitheredLayer with an open-progress value. The public rectangle methods use the same bounds
 * helpers as the draw code, so their rows line up with what is drawn. The in-game sheet rebuilds
 * lastInGameCharacterSheetDrawTrace on each call, recording where every field's value was placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using Range = System.Range;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Owns every original runtime window in logo, title, cinematic, save, and pause journeys.
/// Unity receives only completed Arena pixels and reports semantic input for the foundation.
/// </summary>
public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
{
    /// <summary>
    /// Draws the LOGBOOK background, then one page produced by SourceJournalPages; an empty logbook
    /// gets a centered placeholder line instead of pages.
    /// </summary>
    public void ComposeJournal(IReadOnlyList<string> entryLines, int pageIndex = 0)
    {
        ComposeSource("LOGBOOK");
        var font = Compositor.Font("ARENAFNT");
        IReadOnlyList<ArenaSourceJournalPageV01> pages = SourceJournalPages(entryLines);
        if (pages.Count == 0)
        {
            Compositor.Canvas.DrawCenteredText(font, "Your logbook is empty.", SaveSlotCenterX, 100, Compositor.DefaultPaletteColor(97));
            return;
        }

        // The early return guarantees at least one page, so the clamp range is valid; with 4
        // pages, index -3 shows page 0 and index 9 shows page 3.
        ArenaSourceJournalPageV01 page = pages[Math.Clamp(pageIndex, 0, pages.Count - 1)];
        int y = JournalTextRectangle.y;
        foreach (ArenaSourceJournalLineV01 line in page.Lines)
        {
            // Special lines use palette 16 and advance 16 px, normal lines use palette 73 and
            // advance 8 px; a special line then two normal lines from top Y land at Y, Y+16 and
            // Y+24.
            Compositor.Canvas.DrawText(font, line.Text, JournalTextRectangle.x, y,
                Compositor.DefaultPaletteColor(line.Special ? (byte)16 : (byte)73));
            y += line.Special ? 16 : 8;
        }

        // The continuation marker sits at x 270 on the first subtitle line's y, not inside the
        // journal rectangle.
        if (page.HasMore)
        {
            Compositor.Canvas.DrawText(font, "More...", 270, CinematicSubtitleFirstLineY, Compositor.DefaultPaletteColor(15));
        }
    }

    /// <summary>
    /// Returns newline-joined pages of up to three greedily wrapped lines, breaking only at spaces;
    /// empty or whitespace text yields no pages rather than one empty page.
    /// </summary>
    public IReadOnlyList<string> SourceCinematicSubtitlePages(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // CR and LF become spaces and runs of spaces collapse to one, so every break point is a
        // single space and the text never starts with one.
        string remaining = string.Join(" ", text.Replace("\r", " ").Replace("\n", " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var wrappedLines = new List<string>();
        // The loop runs only while the text is longer than the limit, so index
        // CinematicSubtitleCharactersPerLine is always a valid character to test.
        while (remaining.Length > CinematicSubtitleCharactersPerLine)
        {
            int split = CinematicSubtitleCharactersPerLine;
            // Walks back from the limit to the nearest space; with a limit of 10, "aaaa bbbbbb cc"
            // has 'b' at index 10, backs up to index 4 and emits "aaaa", leaving "bbbbbb cc" as
            // the last line.
            while (split > 0 && remaining[split] != ' ')
            {
                split--;
            }
            // Reaching index 0 means no space occurs within the first limit+1 characters, i.e. a
            // single word longer than a line, which throws instead of being cut mid-word.
            if (split == 0)
            {
                throw new InvalidOperationException("SOURCE_CINEMATIC_WORD_EXCEEDS_60_CHARACTER_WRAP");
            }
            wrappedLines.Add(remaining[..split]);
            // Skips the space at the break so the next line starts with a word.
            remaining = remaining[(split + 1)..];
        }
        if (remaining.Length > 0)
        {
            wrappedLines.Add(remaining);
        }

        var pages = new List<string>();
        // Groups wrapped lines in threes: 7 lines give pages of 3, 3 and 1 lines.
        for (int line = 0; line < wrappedLines.Count; line += 3)
        {
            pages.Add(string.Join("\n", wrappedLines.Skip(line).Take(3)));
        }
        return pages;
    }

    public bool CinematicSubtitleFits(string text)
    {
        // Checks text that is already broken into lines: whitespace counts as fitting, otherwise
        // it needs at most three lines, each within the character limit and the measured draw
        // width of the subtitle rectangle.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        // CR characters are dropped before splitting on LF, so CRLF text counts the same lines as
        // LF text.
        string[] lines = text.Replace("\r", string.Empty).Split('\n');
        var font = Compositor.Font("ARENAFNT");
        return lines.Length <= 3 && lines.All(line =>
            line.Length <= CinematicSubtitleCharactersPerLine
            && font.MeasureSourceDraw(line) <= CinematicSubtitleRectangle.width);
    }

    public IReadOnlyList<string> SourceDialoguePages(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Dialogue text is required.", nameof(text));
        }
        var font = Compositor.Font("ARENAFNT");
        // Wrapping is done by the canvas against the response text width; the page size then comes
        // from how many rows fit vertically.
        IReadOnlyList<string> wrapped = Compositor.Canvas.WrappedLines(font, text,
            DialogueResponseTextRectangle.width);
        int rows = Math.Max(1, (DialogueResponseTextRectangle.height - font.Height) / Math.Max(1, font.LineHeight) + 1);
        var pages = new List<string>();
        for (int line = 0; line < wrapped.Count; line += rows)
        {
            pages.Add(string.Join("\n", wrapped.Skip(line).Take(rows)));
        }
        // If wrapping yields no lines, one empty page is returned so callers always get at least
        // one page.
        if (pages.Count == 0)
        {
            pages.Add(string.Empty);
        }
        return pages;
    }

    /// <summary>Reconstructs source TEENYFNT event-display pages reached by conversation.</summary>
    public IReadOnlyList<string> SourceDescriptiveTextPages(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Descriptive text is required.", nameof(text));
        }

        // Same paging scheme as SourceDialoguePages, but with the descriptive font and the
        // descriptive viewport rectangle.
        var font = Compositor.Font(DescriptiveViewportTextFontId);
        IReadOnlyList<string> wrapped = Compositor.Canvas.WrappedLines(font, text,
            DescriptiveViewportTextRectangle.width);
        int rows = Math.Max(1, (DescriptiveViewportTextRectangle.height - font.Height) / Math.Max(1, font.LineHeight) + 1);
        var pages = new List<string>();
        for (int line = 0; line < wrapped.Count; line += rows)
        {
            pages.Add(string.Join("\n", wrapped.Skip(line).Take(rows)));
        }

        if (pages.Count == 0)
        {
            pages.Add(string.Empty);
        }
        return pages;
    }

    /// <summary>Measures FCTR_POP saying text independently from the fixed NPC menu row.</summary>
    public RectInt SourceDialogueResponseBounds(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Dialogue text is required.", nameof(text));
        }
        var font = Compositor.Font("ARENAFNT");
        // At least one line is assumed, so even text that wraps to nothing gets a minimum-height
        // panel.
        int lines = Math.Max(1, Compositor.Canvas.WrappedLines(font, text,
            DialogueResponseTextRectangle.width).Count);
        // Height is 12 px of padding plus one line height per line, clamped between 32 and the
        // full panel height; 3 lines at height 9 give 39.
        int height = Math.Clamp(lines * Math.Max(1, font.LineHeight) + 12, 32,
            DialogueResponsePanelRectangle.height);
        // The panel is centered on the vertical midpoint of DialogueResponsePanelRectangle and
        // keeps its x and width; a panel at y 100 with height 60 puts a 39-px box at 130 - 19 =
        // 111.
        int bottom = DialogueResponsePanelRectangle.y + (DialogueResponsePanelRectangle.height / 2);
        return new RectInt(DialogueResponsePanelRectangle.x, bottom - height / 2,
            DialogueResponsePanelRectangle.width, height);
    }

    /// <summary>Reconstructs FCTR_POP's native seventh-option pager window.</summary>
    public static int CitizenDialogueFirstVisibleChoice(int count, int selectedChoice) =>
        count <= 7 ? 0 : Math.Clamp(selectedChoice, 0, count - 1) / 6 * 6;

    /// <summary>
    /// Up to seven choices show on one page starting at 0; above seven, pages hold six choices
    /// starting at the multiple of six that contains the clamped selection. With 15 choices and
    /// selection 13, first is 12 and visible is min(6, 3) = 3.
    /// </summary>
    public static int CitizenDialogueVisibleChoiceCount(int count, int selectedChoice) =>
        Math.Min(count <= 7 ? 7 : 6, Math.Max(0, count - CitizenDialogueFirstVisibleChoice(count, selectedChoice)));

    public static RectInt CitizenDialogueViewportRectangle(int width, int count)
    {
        // Paged menus get at least 180 px so the pager label fits. Height counts a title row, up
        // to 7 (or 6 when paged) choice rows and a pager row at 24 px each: 5 choices give 144, 10
        // give 192. The box is centered on SaveSlotCenterX and y 100.
        width = Math.Clamp(width, count > 7 ? 180 : 80, 300);
        int height = (1 + Math.Min(count, count > 7 ? 6 : 7) + (count > 7 ? 1 : 0)) * 24;
        return new RectInt(SaveSlotCenterX - width / 2, 100 - height / 2, width, height);
    }

    private RectInt CitizenDialogueMenuBounds(string title, IReadOnlyList<string> choices)
    {
        // Only the width of the title-inclusive source bounds is kept; the height is recomputed
        // for the paged view.
        RectInt source = SourceDialogueMenuBounds(title, choices, true);
        return CitizenDialogueViewportRectangle(source.width, choices.Count);
    }

    /// <summary>Vertical bounds of one actual DialogChoiceRow in source screen pixels.</summary>
    public RectInt CitizenDialogueChoiceRectangle(string title, IReadOnlyList<string> choices, int index, int selectedChoice = 0)
    {
        int first = CitizenDialogueFirstVisibleChoice(choices.Count, selectedChoice);
        int visible = CitizenDialogueVisibleChoiceCount(choices.Count, selectedChoice);
        // Choices off the current page return a zero rectangle, so callers can tell them apart
        // from hit-testable rows.
        if (index < first || index >= first + visible) return default;
        RectInt bounds = CitizenDialogueMenuBounds(title, choices);
        // Row 0 is the title, hence the +1; with first 6, index 8 sits at row 3, 72 px below the
        // top.
        return new RectInt(bounds.x, bounds.y + (index - first + 1) * 24, bounds.width, 24);
    }

    public RectInt CitizenDialoguePageRectangle(string title, IReadOnlyList<string> choices)
    {
        // A pager row exists only above seven choices and is always the last 24-px row of the
        // menu.
        if (choices.Count <= 7) return default;
        RectInt bounds = CitizenDialogueMenuBounds(title, choices);
        return new RectInt(bounds.x, bounds.yMax - 24, bounds.width, 24);
    }

    private void DrawCitizenDialogueMenu(string title, IReadOnlyList<string> choices, int selectedChoice,
        float openProgress)
    {
        RectInt bounds = CitizenDialogueMenuBounds(title, choices);
        int first = CitizenDialogueFirstVisibleChoice(choices.Count, selectedChoice);
        int visible = CitizenDialogueVisibleChoiceCount(choices.Count, selectedChoice);
        var font = Compositor.Font("ARENAFNT");
        // Everything is drawn inside the dithered layer so the title, choices and pager open
        // together with openProgress.
        DrawDitheredLayer(bounds, openProgress, () =>
        {
            DrawSourceDialogueRow(bounds, 0, title, font);
            for (int visibleIndex = 0; visibleIndex < visible; visibleIndex++)
            {
                int choiceIndex = first + visibleIndex;
                DrawSourceDialogueRow(bounds, visibleIndex + 1, choices[choiceIndex], font);
                if (choiceIndex == selectedChoice)
                {
                    // The selection marker is drawn 8 px in from the left edge and centered
                    // vertically in its 24-px row.
                    Compositor.Canvas.DrawText(font, ">", bounds.x + 8,
                        bounds.y + (visibleIndex + 1) * 24 + (24 - font.Height) / 2, SheetChoice, true);
                }
            }
            // When paged, the title plus six choices fill rows 0 to 6, so the pager is always row
            // 7; a middle page of 15 reads "<  7-12 / 15  >".
            if (choices.Count > 7)
            {
                DrawSourceDialogueRow(bounds, 7, $"<  {first + 1}-{first + visible} / {choices.Count}  >", font);
            }
        });
    }

    /// <summary>Vertical bounds of an individual quest conversation choice window.</summary>
    public RectInt QuestDialogueChoiceRectangle(IReadOnlyList<string> choices, int index)
    {
        // Quest menus have no title row, so index 0 is the top row; index is not range-checked
        // here.
        RectInt bounds = SourceDialogueMenuBounds("", choices, false);
        return new RectInt(bounds.x, bounds.y + index * 24, bounds.width, 24);
    }

    /// <summary>Draws FCTR_POP's seven-choice page, including its v07 edited reply.</summary>
    public void ComposeCitizenDialogue(string citizenName, string text,
        ArenaCitizenConversationStageV01 stage,
        IReadOnlyList<string> choices, int selectedChoice, float openProgress = 1f)
    {
        // All three arguments are validated before the canvas is touched, so a failed call leaves
        // the previous frame intact.
        if (string.IsNullOrWhiteSpace(citizenName))
        {
            throw new ArgumentException("Citizen name is required.", nameof(citizenName));
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Dialogue text is required.", nameof(text));
        }
        if (stage == ArenaCitizenConversationStageV01.None)
        {
            throw new ArgumentOutOfRangeException(nameof(stage));
        }

        // Clearing to Transparent leaves only the window pixels on the canvas.
        Compositor.Canvas.Clear(Transparent);
        // The Farewell stage shows only the reply panel; every other stage shows the menu with the
        // reply text as its title row.
        if (stage == ArenaCitizenConversationStageV01.Farewell)
        {
            DrawSourceDialogueResponse(text, openProgress);
            return;
        }

        DrawCitizenDialogueMenu(text, choices, selectedChoice, openProgress);
    }

    /// <summary>Draws FCTR_RUMO/RUMORS.CIF's static dark descriptive/reply frames.</summary>
    public void ComposeQuestDialogue(string speakerName, string text,
        IReadOnlyList<string> choices, int selectedChoice, bool showChoices, float openProgress = 1f)
    {
        // Choices are required even when only the response panel will be drawn.
        if (string.IsNullOrWhiteSpace(speakerName) || string.IsNullOrWhiteSpace(text)
            || choices.Count == 0)
        {
            throw new ArgumentException("Quest dialogue requires a speaker, source text, and choices.");
        }

        Compositor.Canvas.Clear(Transparent);
        // showChoices picks a title-less choice menu; otherwise the text is shown in the response
        // panel.
        if (showChoices)
        {
            DrawSourceDialogueMenu("", choices, selectedChoice, false, openProgress);
        }
        else
        {
            DrawSourceDialogueResponse(text, openProgress);
        }
    }

    private RectInt SourceDialogueMenuBounds(string title, IReadOnlyList<string> choices, bool includeTitle)
    {
        // Throws on null or empty choices; both citizen and quest geometry pass through here, so
        // they fail the same way.
        if (choices == null || choices.Count == 0)
        {
            throw new ArgumentException("Dialogue choices are required.", nameof(choices));
        }
        var font = Compositor.Font("ARENAFNT");
        // Null choice strings, and a null title, are measured as empty instead of throwing.
        int width = choices.Max(choice => font.Measure(choice ?? string.Empty));
        if (includeTitle)
        {
            width = Math.Max(width, font.Measure(title ?? string.Empty));
        }
        // Adds 68 px of margin to the widest text and clamps to 80 to 300; the width is then
        // rounded up to even so width / 2 centers exactly, e.g. text 101 gives 169, then 170.
        width = Math.Clamp(width + 68, 80, 300);
        if ((width & 1) != 0) width++;
        // Each row is 24 px, and the box is centered on SaveSlotCenterX and y 100.
        int height = (choices.Count + (includeTitle ? 1 : 0)) * 24;
        return new RectInt(
            SaveSlotCenterX - width / 2,
            100 - height / 2,
            width,
            height);
    }

    private void DrawSourceDialogueMenu(string title, IReadOnlyList<string> choices,
        int selectedChoice, bool includeTitle, float openProgress)
    {
        RectInt bounds = SourceDialogueMenuBounds(title, choices, includeTitle);
        var font = Compositor.Font("ARENAFNT");
        DrawDitheredLayer(bounds, openProgress, () =>
        {
            // The row counter only advances past the title when one is drawn, so choices shift
            // down one row when includeTitle is true.
            int row = 0;
            if (includeTitle)
            {
                DrawSourceDialogueRow(bounds, row++, title, font);
            }
            for (int choiceIndex = 0; choiceIndex < choices.Count; choiceIndex++)
            {
                int visibleRow = row++;
                DrawSourceDialogueRow(bounds, visibleRow, choices[choiceIndex], font);
                if (choiceIndex == selectedChoice)
                {
                    Compositor.Canvas.DrawText(font, ">", bounds.x + 8,
                        bounds.y + visibleRow * 24 + (24 - font.Height) / 2, SheetChoice, true);
                }
            }
        });
    }

    private void DrawSourceDialogueRow(RectInt bounds, int row, string text,
        ArenaClassicBitmapFontV01 font)
    {
        // Each row fills its own 24-px band with the dark pattern before centering the text, so
        // rows tile the menu bounds exactly.
        var rule = new RectInt(bounds.x, bounds.y + row * 24, bounds.width, 24);
        DrawSourceDarkPattern(rule);
        int textY = rule.y + (rule.height - font.Height) / 2;
        Compositor.Canvas.DrawCenteredText(font, text, rule.x + rule.width / 2, textY, SheetChoice, true);
    }

    private void DrawSourceDialogueResponse(string text, float openProgress)
    {
        var font = Compositor.Font("ARENAFNT");
        RectInt panel = SourceDialogueResponseBounds(text);
        // Text is inset 6 px on each side, which matches the 12 px of padding added in
        // SourceDialogueResponseBounds.
        var textBounds = new RectInt(
            panel.x + 6, panel.y + 6, panel.width - 12, panel.height - 12);
        DrawDitheredLayer(panel, openProgress, () =>
        {
            DrawSourceDarkPattern(panel);
            Compositor.Canvas.DrawWrapped(font, text, textBounds, SheetChoice, drawShadow: true);
        });
    }

    /// <summary>Classic Arena's remaining SAVELOAD.DAT-backed slots and original keyboard commands.</summary>
    public void ComposeSaveLoad(IReadOnlyList<string> slotLabels, int selectedSlot,
        bool overwritePending, bool deletePending = false, string deleteEntry = "",
        bool deleteRejected = false)
    {
        // Draws at most 10 slot labels; each label is centered on 8 + slot * SaveSlotStepY, with
        // its top placed half a glyph height above that. The selected slot uses SheetChoice.
        ComposeSource("LOADSAVE");
        var font = Compositor.Font("ARENAFNT");
        for (int slot = 0; slot < Math.Min(10, slotLabels.Count); slot++)
        {
            Color32 color = slot == selectedSlot ? SheetChoice : SheetText;
            int centerY = 8 + slot * SaveSlotStepY;
            Compositor.Canvas.DrawCenteredText(
                font, slotLabels[slot], SaveSlotCenterX, centerY - font.Height / 2,
                color, true);
        }
        // The delete prompt takes priority over the overwrite prompt, which takes priority over
        // the normal action row; a rejected entry swaps the prompt text, and the typed entry is
        // shown with a trailing underscore.
        if (deletePending)
        {
            DrawClippedText(font, deleteRejected ? "Type DELETE exactly:" : "Type DELETE to remove save:",
                new RectInt(6, 153, 308, 10), SheetChoice, true, false);
            Compositor.Canvas.DrawCenteredText(font, deleteEntry + "_", SaveSlotCenterX,
                172, SheetChoice, true);
        }
        else if (overwritePending)
        {
            DrawClippedText(font, "Overwrite?", new RectInt(10, 169, 90, 10), SheetChoice, true, false);
            Compositor.Canvas.DrawCenteredText(font, "Yes",
                SaveOverwriteYesRectangle.x + SaveOverwriteYesRectangle.width / 2, 169,
                SheetChoice, true);
            Compositor.Canvas.DrawCenteredText(font, "No",
                SaveOverwriteNoRectangle.x + SaveOverwriteNoRectangle.width / 2, 169,
                SheetChoice, true);
        }
        else
        {
            // Action labels are centered on the x midpoints of their hit rectangles at y 169, so
            // the drawn words line up with those regions.
            Compositor.Canvas.DrawCenteredText(font, "Save",
                SaveActionSaveRectangle.x + SaveActionSaveRectangle.width / 2, 169, SheetChoice, true);
            Compositor.Canvas.DrawCenteredText(font, "Load",
                SaveActionLoadRectangle.x + SaveActionLoadRectangle.width / 2, 169, SheetChoice, true);
            Compositor.Canvas.DrawCenteredText(font, "Delete",
                SaveActionDeleteRectangle.x + SaveActionDeleteRectangle.width / 2, 169, SheetChoice, true);
            Compositor.Canvas.DrawCenteredText(font, "Exit",
                SaveActionExitRectangle.x + SaveActionExitRectangle.width / 2, 169, SheetChoice, true);
        }
    }

    /// <summary>CHARACTER.CIF's allocated sheet; persisted attributes arrive from v01's scalar record.</summary>
    public void ComposeCharacterStatus(string name, string raceAndClass, IReadOnlyList<string> values)
    {
        // Name and race/class are clipped to fixed boxes; at most 15 value rows are drawn from y
        // 48, advancing by the font's line height.
        ComposeSource("CHARSTAT");
        const int ClassicStatusRowCount = 15;
        var font = Compositor.Font("ARENAFNT");
        DrawClippedText(font, name, new RectInt(10, 8, 94, 9), SheetText, false, false);
        DrawClippedText(font, raceAndClass, new RectInt(10, 18, 150, 9), SheetText, false, false);
        int y = 48;
        foreach (string value in values.Take(ClassicStatusRowCount))
        {
            DrawClippedText(font, value, new RectInt(10, y, 154, 9), SheetText, false, false);
            y += font.LineHeight;
        }
    }

    /// <summary>In-game CHARSHT permits only its bordered value rectangles, never stock label text.</summary>
    public void ComposeInGameCharacterStatus(string name, bool female, int raceId, int portraitIndex,
        TesArenaRemake.Foundation.RpgSystems.ArenaGlobalRpgStateV01 state,
        TesArenaRemake.Foundation.RpgSystems.ArenaGlobalRpgRegistryV01 registry,
        ArenaPaperDollCompositionV01 paperDoll = null)
    {
        // The trace is cleared first so it holds only this call's fields, and the field registry
        // is validated before any lookup.
        lastInGameCharacterSheetDrawTrace.Clear();
        TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldRegistryV01.Validate();
        // Without a paper doll the portrait composite is drawn; with one, the doll is drawn first
        // and the CHARSTAT sheet is blitted over it.
        if (paperDoll == null)
        {
            ComposeCharacterComposite(female, raceId, portraitIndex);
        }
        else
        {
            ComposePaperDoll(paperDoll);
            Compositor.Canvas.Blit(resources.First("CHARSTAT"), 0, 0,
                drawShadow: true);
        }
        var font = Compositor.Font("ARENAFNT");
        var statFont = Compositor.Font("CHARFNT");
        // Looks up the field's value rectangle, draws right- or left-aligned and records a trace
        // entry. For right alignment the recorded x is xMax - min(measured, width), e.g. xMax 100
        // and a 14-px value give 86, while an overlong value is recorded at bounds.x.
        void DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01 id, string value)
        {
            var registryField =
                TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldRegistryV01.ById(id);
            RectInt bounds = Native(registryField.ValueRectangle);
            int measured = statFont.Measure(value);
            int x = registryField.HorizontalAlignment ==
                TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetTextAlignmentV01.Right
                    ? bounds.xMax - Math.Min(measured, bounds.width)
                    : bounds.x;
            if (registryField.HorizontalAlignment ==
                TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetTextAlignmentV01.Right)
            {
                DrawRightAligned(statFont, value, bounds, SheetText, allowClip: false);
            }
            else
            {
                DrawClippedText(statFont, value, bounds, SheetText, false, false);
            }

            lastInGameCharacterSheetDrawTrace.Add(new ArenaInGameCharacterSheetDrawTraceV01(
                id, value, bounds, new Vector2Int(x, bounds.y), measured));
        }

        Compositor.Canvas.DrawText(font, name, 10, 8, SheetText);
        Compositor.Canvas.DrawText(font, registry.Race(state.RaceId).OriginalName, 10, 17, SheetText);
        Compositor.Canvas.DrawText(font, registry.Class(state.ClassId).OriginalName, 10, 26, SheetText);
        // Attribute keys and field ids are paired by index, so both arrays must keep the same
        // order and length; the loop bounds on attributeIds.
        string[] attributeIds = ["Strength","Intelligence","Willpower","Agility","Speed",
            "Endurance","Personality","Luck"];
        var attributeFields = new[]
        {
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Strength,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Intelligence,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Willpower,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Agility,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Speed,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Endurance,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Personality,
            TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Luck
        };
        for (int row = 0; row < attributeIds.Length; row++)
        {
            // Each stored encoded byte is converted with EncodedToPercentUnsigned before display.
            DrawSheetField(attributeFields[row], TesArenaRemake.Foundation.RpgSystems.ArenaGlobalRpgMathV01
                .EncodedToPercentUnsigned(state.AttributesEncoded[attributeIds[row]]).ToString());
        }

        byte willpower = state.AttributesEncoded["Willpower"];
        byte agility = state.AttributesEncoded["Agility"];
        byte endurance = state.AttributesEncoded["Endurance"];
        byte personality = state.AttributesEncoded["Personality"];
        // The heal modifier is computed once from Endurance and shown in both the rest
        // regeneration and fatigue recovery fields.
        int healModifier = TesArenaRemake.Foundation.GameStart.ArenaDerivedStatPresentationV05
            .HealModifier(endurance);
        // The format "+#;-#;0" prints 3 as "+3", -2 as "-2" and 0 as "0".
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Damage,
            state.Derived.StrengthDamageAddend.ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.MaximumHealth,
            state.Derived.MaximumHealth.ToString());
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Magicka,
            $"{state.Magicka}/{state.Derived.MaximumMagicka}");
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.MagicResist,
            TesArenaRemake.Foundation.GameStart.ArenaDerivedStatPresentationV05
                .MagicDefense(willpower).ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.ToHit,
            TesArenaRemake.Foundation.GameStart.ArenaDerivedStatPresentationV05.ToHit(agility).ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.ToDefend,
            TesArenaRemake.Foundation.GameStart.ArenaDerivedStatPresentationV05
                .ToDefend(agility).ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.RestHealthRegeneration,
            healModifier.ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.FatigueRecoveryAndMinimum,
            healModifier.ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Charisma,
            TesArenaRemake.Foundation.GameStart.ArenaDerivedStatPresentationV05.Charisma(personality).ToString("+#;-#;0"));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Health,
            $"{state.Health}/{state.Derived.MaximumHealth}");
        // Fatigue is formatted from its stored current and maximum values by
        // ArenaFatiguePresentationV01.
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Fatigue,
            ArenaFatiguePresentationV01.CurrentAndMaximum(state.FatigueStored,
                state.Derived.MaximumFatigueStored));
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Gold,
            state.Gold.ToString());
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Experience,
            state.Experience.ToString());
        DrawSheetField(TesArenaRemake.Foundation.PlayableRuntime.ArenaInGameCharacterSheetFieldIdV01.Level,
            state.DisplayLevel.ToString());
    }

    /// <summary>AUTOMAP.CIF's source text and native 2D/3D tab chrome; paging mechanics remain explicitly partial.</summary>
    public void ComposeAutomap(string levelName, string position, string facing,
        bool localTabHovered = false, bool worldTabHovered = false)
    {
        // Centers the level name at y 10, puts the position at (10, 181) and right-aligns the
        // facing in a 120-px box ending at x 310, then draws the 2D/3D tabs with their hover
        // states.
        ComposeSource("AUTOMAP");
        var font = Compositor.Font("ARENAFNT");
        Compositor.Canvas.DrawCenteredText(font, levelName, SaveSlotCenterX, 10, SheetChoice, true);
        Compositor.Canvas.DrawText(font, position, 10, 181, SheetText, true);
        DrawRightAligned(font, facing, new RectInt(190, 181, 120, 10), SheetText, true);
        DrawMapTabs(true, localTabHovered, worldTabHovered);
    }

}
