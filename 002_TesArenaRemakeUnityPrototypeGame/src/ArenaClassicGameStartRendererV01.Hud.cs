/*
 * Draws the gameplay HUD and several modal overlays (spellmaker editor, service menus, offers,
 * purchase confirmations, status pop-ups) onto the compositor's 320x200 canvas, then copies chosen
 * regions of that canvas to the screen with Unity IMGUI. ComposeHud repaints the canvas and
 * records visibility flags for water, lava, compass, descriptive text, rest text and diagnostic
 * text. The Present methods read those flags to decide which canvas regions to draw, so ComposeHud
 * must run before PresentHud or PresentModernMinimalHud in the same frame. Hit-test helpers map
 * logical 320x200 points to HUD actions, rest options and menu choices. Journal entries are
 * wrapped, stripped of markers and cut into fixed-size pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
{
    /// <summary>
    /// Draws a scrolling window of at most nine effect rows, each with "-" and "+" boxes, plus
    /// scroll arrows, a wrapped detail line and a Done button. The selected row and its adjust
    /// boxes use the choice colour, and all other rows use the plain text colour.
    /// </summary>
    public void OverlaySpellmakerEditor(IReadOnlyList<string> rows, int selected, string detail)
    {
        DrawSourceDarkPattern(new RectInt(12, 18, 296, 180));
        var standard = Compositor.Font("ARENAFNT");
        var small = Compositor.Font(DescriptiveViewportTextFontId);
        Compositor.Canvas.DrawCenteredText(standard, "EDIT EFFECTS", SaveSlotCenterX, 27, SheetChoice, true);
        // SpellmakerEditorStart picks the first visible row from the selection. The loop stops
        // after nine rows or at the list end, so with 12 rows and first = 3, rows 3 to 11 are
        // drawn.
        var first = SpellmakerEditorStart(selected, rows.Count);
        for (var visible = 0; visible < 9 && first + visible < rows.Count; visible++)
        {
            var rectangle = SpellmakerEditorRowRectangle(visible);
            var selectedRow = first + visible == selected;
            DrawClippedText(small, rows[first + visible], new(rectangle.x, rectangle.y + 2, 232, 9),
                selectedRow ? SheetChoice : SheetText, false, false);
            DrawServicePurchaseChoice(SpellmakerEditorAdjustRectangle(visible, false),
                "-", selectedRow, small);
            DrawServicePurchaseChoice(SpellmakerEditorAdjustRectangle(visible, true),
                "+", selectedRow, small);
        }
        // Both arrows are always drawn; the flag only highlights them. With 12 rows and first = 3,
        // up is highlighted (3 > 0) and down is not (3 + 9 = 12 is not below 12).
        DrawServicePurchaseChoice(SpellmakerEditorUpRectangle, "^", first > 0, small);
        DrawServicePurchaseChoice(SpellmakerEditorDownRectangle, "v", first + 9 < rows.Count, small);
        // Carriage returns become newlines so DrawWrapped breaks the detail text where the caller
        // placed them.
        Compositor.Canvas.DrawWrapped(small, detail.Replace('\r', '\n'),
            new(24, 164, 272, 15), SheetText, false);
        Compositor.Canvas.DrawText(small, "UP/DOWN SELECT; LEFT/RIGHT CHANGE", 24, 184, SheetText, false);
        DrawServicePurchaseChoice(SpellmakerEditorDoneRectangle, "Done", true, standard);
    }

    /// <summary>
    /// A blank title, a null choice list or an empty choice list throws ArgumentException before
    /// anything is drawn. Otherwise drawing is delegated to the shared dialogue menu with the same
    /// true flag that ServiceMenuChoiceRectangle uses for its bounds.
    /// </summary>
    public void OverlayServiceMenu(string title, IReadOnlyList<string> choices, int selectedChoice,
        float openProgress = 1.0f)
    {
        if (string.IsNullOrWhiteSpace(title) || choices is null || choices.Count == 0)
            throw new ArgumentException("A source service menu requires a title and choices.");
        DrawSourceDialogueMenu(title, choices, selectedChoice, true, openProgress);
    }

    /// <summary>
    /// Choice hit areas follow the unpaged source menu layout the menu is drawn with.
    /// </summary>
    public RectInt ServiceMenuChoiceRectangle(string title, IReadOnlyList<string> choices, int index)
    {
        // The caller must pass the same title and choices as the overlay, or the bounds will not
        // match the drawn menu.
        RectInt bounds = SourceDialogueMenuBounds(title, choices, true);
        // Rows are 24 pixels tall and row 0 sits one row below the top of the bounds. With
        // bounds.y = 40, index 2 gives y = 40 + 3 * 24 = 112. The index is not range-checked.
        return new RectInt(bounds.x, bounds.y + (index + 1) * 24, bounds.width, 24);
    }

    /// <summary>
    /// The prompt is centred 17 pixels into the confirmation box and the typed offer 42 pixels in,
    /// followed by an underscore cursor. A null or empty offer shows the underscore alone.
    /// </summary>
    public void OverlayServiceCounterOffer(string sourcePrompt, string enteredOffer)
    {
        if (string.IsNullOrWhiteSpace(sourcePrompt))
            throw new ArgumentException("Source counter-offer prompt is required.", nameof(sourcePrompt));
        var font = Compositor.Font("ARENAFNT");
        var rectangle = ServicePurchaseConfirmationRectangle;
        DrawSourceDarkPattern(rectangle);
        Compositor.Canvas.DrawCenteredText(font, sourcePrompt, rectangle.x + rectangle.width / 2,
            rectangle.y + 17, SheetChoice, true);
        Compositor.Canvas.DrawCenteredText(font,
            string.IsNullOrEmpty(enteredOffer) ? "_" : enteredOffer + "_",
            rectangle.x + rectangle.width / 2, rectangle.y + 42, SheetText, true);
    }

    public void OverlayServicePurchaseConfirmation(string sourcePrompt, bool acceptSelected)
    {
        if (string.IsNullOrWhiteSpace(sourcePrompt))
            throw new ArgumentException("Source purchase prompt is required.", nameof(sourcePrompt));
        var font = Compositor.Font("ARENAFNT");
        var rectangle = ServicePurchaseConfirmationRectangle;
        DrawSourceDarkPattern(rectangle);
        // Carriage returns become line breaks and trailing breaks are trimmed, so the wrapped
        // prompt gains no empty final line inside its 38-pixel area.
        var prompt = sourcePrompt.Replace('\r', '\n').TrimEnd('\n');
        Compositor.Canvas.DrawWrappedCentered(font, prompt,
            new(rectangle.x + 8, rectangle.y + 8, rectangle.width - 16, 38), SheetChoice, true);
        // Exactly one of Yes or No is highlighted, chosen by acceptSelected.
        DrawServicePurchaseChoice(ServicePurchaseYesRectangle, "Yes", acceptSelected, font);
        DrawServicePurchaseChoice(ServicePurchaseNoRectangle, "No", !acceptSelected, font);
    }

    /// <summary>
    /// Fills the box with the dark pattern and centres the text in it. Vertical placement uses
    /// integer division: a 14-pixel box with a 7-pixel font starts the text 3 pixels down.
    /// </summary>
    void DrawServicePurchaseChoice(RectInt rectangle, string text, bool selected,
        ArenaClassicBitmapFontV01 font)
    {
        DrawSourceDarkPattern(rectangle);
        Compositor.Canvas.DrawCenteredText(font, text, rectangle.x + rectangle.width / 2,
            rectangle.y + (rectangle.height - font.Height) / 2,
            selected ? SheetChoice : SheetText, true);
    }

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
        ArenaGameplayStatusProjectionV02? gameplayStatus = null,
        bool compassVisible = true,
        string diagnosticText = "",
        bool lavaPresentationActive = false)
    {
        // The whole canvas is rebuilt from black on every call. Later draws overwrite earlier
        // ones, so their order sets what ends up on top.
        Compositor.Canvas.Clear(Black);
        waterViewportVisible = waterPresentationActive;
        // Lava counts only while water presentation is also active. The frame index is reset to -1
        // so no earlier frame survives when no liquid is shown.
        lavaViewportVisible = waterPresentationActive && lavaPresentationActive;
        CurrentWaterPresentationFrame = -1;
        if (waterViewportVisible)
        {
            // When lava is shown, exactly five lava frames must exist, none null and each matching
            // the water viewport's size. Otherwise InvalidOperationException is thrown.
            if (lavaViewportVisible && (lavaFrames.Length != 5
                || lavaFrames.Any(value => value is null || value.width != WaterViewportRectangle.width
                    || value.height != WaterViewportRectangle.height)))
                throw new InvalidOperationException(
                    "LAVAANI.RCI requires five source 320x100 first-person viewport frames.");
            // The frame index is checked against whichever liquid frame set is active, and an
            // out-of-range index throws.
            if (waterPresentationFrame < 0 || waterPresentationFrame >= ActiveLiquidFrames.Length)
                throw new ArgumentOutOfRangeException(nameof(waterPresentationFrame));
            CurrentWaterPresentationFrame = waterPresentationFrame;
        }
        var hud = resources.First("P1");
        // The HUD image is placed at y = 147, the top of the bottom strip. The pointer and
        // presentation code use the same boundary, and the strip spans 147 to 200.
        Compositor.Canvas.Blit(hud, 0, 147, false, null);
        if (stealModeActive)
        {
            // Steal mode repaints the steal button tile from the HUD image
            // over a static background colour.
            var box = new RectInt(HudStealButton.x, HudStealButton.y - 147,
                HudStealButton.width, HudStealButton.height);
            Compositor.Canvas.BlitHudTileWithStaticBackground(hud, box,
                HudStealButton.x, HudStealButton.y, Compositor.DefaultPaletteColor(192));
        }

        var statusFrames = resources.Frames("STATUS");
        if (statusFrames.Length > 0)
        {
            // The computed status index is clamped to the frames available, so an index past the
            // end shows the last frame. When no STATUS frames exist, nothing is drawn here.
            var frameIndex = Math.Clamp(SourceStatusFrame(health, maximumHealth,
                    gameplayStatus), 0, statusFrames.Length - 1);
            Compositor.Canvas.Blit(statusFrames[frameIndex],
                HudPortraitRectangle.x, HudPortraitRectangle.y, false, null);
        }
        var face = resources.HudHeadFrame(female, raceId, portraitIndex);
        if (face is not null)
        {
            // The face is centred horizontally and aligned to the portrait's bottom. With a
            // 30-pixel-high portrait and a 25-pixel face it starts 5 pixels down; a face taller
            // than the portrait is clamped to the top edge instead.
            var faceX = HudPortraitRectangle.x + (HudPortraitRectangle.width - face.width) / 2;
            var faceY = HudPortraitRectangle.y
                + Math.Max(0, HudPortraitRectangle.height - face.height);
            Compositor.Canvas.Blit(face, faceX, faceY, false, null);
        }

        var characterFont = Compositor.Font("CHARFNT");
        // The player name is clipped to a 65x8 box at (17, 154).
        DrawClippedText(characterFont, playerName, new(17, 154, 65, 8), SheetChoice, true, false);
        // The vital-channel registry is validated on each compose, before the three meters are
        // drawn.
        ArenaVitalChannelRegistryV03.Validate();
        // Fatigue, health and magicka bars use palette colours 26, 159 and 223, each filled from
        // its stored value against its maximum.
        DrawMeter(HudFatigueRectangle, fatigueStored, maximumFatigueStored,
            Compositor.DefaultPaletteColor(26));
        DrawMeter(HudHealthRectangle, health, maximumHealth, Compositor.DefaultPaletteColor(159));
        DrawMeter(HudMagickaRectangle, magicka, maximumMagicka, Compositor.DefaultPaletteColor(223));

        // The compass is updated during every visible-world redraw.
        compassPresentationVisible = compassVisible;
        if (compassVisible)
            Compositor.DrawHudCompass(facingHeading);

        var font = Compositor.Font(DescriptiveViewportTextFontId);
        // Message history is chosen before any mod hook runs, so the event receives exactly the
        // text that would be shown.
        var visibleMessages = SelectHudMessageHistory(messages, messageScrollOffset);
        if (TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active.HasActiveMods)
        {
            var modBanner = TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active
                .GetUiString("hud.banner", "");
            // The dispatched event carries health, maximum health and the visible messages. It
            // proposes the mod's "hud.banner" string as override text, or null when that string is
            // blank, and the returned event's override is used below.
            var hudEvent = TesArenaRemake.Foundation.Modding.ArenaModRuntimeHostV01.Active.DispatchEvent(
                TesArenaRemake.Foundation.Modding.ArenaModEventKindV01.UiTextOverridden, playerName,
                arguments =>
                {
                    arguments.Parameters["health"] = health;
                    arguments.Parameters["maximumHealth"] = maximumHealth;
                    arguments.Parameters["messages"] = visibleMessages;
                    arguments.OverrideText = string.IsNullOrWhiteSpace(modBanner) ? null : modBanner;
                });
            // A mod's override text is shown only when no message is visible.
            if (!string.IsNullOrWhiteSpace(hudEvent.OverrideText) && string.IsNullOrWhiteSpace(visibleMessages))
                visibleMessages = hudEvent.OverrideText;
        }
        // An empty history draws nothing, which leaves the HUD image's message area untouched.
        if (visibleMessages.Length > 0)
            Compositor.Canvas.DrawWrapped(font, visibleMessages,
                HudMessageRectangle, SheetText, true);
        // The tooltip is clipped to a 92x8 box at (220, 190).
        if (!string.IsNullOrWhiteSpace(tooltip))
            DrawClippedText(font, tooltip, new(220, 190, 92, 8), SheetChoice, true, false);
        // Each of the diagnostic, descriptive and rest flags both gates its drawing here and later
        // decides whether HudViewportProjectionRectangles lists its region.
        diagnosticTextVisible = !string.IsNullOrWhiteSpace(diagnosticText);
        if (diagnosticTextVisible)
        {
            // This bounded top-left clear is an explicit diagnostic exception;
            // source descriptive text remains cleared outside its own event.
            Compositor.Canvas.FillRect(OriginalDiagnosticRectangle, Transparent);
            Compositor.Canvas.DrawWrapped(font, diagnosticText, OriginalDiagnosticRectangle,
                SheetChoice, true);
        }
        descriptiveViewportTextVisible = !string.IsNullOrWhiteSpace(descriptiveViewportText);
        if (descriptiveViewportTextVisible)
        {
            // The text bounding rectangle is cleared in place before the text
            // is drawn in near-black palette colour 252.
            Compositor.Canvas.FillRect(DescriptiveViewportTextRectangle,
                new Color32(0, 0, 0, 0));
            Compositor.Canvas.DrawWrappedCentered(
                Compositor.Font(DescriptiveViewportTextFontId),
                descriptiveViewportText, DescriptiveViewportTextRectangle,
                Compositor.DefaultPaletteColor(252), true);
        }
        // Rest text clears its own rectangle to transparent, then is centred in FONT_A using
        // palette colour 62.
        restElapsedTextVisible = !string.IsNullOrWhiteSpace(restElapsedText);
        if (restElapsedTextVisible)
        {
            Compositor.Canvas.FillRect(RestElapsedTextRectangle, Transparent);
            DrawCenteredInRectangle(Compositor.Font("FONT_A"), restElapsedText,
                RestElapsedTextRectangle, Compositor.DefaultPaletteColor(62), true);
        }
    }

    /// <summary>
    /// Chooses the portrait status frame by overwriting, so later checks win: intoxicated gives 4,
    /// cause subtype 0 gives 1, subtype 1 gives 2, and low health gives 3. Low health means at most
    /// a tenth of the maximum by integer division. With health 10 of 100 the result is 3 even if
    /// intoxicated. With a maximum of 9 the threshold is 0, and a non-positive maximum skips the
    /// health check entirely.
    /// </summary>
    public static int SourceStatusFrame(int health, int maximumHealth,
        ArenaGameplayStatusProjectionV02? gameplayStatus)
    {
        var index = gameplayStatus?.Intoxicated == true ? 4 : 0;
        if (HasCause(gameplayStatus, 0)) index = 1;
        if (HasCause(gameplayStatus, 1)) index = 2;
        if (maximumHealth > 0 && health <= maximumHealth / 10) index = 3;
        return index;
    }

    /// <summary>
    /// A null status has no causes. Otherwise the cause subtype list is scanned for an exact byte
    /// match.
    /// </summary>
    static bool HasCause(ArenaGameplayStatusProjectionV02? status, byte subtype)
    {
        if (status is null) return false;
        foreach (var value in status.CauseSubtypes)
            if (value == subtype) return true;
        return false;
    }

    /// <summary>
    /// Composes a centered source status pop-up and returns its rectangle.
    /// </summary>
    public RectInt ComposeStatusPopUp(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException("Source status pop-up text is required.", nameof(text));

        // Carriage returns are removed before splitting on newlines, so CRLF text produces no
        // trailing characters.
        var lines = text.Replace("\r", "").Split('\n');
        var font = Compositor.Font("ARENAFNT");
        // The box is as wide as the widest measured line and as tall as one font height plus one
        // line height per extra line, then padded by 6 pixels on each side. Two lines with a
        // widest width of 100, height 7 and line height 9 give a 112x28 box centred on
        // StatusPopUpCenter.
        var width = lines.Max(font.Measure);
        var height = font.Height + (lines.Length - 1) * font.LineHeight;
        var rectangle = new RectInt(StatusPopUpCenter.x - (width + 12) / 2,
            StatusPopUpCenter.y - (height + 12) / 2, width + 12, height + 12);
        // The whole canvas is cleared to transparent, so the pop-up is the only content left on
        // it.
        Compositor.Canvas.Clear(Transparent);
        DrawSourceDarkPattern(rectangle);
        var y = rectangle.y + 6;
        foreach (var line in lines)
        {
            Compositor.Canvas.DrawCenteredText(font, line, StatusPopUpCenter.x, y,
                StatusPopUpText, true);
            y += font.LineHeight;
        }
        return rectangle;
    }

    /// <summary>
    /// Returns the block of messages that fits the message rectangle, ending at the message
    /// selected by scrollOffset and joined oldest first with newlines. A null or empty list gives
    /// an empty string.
    /// </summary>
    public string SelectHudMessageHistory(IReadOnlyList<string>? messages, int scrollOffset = 0)
    {
        if (messages is null || messages.Count == 0) return "";
        var font = Compositor.Font(DescriptiveViewportTextFontId);
        // Capacity in lines is one plus however many line steps fit below the first line, never
        // below 1. With height 30, font height 7 and line height 8, that is 23 / 8 + 1 = 3.
        var visibleLines = Math.Max(1, (HudMessageRectangle.height - font.Height)
            / Math.Max(1, font.LineHeight) + 1);
        // The newest shown message is the count minus the offset, clamped to at least one message.
        // A negative offset acts as 0, and an offset past the list still shows the oldest message.
        var newest = Math.Clamp(messages.Count - Math.Max(0, scrollOffset), 1, messages.Count);
        var first = newest - 1;
        var occupied = 0;
        for (var index = newest - 1; index >= 0; index--)
        {
            // Null entries count as empty text, and each message takes at least one line.
            var lineCount = Math.Max(1, Compositor.Canvas.WrappedLineCount(
                font, messages[index] ?? "", HudMessageRectangle.width));
            // Source Message_History::text_to_push_buffer() wipes stale text
            // when a later block would cross the status viewport, then always
            // accepts that block's newline-delimited line list.
            if (occupied != 0 && occupied + lineCount > visibleLines) break;
            first = index;
            occupied += lineCount;
            if (occupied >= visibleLines) break;
        }
        return string.Join("\n", messages.Skip(first).Take(newest - first));
    }

    /// <summary>
    /// Resolves a gameplay-HUD pointer in the original 320x200 canvas.
    /// </summary>
    public bool TryGameplayHudPointer(
        ArenaGameplayPresentationGeometryV01 presentation, out Vector2Int logical)
    {
        // An active virtual pointer is used instead of the mouse. Positions above the HUD strip
        // give (-1, -1) and false.
        if (virtualPointerActive)
        {
            // Virtual pointer positions above the HUD strip are ignored.
            if (virtualPointer.y < 147)
            {
                logical = new(-1, -1);
                return false;
            }
            logical = new(Mathf.Clamp(virtualPointer.x, 0, 319),
                Mathf.Clamp(virtualPointer.y, 0, 199));
            return true;
        }
        // The real mouse position comes from Event.current, so this only works while an IMGUI
        // event is being processed. Positions that do not map into the classic canvas, or fall
        // above y = 147, are rejected.
        if (!presentation.TryClientToClassicLogical(
            Event.current.mousePosition.x, Event.current.mousePosition.y, out var real)
            || real.Y < 147)
        {
            logical = new(-1, -1);
            return false;
        }
        // The position is floored before clamping, so a point at 319.9 lands on pixel 319.
        logical = new(Mathf.Clamp(Mathf.FloorToInt(real.X), 0, 319),
            Mathf.Clamp(Mathf.FloorToInt(real.Y), 0, 199));
        return true;
    }

    /// <summary>
    /// Presents the canvas produced by ComposeHud.  The caller's
    /// presentation geometry decides integer 1x or inspector-selected larger
    /// sizing; Unity's filter mode selects nearest or bilinear filtering.
    /// </summary>
    public void PresentHud(bool cursorVisible,
        ArenaGameplayPresentationGeometryV01 presentation,
        Texture2D? classicDirectionalCursor, int classicDirectionalCursorFrame,
        float waterCameraPitchDegrees = 0.0f, float waterVerticalFieldOfViewDegrees = 60.0f)
    {
        // The cursor is drawn into the canvas before Apply, so it is included in the uploaded
        // frame.
        if (cursorVisible && TryGameplayHudPointer(presentation, out var logical))
            Compositor.DrawCursorAt(logical);
        Compositor.Canvas.Apply();
        // Opaque black backdrop behind the classic HUD strip.
        GUI.DrawTexture(ToRect(presentation.ClassicHudRect), Texture2D.blackTexture);
        if (waterViewportVisible)
        {
            var waterDestination = WaterImmersionOverlayDestination(
                WaterPresentationDestination(presentation,
                    waterCameraPitchDegrees, waterVerticalFieldOfViewDegrees),
                presentation, lavaViewportVisible);
            // The overlay is skipped when its computed height is 0.01 or less, as happens when the
            // camera view leaves no room for it.
            if (waterDestination.Height > 0.01f)
                GUI.DrawTexture(ToRect(waterDestination), ActiveLiquidFrames[
                    CurrentWaterPresentationFrame]);
        }

        if (presentation.HasEnhancedHud)
        {
            // The enhanced layout splits the strip's width at u = 0.275 and u = 0.650, and the
            // three widths add up to 1. Each piece covers v from 0 to 0.265, about the 53 strip
            // rows.
            GUI.DrawTextureWithTexCoords(ToRect(presentation.EnhancedVitalsRect),
                Compositor.Canvas.Frame, new(0.000f, 0.000f, 0.275f, 0.265f));
            GUI.DrawTextureWithTexCoords(ToRect(presentation.EnhancedActionsRect),
                Compositor.Canvas.Frame, new(0.275f, 0.000f, 0.375f, 0.265f));
            GUI.DrawTextureWithTexCoords(ToRect(presentation.EnhancedMessagesRect),
                Compositor.Canvas.Frame, new(0.650f, 0.000f, 0.350f, 0.265f));
        }
        else
        {
            // Rows 147 to 199 of the canvas sit at the bottom of the texture, so v runs from 0 to
            // 53/200.
            GUI.DrawTextureWithTexCoords(ToRect(presentation.ClassicLogicalRect(0, 147, 320, 53)),
                Compositor.Canvas.Frame, new(0f, 0f, 1f, 53f / 200f));
        }

        if (compassPresentationVisible)
            GUI.DrawTextureWithTexCoords(
                ToRect(presentation.WorldLogicalRect(141, 0, 38, 17)), Compositor.Canvas.Frame,
                new(141f / 320f, (200f - 17f) / 200f, 38f / 320f, 17f / 200f));
        // The water rectangle is left out because the liquid frames were already drawn separately.
        // Every other visible text region is copied from the canvas into its destination.
        foreach (var viewport in HudViewportProjectionRectangles())
            if (!viewport.Equals(WaterViewportRectangle))
                GUI.DrawTextureWithTexCoords(
                    ToRect(ViewportTextDestination(presentation, viewport)),
                    Compositor.Canvas.Frame, new(
                        viewport.x / 320f, (200 - viewport.yMax) / 200f,
                        viewport.width / 320f, viewport.height / 200f));
        PresentGameplayPointer(presentation, classicDirectionalCursor,
            classicDirectionalCursorFrame);
        Cursor.visible = false;
    }

    /// <summary>
    /// Draws the decoded classic cursor as the only retained pointer feedback.
    /// </summary>
    public void PresentGameplayPointer(
        ArenaGameplayPresentationGeometryV01 presentation,
        Texture2D? classicDirectionalCursor, int classicDirectionalCursorFrame)
    {
        // A missing cursor texture or a negative frame draws nothing. Otherwise RequireFrame
        // supplies the frame's source rectangle and the destination is resolved from the pointer
        // position.
        if (classicDirectionalCursor is null || classicDirectionalCursorFrame < 0) return;
        var cursor = ArenaClassicCursorPresentationRuntimeV01.RequireFrame(
            classicDirectionalCursorFrame);
        Vector2 point = virtualPointerActive && TryVirtualPointerClientPosition(
            presentation, out var virtualClient) ? virtualClient : Event.current.mousePosition;
        var destination = ArenaClassicCursorPresentationRuntimeV01.ResolveDestination(
            presentation, classicDirectionalCursorFrame, point.x, point.y);
        // The source rectangle is normalised to 320x200 and flipped for bottom-origin coordinates.
        // SourceY 10 with height 20 gives v = (200 - 30) / 200 = 0.85.
        var source = new Rect(cursor.SourceX / 320f,
            (200 - cursor.SourceY - cursor.SourceHeight) / 200f,
            cursor.SourceWidth / 320f, cursor.SourceHeight / 200f);
        GUI.DrawTextureWithTexCoords(ToRect(destination), classicDirectionalCursor,
            source, true);
        Cursor.visible = false;
    }

    /// <summary>
    /// Presents the modern minimal HUD without retained source chrome: liquid
    /// overlay, viewport text, compass and status cluster only.
    /// </summary>
    public void PresentModernMinimalHud(ArenaGameplayPresentationGeometryV01 presentation,
        float requestedUiScale, float waterCameraPitchDegrees = 0.0f,
        float waterVerticalFieldOfViewDegrees = 60.0f)
    {
        // Unlike PresentHud, this draws no HUD strip or cursor. The compass and status cluster are
        // sized from requestedUiScale and drawn with alpha blending.
        Compositor.Canvas.Apply();
        if (waterViewportVisible)
        {
            var waterDestination = WaterImmersionOverlayDestination(
                WaterPresentationDestination(presentation,
                    waterCameraPitchDegrees, waterVerticalFieldOfViewDegrees),
                presentation, lavaViewportVisible);
            if (waterDestination.Height > 0.01f)
                GUI.DrawTexture(ToRect(waterDestination), ActiveLiquidFrames[
                    CurrentWaterPresentationFrame]);
        }
        // This list never contains the water rectangle, so liquid is shown only through the
        // overlay drawn above.
        foreach (var viewport in ModernMinimalViewportProjectionRectangles())
            GUI.DrawTextureWithTexCoords(
                ToRect(ViewportTextDestination(presentation, viewport)),
                Compositor.Canvas.Frame, new(viewport.x / 320f,
                    (200f - viewport.yMax) / 200f,
                    viewport.width / 320f, viewport.height / 200f));
        // The 38x17 compass is drawn only while it is visible.
        var compass = HudCompassRectangle;
        if (compassPresentationVisible)
            GUI.DrawTextureWithTexCoords(
                ToRect(ModernMinimalCompassDestination(presentation, requestedUiScale)),
                Compositor.Canvas.Frame, new(
                    compass.x / 320f, (200f - compass.yMax) / 200f,
                    compass.width / 320f, compass.height / 200f), true);
        var status = ModernMinimalStatusClusterRectangle;
        GUI.DrawTextureWithTexCoords(
            ToRect(ModernMinimalStatusDestination(presentation, requestedUiScale)),
            Compositor.Canvas.Frame, new(status.x / 320f,
                (200f - status.yMax) / 200f,
                status.width / 320f, status.height / 200f), true);
        Cursor.visible = false;
    }

    /// <summary>
    /// Presents the raw cinematic canvas without gameplay UI.
    /// </summary>
    public void PresentCinematic()
    {
        Compositor.Canvas.Apply();
        // The whole screen is blacked out first, then the canvas is stretched into the client
        // rectangle from the cinematic geometry.
        var viewport = new ArenaCinematicPresentationGeometryV01(Screen.width, Screen.height).ClientRect;
        GUI.DrawTexture(new(0, 0, Screen.width, Screen.height), Texture2D.blackTexture,
            ScaleMode.StretchToFill, false);
        GUI.DrawTexture(ToRect(viewport), Compositor.Canvas.Frame, ScaleMode.StretchToFill, false);
        Cursor.visible = false;
    }

    private static Rect ToRect(ArenaViewportRectangleV01 rectangle)
        => new(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    /// <summary>
    /// The list is rebuilt from the flags set by the last ComposeHud, in the order water,
    /// descriptive text, rest text, diagnostic text.
    /// </summary>
    public IReadOnlyList<RectInt> HudViewportProjectionRectangles()
    {
        var ordered = new List<RectInt>(3);
        if (waterViewportVisible) ordered.Add(WaterViewportRectangle);
        if (descriptiveViewportTextVisible)
            ordered.Add(DescriptiveViewportTextRectangle);
        if (restElapsedTextVisible) ordered.Add(RestElapsedTextRectangle);
        if (diagnosticTextVisible) ordered.Add(OriginalDiagnosticRectangle);
        return ordered;
    }

    /// <summary>
    /// Emits only modern minimal's gameplay-2D viewport text rectangles.
    /// </summary>
    public IReadOnlyList<RectInt> ModernMinimalViewportProjectionRectangles()
    {
        var ordered = new List<RectInt>(2);
        if (descriptiveViewportTextVisible) ordered.Add(DescriptiveViewportTextRectangle);
        if (restElapsedTextVisible) ordered.Add(RestElapsedTextRectangle);
        if (diagnosticTextVisible) ordered.Add(OriginalDiagnosticRectangle);
        return ordered;
    }

    /// <summary>
    /// Maps a logical point to the HUD button action that contains it.
    /// </summary>
    public static ArenaClassicHudActionV01 HudActionAt(Vector2Int point)
    {
        if (HudCharacterButton.Contains(point)) return ArenaClassicHudActionV01.Character;
        if (HudWeaponButton.Contains(point)) return ArenaClassicHudActionV01.ReadySheath;
        if (HudAutomapButton.Contains(point)) return ArenaClassicHudActionV01.Automap;
        if (HudStealButton.Contains(point)) return ArenaClassicHudActionV01.Steal;
        if (HudStatusButton.Contains(point)) return ArenaClassicHudActionV01.Status;
        if (HudSpellbookButton.Contains(point)) return ArenaClassicHudActionV01.Spellbook;
        if (HudJournalButton.Contains(point)) return ArenaClassicHudActionV01.Journal;
        if (HudInventoryButton.Contains(point)) return ArenaClassicHudActionV01.Inventory;
        if (HudRestButton.Contains(point)) return ArenaClassicHudActionV01.Rest;
        if (HudMessageScrollUpButton.Contains(point)) return ArenaClassicHudActionV01.MessageScrollUp;
        if (HudMessageScrollDownButton.Contains(point)) return ArenaClassicHudActionV01.MessageScrollDown;
        return ArenaClassicHudActionV01.None;
    }

    /// <summary>
    /// Returns 0 for resting a while, 1 for resting until fully healed, and -1 when the point is in
    /// neither rectangle.
    /// </summary>
    public static int RestCampOptionAt(Vector2Int point)
    {
        if (RestCampForAWhileRectangle.Contains(point)) return 0;
        if (RestUntilFullyHealedRectangle.Contains(point)) return 1;
        return -1;
    }

    public IReadOnlyList<ArenaSourceJournalPageV01> SourceJournalPages(
        IReadOnlyList<string> entryLines)
    {
        // A null list throws, while null entries are treated as empty text.
        if (entryLines is null) throw new ArgumentNullException(nameof(entryLines));
        var font = Compositor.Font("ARENAFNT");
        var renderedLines = new List<ArenaSourceJournalLineV01>();
        foreach (var raw in entryLines)
        {
            var text = raw ?? "";
            var justified = text.EndsWith(" *", StringComparison.Ordinal);
            // A trailing " *" is removed before wrapping, and each remaining '*' becomes a line
            // break.
            if (justified) text = text[..^2];
            text = text.Replace("\r", "").Replace('*', '\n');
            foreach (var original in Compositor.Canvas.WrappedLines(
                font, text, JournalTextRectangle.width))
            {
                // An '&' within a wrapped line's first three characters marks that line. The
                // marker and any characters before it are dropped, so " &Title" becomes "Title"
                // flagged true.
                var marker = -1;
                for (var character = 0; character < Math.Min(3, original.Length); character++)
                {
                    if (original[character] != '&') continue;
                    marker = character;
                    break;
                }
                renderedLines.Add(new(marker < 0 ? original : original[(marker + 1)..],
                    marker >= 0));
            }
        }
        var pages = new List<ArenaSourceJournalPageV01>();
        // Lines are cut into pages of JournalRowsPerPage. With 10 rows per page, 25 lines give
        // pages of 10, 10 and 5 whose next flags are true, true and false, and 20 lines leave the
        // second page's flag false. No input lines give no pages.
        for (var first = 0; first < renderedLines.Count; first += JournalRowsPerPage)
        {
            var lines = renderedLines.Skip(first).Take(JournalRowsPerPage).ToArray();
            // An exactly filled last page has no next arrow.
            pages.Add(new(lines, first + lines.Length < renderedLines.Count));
        }
        return pages;
    }
}
