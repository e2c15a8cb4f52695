/*
 * Draws the game-start modals, cinematic frames with subtitles, the pause page and the
 * questionnaire onto the compositor's logical canvas, and then shows that canvas on screen.
 * Drawing goes through Compositor.Canvas primitives such as FillRect, DrawText and Blit. A
 * dithered layer takes a snapshot of the canvas, draws its content, and then dither-reveals the
 * new pixels over the snapshot inside its bounds according to openProgress. Both present methods
 * draw the focus border and cursor on top of the canvas, show the frame, and then restore a
 * snapshot so the next frame's canvas has no cursor. Several helpers throw
 * InvalidOperationException when text does not fit a fixed rectangle, rather than clipping it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
    {
        /// <summary>Draws the non-modal statistics choice; the step and artwork remain visibly active.</summary>
        public void DrawStatisticsChoice(float openProgress = 1f)
        {
            // This rectangle is also the dither bounds, so the reveal touches only this area; it
            // spans y 63 to 138, which holds the three text rows at 78, 99 and 119.
            var modal = new RectInt(55, 63, 210, 75);
            // When pixelation is disabled, DrawDitheredLayer draws the content at once and
            // openProgress has no effect.
            DrawDitheredLayer(modal, openProgress, () =>
            {
                // DrawSourceDarkPattern needs at least 4x4 pixels; this modal is 210x75.
                DrawSourceDarkPattern(modal);
                var font = Compositor.Font("FONT_A");
                Compositor.Canvas.DrawCenteredText(
                    font, "Which dost thou choose?", SaveSlotCenterX, 78, SheetText, false);
                Compositor.Canvas.DrawCenteredText(font, "Save stats", SaveSlotCenterX, 99, SheetChoice, false);
                Compositor.Canvas.DrawCenteredText(font, "Reroll stats", SaveSlotCenterX, 119, SheetChoice, false);
            });
        }

        /// <summary>Draws source CREATN modal before character artwork is enabled.</summary>
        public void DrawAppearanceInstructions(float openProgress = 1f)
        {
            // The modal spans x 25 to 295 and y 53 to 147, with room for the four instruction
            // lines that start at y 67.
            var modal = new RectInt(25, 53, 270, 94);
            DrawDitheredLayer(modal, openProgress, () =>
            {
                DrawSourceDarkPattern(modal);
                const string Instructions =
                    "Thou wilt now choose thy appearance.\n"
                    + "Thy mien canst be altered by clicking thy face.\n"
                    + "When thou art finished, select 'Done' to enter\n"
                    + "the world of Tamriel, home of the Arena...";
                // DrawCenteredLines splits the text on '\n', centers each line on SaveSlotCenterX
                // and moves down by the font's LineHeight after each line.
                DrawCenteredLines(Compositor.Font("ARENAFNT"), Instructions, SaveSlotCenterX, 67, SheetText);
            });
        }

        /// <summary>The live confirmation button is drawn by the appearance component's prompt art.</summary>
        public void DrawDoneControl()
        {
        }

        /// <summary>Composes VISION.VLB frame and source subtitle without touching now-playing state.</summary>
        public void ComposeRia(int frame, string subtitle)
        {
            // The frame is composed first so that the subtitle band painted next covers the
            // frame's pixels.
            ComposeFrame("VISION", frame);
            DrawSourceCinematicSubtitle(subtitle, new Color32(105, 174, 207, 255));
        }

        /// <summary>Composes any source-authored Quest cinematic with bounded subtitle and source color.</summary>
        public void ComposeQuestCinematic(string sourceName, int frame, string subtitle, Color32 subtitleColor)
        {
            ComposeFrame(sourceName, frame);
            DrawSourceCinematicSubtitle(subtitle, subtitleColor);
        }

        /// <summary>
        /// Final non-diegetic handoff from early-dungeon player death into the same cinematic/title sequence.
        /// The retail VISION black plate remains opaque; only the following source palette fade is controlled.
        /// </summary>
        public void ComposeEarlyDungeonDeath(int frame, string subtitle, float fadeToBlack)
        {
            // Passes the VISION source and the same subtitle color that ComposeRia uses, and adds
            // the fade amount.
            ComposeSourceDeath(
                "VISION",
                frame,
                subtitle,
                new Color32(105, 174, 207, 255),
                fadeToBlack);
        }

        /// <summary>
        /// Composes a source death cinematic frame with its subtitle and an optional fade to black.
        /// </summary>
        public void ComposeSourceDeath(
            string sourceName,
            int frame,
            string subtitle,
            Color32 subtitleColor,
            float fadeToBlack)
        {
            ComposeFrame(sourceName, frame);
            DrawSourceCinematicSubtitle(subtitle, subtitleColor);
            // A fade of zero or less skips the fade, and values above 1 are clamped to a full
            // fade.
            if (fadeToBlack > 0f)
            {
                Compositor.Canvas.FadeToBlack(Mathf.Clamp01(fadeToBlack));
            }
        }

        /// <summary>
        /// The subtitle band is always filled black first, so an empty subtitle still erases the
        /// text of the previous frame.
        /// </summary>
        private void DrawSourceCinematicSubtitle(string subtitle, Color32 subtitleColor)
        {
            Compositor.Canvas.FillRect(CinematicSubtitleRectangle, Black);
            if (subtitle.Length == 0)
            {
                return;
            }
            // Carriage returns are removed before the split, so "a\r\nb" gives two lines and no
            // stray '\r' adds to a line's length.
            var lines = subtitle.Replace("\r", string.Empty).Split('\n');
            // The limit counts characters, not measured pixels: more than three lines, or any line
            // longer than CinematicSubtitleCharactersPerLine, throws instead of being drawn.
            if (lines.Length > 3 || lines.Any(line => line.Length > CinematicSubtitleCharactersPerLine))
            {
                throw new InvalidOperationException("SOURCE_CINEMATIC_SUBTITLE_PAGE_OVERFLOW");
            }

            var font = Compositor.Font("ARENAFNT");
            for (var i = 0; i < lines.Length; i++)
            {
                // Lines are 10 pixels apart, measured from CinematicSubtitleFirstLineY; the third
                // line (i = 2) is drawn 20 pixels below the first.
                Compositor.Canvas.DrawCenteredSourceText(
                    font, lines[i], SaveSlotCenterX, CinematicSubtitleFirstLineY + i * 10, subtitleColor);
            }
        }

        /// <summary>
        /// Exact 320x200 ARENA2/FLOPPY.INF page-54 source frame, owned separately from the CLASSIC/FLOPPY route.
        /// Sound and music values are clamped to 0..100 percent.
        /// </summary>
        public void ComposePause(int soundValue, int musicValue, int detailValue = 0)
        {
            // The background page is blitted at the origin before any values, so the numbers and
            // the button are drawn on top of it.
            var classicFlopp = resources.First("OP");
            Compositor.Canvas.Blit(classicFlopp, 0, 0, false);

            var font = Compositor.Font("ARENAFNT");
            // The value is clamped before it is formatted: 150 shows "100", -5 shows "0", and
            // invariant culture keeps the digits free of locale formatting.
            var sound = Math.Clamp(soundValue, 0, 100).ToString(CultureInfo.InvariantCulture);
            var music = Math.Clamp(musicValue, 0, 100).ToString(CultureInfo.InvariantCulture);
            // The text is centered horizontally with CenteredTextOrigin and vertically by half the
            // spare height. That offset is floored at 0, so a font taller than the rectangle
            // starts at its top. With a height of 11 and a font height of 7, the offset is 2.
            Compositor.Canvas.DrawText(
                font,
                sound,
                CenteredTextOrigin(PauseSoundValueRectangle, font.Measure(sound)),
                PauseSoundValueRectangle.y + Math.Max(0, (PauseSoundValueRectangle.height - font.Height) / 2),
                SheetChoice,
                shadow: true);
            Compositor.Canvas.DrawText(
                font,
                music,
                CenteredTextOrigin(PauseMusicValueRectangle, font.Measure(music)),
                PauseMusicValueRectangle.y + Math.Max(0, (PauseMusicValueRectangle.height - font.Height) / 2),
                SheetChoice,
                shadow: true);
            // The settings button's dark pattern is painted over the page and throws if its
            // rectangle is smaller than 4x4.
            DrawSourceDarkPattern(PauseSettingsButtonRectangle);
            // The vertical offset here is floored at 1 instead of 0. The center x is the rounded
            // float center of the rectangle.
            Compositor.Canvas.DrawCenteredText(
                font,
                "SETTINGS",
                Mathf.RoundToInt(PauseSettingsButtonRectangle.center.x),
                PauseSettingsButtonRectangle.y + Math.Max(1, (PauseSettingsButtonRectangle.height - font.Height) / 2),
                SheetChoice,
                true);
        }
        /// <summary>Schedules the virtual cursor as a post-field overlay; compositing occurs under OnGUI.</summary>
        public void Present(bool cursorVisible = true)
        {
            // Stays null unless an overlay is drawn, which tells the code after Present whether
            // there is anything to restore.
            Color32[] cursorBacking = null;
            // The focus border and cursor are drawn only during a render event, when the caller
            // asks for the cursor, and when a pointer position is available.
            if (ArenaClassicLogicalCanvasV01.IsRenderEvent && cursorVisible && TryPointer(out var pointer))
            {
                // The snapshot is taken before the border and cursor are drawn, so the restore
                // brings back the plain field; cursorBackingFrame is passed by ref as the snapshot
                // buffer.
                cursorBacking = Compositor.Canvas.Snapshot(ref cursorBackingFrame);
                // The keyboard focus border is drawn only together with the cursor overlay, so the
                // restore below removes it as well.
                if (keyboardMenuFocus.Focused is { } focused)
                {
                    DrawBorder(focused, new Color32(255, 210, 80, 255));
                }
                Compositor.DrawCursorAt(pointer);
            }
            Compositor.Canvas.Present(Compositor.Viewport);
            if (cursorBacking != null)
            {
                // Keep the next idle field snapshot cursor-free.
                Compositor.Canvas.RestoreSnapshot(cursorBacking);
            }
            // The system cursor is hidden while the virtual pointer is active or while the mouse
            // is inside the viewport's client area, where the drawn cursor replaces it.
            Cursor.visible = !virtualPointerActive && !Compositor.Viewport.ClientRect.Contains(Event.current.mousePosition);
        }

        /// <summary>
        /// Presents a bounded gameplay overlay over whichever already-supported Unity host camera is active.
        /// </summary>
        public void PresentGameplayOverlay(bool cursorVisible)
        {
            Color32[] cursorBacking = null;
            if (ArenaClassicLogicalCanvasV01.IsRenderEvent && cursorVisible && TryPointer(out var pointer))
            {
                // This matches Present: snapshot first, then border and cursor, so the restore
                // below removes both.
                cursorBacking = Compositor.Canvas.Snapshot(ref cursorBackingFrame);
                if (keyboardMenuFocus.Focused is { } focused)
                {
                    DrawBorder(focused, new Color32(255, 210, 80, 255));
                }
                Compositor.DrawCursorAt(pointer);
            }

            // The canvas changes are applied before its Frame texture is drawn, so the cursor
            // drawn above is part of this draw.
            Compositor.Canvas.Apply();
            var viewport = Viewport;
            // Alpha blending lets the camera image show through transparent canvas pixels, and
            // StretchToFill scales the logical frame to the client rectangle.
            GUI.DrawTexture(
                viewport.ClientRect,
                Compositor.Canvas.Frame,
                ScaleMode.StretchToFill,
                alphaBlend: true);
            if (cursorBacking != null)
            {
                Compositor.Canvas.RestoreSnapshot(cursorBacking);
            }
            // Unlike Present, this ignores virtualPointerActive and checks only whether the mouse
            // is over the viewport.
            Cursor.visible = !viewport.ClientRect.Contains(Event.current.mousePosition);
        }

        /// <summary>Destroys the world-map frame and releases owned canvases.</summary>
        public void Dispose()
        {
            // Unity allows deferred Destroy only in play mode; outside play mode the frame object
            // must be destroyed with DestroyImmediate.
            if (worldMapPresentationFrame != null)
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(worldMapPresentationFrame);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(worldMapPresentationFrame);
                }
            }
            // The HUD canvas may be absent, and the compositor is disposed last.
            enhancedHudCanvas?.Dispose();
            Compositor.Dispose();
        }

        /// <summary>
        /// The prompt and each answer, formatted as "Label) Text", are wrapped to the width of the
        /// questionnaire rectangle. The method returns only the lines inside the scroll window,
        /// each with its y position, hit rectangles for answer lines, and the largest valid scroll
        /// line, which the scrollbar uses.
        /// </summary>
        private (IReadOnlyList<(string text, int x, int y, int answerIndex)> Lines,
            IReadOnlyList<(int answerIndex, RectInt rectangle)> Answers,
            int MaximumScrollLine) BuildQuestionnaireLayout(ArenaQuestionV01 question, ArenaClassicBitmapFontV01 font,
            int scrollLine)
        {
            var sourceLines = new List<(string text, int x, int answerIndex)>();
            // Each wrapped line is centered horizontally: with a rectangle width of 200 and a
            // measured width of 120, x is the rectangle's x plus 40.
            void AppendParagraph(int answerIndex, string text)
            {
                foreach (var wrapped in Compositor.Canvas.WrappedLines(font, text, QuestionnaireTextRectangle.width))
                {
                    var measured = font.Measure(wrapped);
                    var x = QuestionnaireTextRectangle.x
                        + (QuestionnaireTextRectangle.width - measured) / 2;
                    sourceLines.Add((wrapped, x, answerIndex));
                }
            }

            // Answer index -1 marks prompt lines, so they are drawn but get no hit region.
            AppendParagraph(-1, question.Prompt);
            for (var answerIndex = 0; answerIndex < question.Answers.Count; answerIndex++)
            {
                var answer = question.Answers[answerIndex];
                AppendParagraph(answerIndex, $"{answer.Label}) {answer.Text}");
            }

            var visibleLineCount = QuestionnaireVisibleLineCount(font);
            var maximumScrollLine = Math.Max(0, sourceLines.Count - visibleLineCount);
            var boundedScrollLine = Math.Clamp(scrollLine, 0, maximumScrollLine);
            var visibleLines = new List<(string text, int x, int y, int answerIndex)>();
            var hitRegions = new List<(int answerIndex, RectInt rectangle)>();
            for (var visibleLine = 0;
                 visibleLine < visibleLineCount && boundedScrollLine + visibleLine < sourceLines.Count;
                 visibleLine++)
            {
                var sourceLine = sourceLines[boundedScrollLine + visibleLine];
                // Rows are placed from the top of the rectangle by the on-screen row index, so
                // scrolled-in lines always start at the first row.
                var y = QuestionnaireTextRectangle.y + visibleLine * font.LineHeight;
                visibleLines.Add((sourceLine.text, sourceLine.x, y, sourceLine.answerIndex));
                // Prompt lines and empty wrapped lines stay visible but cannot be clicked.
                if (sourceLine.answerIndex < 0 || sourceLine.text.Length == 0)
                {
                    continue;
                }

                var width = font.Measure(sourceLine.text);
                // The hit area extends 2 pixels past the text on each side but stays inside the
                // text rectangle. Its width is at least 1, and its height is the font's Height
                // rather than LineHeight, so the gaps between lines are not clickable.
                var left = Math.Max(QuestionnaireTextRectangle.x, sourceLine.x - 2);
                var right = Math.Min(QuestionnaireTextRectangle.xMax, sourceLine.x + width + 2);
                hitRegions.Add((
                    sourceLine.answerIndex,
                    new RectInt(left, y, Math.Max(1, right - left), font.Height)));
            }
            return (visibleLines, hitRegions, maximumScrollLine);
        }

        /// <summary>
        /// Counts the rows whose full glyph height fits. For a rectangle from y 0 to 50 with Height
        /// 7 and LineHeight 9, rows start at 0, 9, 18, 27 and 36; the row at 45 would end at 52 and
        /// is not counted, giving 5. At least 1 is returned even if no row fits.
        /// </summary>
        private static int QuestionnaireVisibleLineCount(ArenaClassicBitmapFontV01 font)
        {
            var visibleLineCount = 0;
            for (var y = QuestionnaireTextRectangle.y;
                 y + font.Height <= QuestionnaireTextRectangle.yMax;
                 y += font.LineHeight)
            {
                visibleLineCount++;
            }
            return Math.Max(1, visibleLineCount);
        }

        private static RectInt QuestionnaireScrollbarThumbRectangle(int scrollLine, int maximumScrollLine,
            int visibleLineCount)
        {
            var track = QuestionnaireScrollTrackVisualRectangle;
            var boundedMaximum = Math.Max(0, maximumScrollLine);
            var totalLineCount = visibleLineCount + boundedMaximum;
            var thumbHeight = boundedMaximum == 0
                ? track.height
                : Math.Max(6, Mathf.RoundToInt(track.height * (visibleLineCount / (float)Math.Max(1, totalLineCount))));
            // This clamp keeps the 6-pixel minimum from exceeding a shorter track and keeps the
            // height from reaching zero.
            thumbHeight = Math.Clamp(thumbHeight, 1, track.height);
            var travelHeight = track.height - thumbHeight;
            var thumbY = boundedMaximum == 0
                ? track.y
                : track.y
                  + Mathf.RoundToInt(Math.Clamp(scrollLine, 0, boundedMaximum) / (float)boundedMaximum * travelHeight);
            // The thumb is one pixel wider than the track on each side, so it covers the track's
            // outline.
            return new RectInt(track.x - 1, thumbY, track.width + 2, thumbHeight);
        }

        private void DrawQuestionnaireScrollbar(int scrollLine, int maximumScrollLine,
            ArenaClassicBitmapFontV01 font)
        {
            // Two 8x8 cells of the UPDOWN image are used: the top cell is drawn at the up position
            // and the cell at y 8 at the down position.
            var up = resources.First("UPDOWN");
            Compositor.Canvas.BlitRegion(up, new RectInt(0, 0, 8, 8),
                QuestionnaireScrollUpVisualRectangle.x, QuestionnaireScrollUpVisualRectangle.y);
            // The outer fill followed by a fill inset by one pixel leaves a 1-pixel ParchmentText
            // outline around the track.
            Compositor.Canvas.FillRect(QuestionnaireScrollTrackVisualRectangle, ParchmentText);
            Compositor.Canvas.FillRect(new RectInt(
                QuestionnaireScrollTrackVisualRectangle.x + 1,
                QuestionnaireScrollTrackVisualRectangle.y + 1,
                QuestionnaireScrollTrackVisualRectangle.width - 2,
                QuestionnaireScrollTrackVisualRectangle.height - 2), ParchmentListText);
            var thumb = QuestionnaireScrollbarThumbRectangle(
                scrollLine, maximumScrollLine, QuestionnaireVisibleLineCount(font));
            Compositor.Canvas.FillRect(thumb, SheetChoice);
            DrawBorder(thumb, ParchmentText);
            Compositor.Canvas.BlitRegion(up, new RectInt(0, 8, 8, 8),
                QuestionnaireScrollDownVisualRectangle.x, QuestionnaireScrollDownVisualRectangle.y);
        }

        /// <summary>
        /// A hovered line is drawn four times in the outline color, offset one pixel in each
        /// direction, and then once in the normal color on top, which forms a 1-pixel outline. The
        /// vertical offsets are skipped at the rectangle's top and bottom edges so the outline
        /// stays inside the text area.
        /// </summary>
        private void DrawQuestionnaireLine(ArenaClassicBitmapFontV01 font, string text, int x, int y, bool hovered)
        {
            if (hovered)
            {
                Compositor.Canvas.DrawText(font, text, x - 1, y, ParchmentHoverOutline);
                Compositor.Canvas.DrawText(font, text, x + 1, y, ParchmentHoverOutline);
                if (y > QuestionnaireTextRectangle.y)
                {
                    Compositor.Canvas.DrawText(font, text, x, y - 1, ParchmentHoverOutline);
                }
                if (y + font.Height < QuestionnaireTextRectangle.yMax)
                {
                    Compositor.Canvas.DrawText(font, text, x, y + 1, ParchmentHoverOutline);
                }
            }
            Compositor.Canvas.DrawText(font, text, x, y, ParchmentText);
        }

        /// <summary>
        /// The parchment is drawn inside the dithered content, so it is revealed together with the
        /// text on it.
        /// </summary>
        private void DrawDitheredParchment(RectInt bounds, float openProgress, Action drawContent)
        {
            DrawDitheredLayer(bounds, openProgress, () =>
            {
                Compositor.DrawParchment(bounds);
                drawContent();
            });
        }

        private void DrawDitheredLayer(RectInt bounds, float openProgress, Action drawContent)
        {
            if (!PixelationEnabled)
            {
                drawContent();
                return;
            }

            // The snapshot must be taken before drawContent runs; DitherRevealFrom then chooses
            // between old and new pixels inside bounds, using the compositor's thresholds and
            // openProgress.
            var previous = Compositor.Canvas.Snapshot();
            drawContent();
            Compositor.Canvas.DitherRevealFrom(previous, Compositor.DitherThresholds, openProgress, bounds);
        }

        /// <summary>Draws Arena's source ARENA2/FLO*.SIF native 0/1/2/3 dark-modal treatment.</summary>
        public void DrawSourceDarkPattern(RectInt bounds)
        {
            // The edges use 2-pixel bands on each side, so anything smaller than 4x4 throws.
            if (bounds.width < 4 || bounds.height < 4)
            {
                throw new ArgumentOutOfRangeException(nameof(bounds),
                    "Arena's source dark pattern requires at least 4x4 pixels.");
            }

            // The order matters: after the base fill, the top and bottom bands are drawn, and then
            // the left and right columns overwrite the ends of those bands.
            Compositor.Canvas.FillRect(bounds, DarkModal);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, bounds.width, 2), DarkModalTop);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.yMax - 2, bounds.width, 2), DarkModalBottom);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, 2, bounds.height), DarkModalBottom);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 2, bounds.y, 2, bounds.height), DarkModalRight);
            // The single-pixel corner touches are drawn last so that they override the bands drawn
            // before them.
            Compositor.Canvas.FillRect(new RectInt(bounds.x + 1, bounds.y, 1, 1), DarkModalTop);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 2, bounds.y, 1, 1), DarkModalTop);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.y, 1, 1), DarkModalTopRight);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 2, bounds.y + 1, 1, 1), DarkModalTopRight);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 2, bounds.yMax - 2, 1, 1), DarkModalBottomRight);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 2, bounds.yMax - 1, 1, 1), DarkModalBottom);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.yMax - 1, 1, 1), DarkModalBottomRight);
        }

        /// <summary>Exposes the source-sized message bounds for tests.</summary>
        public RectInt MeasureSourceMessageBoundsForTests(ArenaClassicBitmapFontV01 font, string text)
        {
            return SourceSizedMessageBounds(font, text);
        }

        /// <summary>
        /// Width and height are rounded to multiples of 20 with room to spare, using (n + 39) / 20
        /// * 20, and the box is centered on SaveSlotCenterX and y 100. A widest line of 100 gives a
        /// width of 120. Three lines at a LineHeight of 9 give 27, so the height is 60 and the top
        /// is 70. Width is limited to 80..280 and height to 40..120.
        /// </summary>
        private RectInt SourceSizedMessageBounds(ArenaClassicBitmapFontV01 font, string text)
        {
            var lines = text.Replace("\r", string.Empty).Split('\n');
            var width = lines.Length == 0 ? 0 : lines.Max(font.Measure);
            var modalWidth = Math.Clamp(((width + 39) / 20) * 20, 80, 280);
            // The height counts lines wrapped 24 pixels narrower than the modal, so a long line
            // can wrap into more lines than the split found.
            var height = Compositor.Canvas.WrappedLineCount(font, text, modalWidth - 24) * font.LineHeight;
            var modalHeight = Math.Clamp(((height + 39) / 20) * 20, 40, 120);
            return new RectInt(SaveSlotCenterX - modalWidth / 2, 100 - modalHeight / 2, modalWidth, modalHeight);
        }

        /// <summary>
        /// Draws a 1-pixel outline just inside bounds, with no fill.
        /// </summary>
        private void DrawBorder(RectInt bounds, Color32 color)
        {
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, bounds.width, 1), color);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.yMax - 1, bounds.width, 1), color);
            Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.y, 1, bounds.height), color);
            Compositor.Canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.y, 1, bounds.height), color);
        }

        /// <summary>
        /// Only '\n' is split here; carriage returns are not removed.
        /// </summary>
        private void DrawCenteredLines(ArenaClassicBitmapFontV01 font, string text, int centerX, int y, Color32 color)
        {
            var lines = text.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                Compositor.Canvas.DrawCenteredText(font, lines[i], centerX, y, color);
                y += font.LineHeight;
            }
        }

        private void DrawCenteredInRectangle(ArenaClassicBitmapFontV01 font, string text, RectInt bounds,
            Color32 color, bool shadow = false)
        {
            // The text is drawn at the top of bounds with no vertical centering, and text wider
            // than bounds gets an x to the left of the rectangle.
            var x = CenteredTextOrigin(bounds, font.Measure(text));
            Compositor.Canvas.DrawText(font, text, x, bounds.y, color, shadow);
        }

        /// <summary>
        /// The meter fills from the bottom up: a height of 20 with 30 of 40 gives a ratio of 0.75,
        /// so 15 rows starting at yMax - 15.
        /// </summary>
        private void DrawMeter(RectInt bounds, int current, int maximum, Color32 color)
        {
            Compositor.Canvas.FillRect(bounds, Black);
            var fill = Mathf.Clamp(Mathf.RoundToInt(bounds.height * HealthRatio(current, maximum)), 0, bounds.height);
            if (fill != 0)
            {
                Compositor.Canvas.FillRect(new RectInt(bounds.x, bounds.yMax - fill, bounds.width, fill), color);
            }
        }

        private static float HealthRatio(int current, int maximum)
        {
            // A maximum of zero or less gives an empty meter; current values are clamped to 0..1
            // of the maximum.
            return maximum <= 0 ? 0f : Mathf.Clamp01(current / (float)maximum);
        }

        /// <summary>Exact horizontal center used by ARENAFNT logical text rectangles.</summary>
        public static int CenteredTextOrigin(RectInt bounds, int textWidth)
        {
            // Integer division floors the offset: width 11 with text width 4 gives x + 3, and text
            // wider than bounds gives a negative offset.
            return bounds.x + (bounds.width - textWidth) / 2;
        }

        private static RectInt Native(ArenaNativeRectV01 value)
        {
            return new RectInt(value.X, value.Y, value.Width, value.Height);
        }

        private static RectInt Native(ArenaInGameCharacterSheetNativeRectV01 value)
        {
            return new RectInt(value.X, value.Y, value.Width, value.Height);
        }

        private static RectInt StatFieldRectangle(ArenaStatScreenFieldIdV01 id)
        {
            // The field is looked up in the fixed registry, and only its value rectangle is
            // converted.
            var field = ArenaStatScreenFixedFieldRegistryV01.ById(id);
            return Native(field.ValueRectangle);
        }

        /// <summary>
        /// Fails instead of drawing badly: the font must match the field's font by ordinal
        /// comparison, and the text must fit the fixed width. Right-aligned text ends at xMax, and
        /// other text starts at x. Each successful draw adds a trace entry to lastStatDrawTrace
        /// with the requested rectangle, the origin, the width and the area the text covers.
        /// </summary>
        private void DrawStatField(ArenaClassicBitmapFontV01 font, string text, ArenaStatScreenFieldV01 field)
        {
            if (!string.Equals(font.SourceId, field.SourceBitmapFont, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"{field.FieldId} requested {font.SourceId}, expected {field.SourceBitmapFont}.");
            }

            var textWidth = font.Measure(text);
            if (textWidth > field.ValueRectangle.Width)
            {
                throw new InvalidOperationException(
                    $"{field.FieldId} text '{text}' ({textWidth}px) exceeds its fixed {field.ValueRectangle.Width}px source rectangle.");
            }

            var sourceRectangle = Native(field.ValueRectangle);
            var x = field.HorizontalAlignment == ArenaStatScreenTextAlignmentV01.Right
                ? sourceRectangle.xMax - textWidth
                : sourceRectangle.x;
            Compositor.Canvas.DrawText(font, text, x, sourceRectangle.y, SheetText);
            lastStatDrawTrace.Add(new ArenaStatScreenDrawTraceV01(
                field.FieldId,
                text,
                font.SourceId,
                sourceRectangle,
                new Vector2Int(x, sourceRectangle.y),
                textWidth,
                new RectInt(x, sourceRectangle.y, textWidth, font.Height)));
        }

        private void DrawRightAligned(ArenaClassicBitmapFontV01 font, string text, RectInt bounds, Color32 color,
            bool shadow = false, bool allowClip = true)
        {
            // Without clipping, the whole text ends at the right edge even if it starts left of the box.
            if (!allowClip) { Compositor.Canvas.DrawText(font, text, bounds.xMax - font.Measure(text), bounds.y, color, shadow); return; }
            // With clipping, trailing characters are removed until the text fits, and the result
            // is right-aligned.
            DrawClippedText(font, text, bounds, color, shadow, true);
        }

        /// <summary>
        /// Removes one character at a time from the end until the measured width fits. If not even
        /// one character fits, an empty string is drawn.
        /// </summary>
        private void DrawClippedText(ArenaClassicBitmapFontV01 font, string text, RectInt bounds, Color32 color,
            bool shadow = false, bool rightAligned = false)
        {
            var clipped = text;
            while (clipped.Length > 0 && font.Measure(clipped) > bounds.width)
            {
                clipped = clipped.Substring(0, clipped.Length - 1);
            }
            var x = rightAligned ? bounds.xMax - font.Measure(clipped) : bounds.x;
            Compositor.Canvas.DrawText(font, clipped, x, bounds.y, color, shadow);
        }

        /// <summary>
        /// Reads the second-to-last part when the value is split on '-': "a-3-b" gives 3. The
        /// result is clamped to 0..9, and a value with fewer than two parts or a non-numeric part
        /// gives 0.
        /// </summary>
        private static int ParsePortrait(string value)
        {
            var parts = value.Split('-');
            return parts.Length >= 2 && int.TryParse(parts[parts.Length - 2], out var portrait)
                ? Math.Clamp(portrait, 0, 9) : 0;
        }

        /// <summary>Converts a stored fatigue value to its displayed value.</summary>
        public static int FatigueDisplay(int stored)
        {
            // The conversion rule is entirely in ArenaFatiguePresentationV01.ToDisplay; this
            // method only forwards to it.
            return ArenaFatiguePresentationV01.ToDisplay(stored);
        }
    }
}
