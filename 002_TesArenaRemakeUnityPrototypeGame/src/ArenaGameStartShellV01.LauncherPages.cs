/*
 * Draws the launcher's Controls, Audio and Gameplay pages, and the buttons, fields and titles they
 * share, onto the compositor's logical canvas, and routes launcher input to the handler for the
 * current page. The Compose methods and the Handle methods share the fields on this class. These
 * include settings, launcherPage, launcherBindingScrollOffset, the rebinding and conflict intents,
 * and the mods selection and notice. The click rectangles in the handlers must match the
 * rectangles the drawing code uses. Drawing and input both clamp the binding scroll offset against
 * the same page size of 6 rows, so a stale offset never reaches the screen.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Lays out the Controls page from top to bottom: profile tabs, sensitivity, invert
        /// toggles, binding-slot tabs, then either the conflict modal or a six-row window of
        /// bindings with its paging controls.
        /// </summary>
        private void ComposeLauncherControls()
        {
            DrawLauncherTitle("CONTROLS AND KEY BINDINGS");
            ArenaControlProfileV01[] profiles = new[] { ArenaControlProfileV01.ModernMouse, ArenaControlProfileV01.ClassicMouse, ArenaControlProfileV01.Controller };
            string[] profileNames = new[] { "MODERN MOUSE", "CLASSIC MOUSE", "CONTROLLER" };
            for (int index = 0; index < profiles.Length; index++)
            {
                // Three tabs 92 wide at a stride of 101 run from x 13 to 307. The tab that matches
                // settings.ControlProfile is drawn selected.
                DrawLauncherButton(new RectInt(13 + (index * 101), 34, 92, 15), profileNames[index], settings.ControlProfile == profiles[index], compact: true);
            }
            bool gamepadProfile = settings.ControlProfile == ArenaControlProfileV01.Controller;
            DrawLauncherButton(new RectInt(13, 53, 35, 14), "-", compact: true);
            // The same -/+ pair edits whichever sensitivity this label shows: controller
            // sensitivity for the Controller profile, mouse sensitivity otherwise.
            DrawLauncherCentered(gamepadProfile ? $"CONTROLLER {settings.ControllerSensitivity:0.0}" : $"MOUSE {settings.MouseSensitivity:0.0}", 56, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
            DrawLauncherButton(new RectInt(272, 53, 35, 14), "+", compact: true);
            DrawLauncherButton(new RectInt(13, 70, 140, 14), settings.InvertMouseY ? "INVERT Y ON" : "INVERT Y OFF", settings.InvertMouseY, compact: true);
            DrawLauncherButton(new RectInt(167, 70, 140, 14), settings.InvertMovementSpeedWheel ? "WHEEL INVERTED" : "WHEEL NORMAL", settings.InvertMovementSpeedWheel, compact: true);
            // Controller profiles offer only two binding slots. Mouse profiles offer three.
            var slots = gamepadProfile
                ? new[] { ArenaInputBindingSlotV01.Primary, ArenaInputBindingSlotV01.Secondary }
                : new[] { ArenaInputBindingSlotV01.Primary, ArenaInputBindingSlotV01.Secondary, ArenaInputBindingSlotV01.Tertiary };
            // A Tertiary selection left over from a mouse profile has no tab under the controller
            // layout, so it falls back to Primary.
            if (gamepadProfile && launcherBindingSlot == ArenaInputBindingSlotV01.Tertiary)
            {
                launcherBindingSlot = ArenaInputBindingSlotV01.Primary;
            }
            // Two slots use width 140 at stride 154, and three use 92 at 101. Both layouts end at
            // x 307 (13+154+140 and 13+2*101+92).
            int slotWidth = gamepadProfile ? 140 : 92;
            int slotStride = gamepadProfile ? 154 : 101;
            for (int index = 0; index < slots.Length; index++)
            {
                DrawLauncherButton(new RectInt(13 + (index * slotStride), 87, slotWidth, 13), slots[index].ToString().ToUpperInvariant(), launcherBindingSlot == slots[index], compact: true);
            }
            // While a conflict is pending, the modal takes the place of the binding rows, and the
            // early return also hides reset, paging and BACK.
            if (pendingConflictIntent.HasValue)
            {
                ComposeLauncherBindingConflict();
                return;
            }

            var actions = RebindableActions(settings.ControlProfile);
            // The offset is clamped on every draw, so a list that gets shorter, for example after
            // a profile switch, cannot leave rows past the end.
            launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(
                launcherBindingScrollOffset,
                actions.Length,
                6);
            int firstRow = launcherBindingScrollOffset;
            ArenaClassicBitmapFontV01 bindingFont = vanilla.Compositor.Font("TEENYFNT");
            for (int row = 0; row < 6 && firstRow + row < actions.Length; row++)
            {
                var action = actions[firstRow + row];
                // A slot with no entry in the bindings for this profile and action shows UNBOUND.
                string binding = FormatBindingDisplayName(settings.Rebindings.BindingsFor(settings.ControlProfile, action).GetValueOrDefault(launcherBindingSlot, "UNBOUND"));
                string actionName = LauncherActionDisplayName(action);
                // The one row currently being captured shows the rebinding prompt instead of its
                // binding.
                string prompt = rebindingIntent == action && rebindingSlot == launcherBindingSlot
                    ? $"{actionName}: {RebindingPrompt}"
                    : $"{actionName}: {binding}";
                var rowRectangle = LauncherBindingRectangle(row);
                // Row text is trimmed to the row width minus 8, which is 286 pixels for the
                // 294-wide rows.
                DrawLauncherButton(rowRectangle, TruncateLauncherText(bindingFont, prompt, rowRectangle.width - 8), compact: true);
            }
            // The counter shows the first and last visible row out of the total. For example, 14
            // actions at offset 6 show "7-12/14".
            int visibleCount = Math.Min(actions.Length, firstRow + 6);
            DrawLauncherButton(LauncherControlsResetRectangle, "RESET DEFAULTS", compact: true);
            vanilla.Compositor.Canvas.DrawCenteredText(
                bindingFont,
                $"{firstRow + 1}-{visibleCount}/{actions.Length}",
                169,
                164,
                ArenaClassicGameStartRendererV01.ParchmentText,
                true);
            // PREV is enabled only past the first row. NEXT is enabled only below the maximum
            // offset for this list and page size.
            DrawLauncherButton(LauncherControlsPreviousRectangle, "PREV", compact: true, enabled: firstRow > 0);
            DrawLauncherButton(LauncherControlsNextRectangle, "NEXT", compact: true, enabled: firstRow < ArenaLauncherControlsScrollRuntimeV01.MaximumOffset(actions.Length, 6));
            DrawLauncherButton(LauncherBackRectangle, "BACK", compact: true);
        }

        /// <summary>
        /// Draws only the conflict dialog: the already-assigned binding and SWAP, REPLACE and
        /// CANCEL buttons. Clicks on these buttons are not handled in this method.
        /// </summary>
        private void ComposeLauncherBindingConflict()
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            var modal = new RectInt(25, 104, 270, 62);
            vanilla.Compositor.Canvas.FillRect(modal, ArenaClassicGameStartRendererV01.DarkModal);
            vanilla.Compositor.Canvas.DrawWrappedCentered(
                font,
                $"{pendingConflictBinding} IS ALREADY ASSIGNED. CHOOSE HOW TO RESOLVE IT.",
                new RectInt(32, 110, 256, 22),
                ArenaClassicGameStartRendererV01.StatusPopUpText,
                false);
            DrawLauncherButton(new RectInt(35, 139, 70, 18), "SWAP", compact: true);
            DrawLauncherButton(new RectInt(125, 139, 70, 18), "REPLACE", compact: true);
            DrawLauncherButton(new RectInt(215, 139, 70, 18), "CANCEL", compact: true);
        }

        /// <summary>
        /// Four volume rows are spaced 25 pixels apart, followed by the music output button and
        /// BACK.
        /// </summary>
        private void ComposeLauncherAudio()
        {
            DrawLauncherTitle("AUDIO");
            DrawLauncherValueControl("MASTER", settings.MasterVolume, 28);
            DrawLauncherValueControl("MUSIC", settings.MusicVolume, 53);
            DrawLauncherValueControl("EFFECTS", settings.EffectsVolume, 78);
            DrawLauncherValueControl("FOOTSTEPS", settings.FootstepsVolume, 103);
            // PCM output shows a fixed label. Any other mode shows the display name of the stored
            // MIDI device id.
            string midiName = settings.MusicOutputMode == ArenaMusicOutputModeV01.Pcm
                ? "MUSIC OUTPUT: PCM"
                : "MIDI: " + ArenaMidiOutputRuntimeV01.DisplayName(settings.MidiOutputDeviceId);
            DrawLauncherButton(new RectInt(38, 132, 244, 18), midiName, compact: true);
            DrawLauncherButton(LauncherBackRectangle, "BACK");
        }

        /// <summary>
        /// Shows one of two layouts. The original options view is a list of toggles labelled with
        /// their hotkeys. The default view holds the HUD profile, intro skip, UI and text scale,
        /// and default speed.
        /// </summary>
        private void ComposeLauncherGameplay()
        {
            DrawLauncherTitle("GAMEPLAY AND INTERFACE");
            // The original view returns early, so none of the modern controls below are drawn with
            // it.
            if (launcherOriginalOptionsView)
            {
                DrawLauncherButton(new RectInt(28, 35, 264, 18), settings.ShowFrameRate ? "N  FRAME COUNTER ON" : "N  FRAME COUNTER OFF", settings.ShowFrameRate);
                DrawLauncherButton(new RectInt(28, 57, 264, 18), settings.ShowCurrentPosition ? "POSITION OVERLAY ON" : "POSITION OVERLAY OFF", settings.ShowCurrentPosition);
                // The damage label is the notification mode's enum name in upper case.
                DrawLauncherButton(new RectInt(28, 79, 264, 18), "F3  DAMAGE: " + settings.DamageNotificationMode.ToString().ToUpperInvariant(), compact: true);
                DrawLauncherButton(new RectInt(28, 101, 264, 18), settings.PixelationEnabled ? "F4  PIXELATION ON" : "F4  PIXELATION OFF", settings.PixelationEnabled);
                DrawLauncherButton(new RectInt(28, 123, 264, 18), settings.CompassVisible ? "F8  COMPASS ON" : "F8  COMPASS OFF", settings.CompassVisible);
                DrawLauncherButton(new RectInt(28, 145, 125, 17), "MAIN OPTIONS", compact: true);
                DrawLauncherButton(LauncherBackRectangle, "BACK");
                return;
            }
            bool classicMouseProfile = settings.ControlProfile == ArenaControlProfileV01.ClassicMouse;
            // Under the ClassicMouse profile the modern HUD never counts as active, even if
            // ModernMinimal is the stored profile.
            bool modernHud = !classicMouseProfile && settings.HudProfile == ArenaHudProfileV01.ModernMinimal;
            DrawLauncherCentered("HUD PROFILE", 39, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
            // The fourth argument is enabled, so MODERN MINIMAL is greyed out and cannot be
            // hovered under ClassicMouse.
            DrawLauncherButton(new RectInt(28, 52, 82, SourceRestPresentationTicksPerCycle), "MODERN MINIMAL", modernHud, !classicMouseProfile, compact: true);
            DrawLauncherButton(new RectInt(119, 52, 82, SourceRestPresentationTicksPerCycle), "CLASSIC ARENA", settings.HudProfile == ArenaHudProfileV01.ClassicArena, compact: true);
            DrawLauncherButton(new RectInt(210, 52, 82, SourceRestPresentationTicksPerCycle), "CLASSIC ENHANCED", settings.HudProfile == ArenaHudProfileV01.ClassicEnhanced, compact: true);
            DrawLauncherButton(new RectInt(28, 78, 264, 18), settings.SkipIntro ? "SKIP INTRO ON" : "SKIP INTRO OFF", settings.SkipIntro);
            // Both scale pairs are enabled only while the modern HUD is active. The default speed
            // pair below is always enabled.
            DrawLauncherButton(new RectInt(28, 100, 45, 18), "-", compact: true, enabled: modernHud);
            DrawLauncherCentered($"MODERN UI SCALE {settings.UiScale:0.00}", 105, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
            DrawLauncherButton(new RectInt(247, 100, 45, 18), "+", compact: true, enabled: modernHud);
            DrawLauncherButton(new RectInt(28, 122, 45, 18), "-", compact: true, enabled: modernHud);
            DrawLauncherCentered($"TEXT BOX SCALE {settings.ModernTextScale:0.00}", 127, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
            DrawLauncherButton(new RectInt(247, 122, 45, 18), "+", compact: true, enabled: modernHud);
            DrawLauncherButton(new RectInt(28, 144, 45, 18), "-", compact: true);
            DrawLauncherCentered($"DEFAULT SPEED {settings.DefaultMovementSpeedTier}", 149, ArenaClassicGameStartRendererV01.ParchmentText, "TEENYFNT");
            DrawLauncherButton(new RectInt(247, 144, 45, 18), "+", compact: true);
            DrawLauncherButton(new RectInt(112, 165, 92, 17), "ORIGINAL OPTIONS", compact: true);
            DrawLauncherButton(LauncherBackRectangle, "BACK");
        }

        /// <summary>
        /// Shows a 0–1 value as a whole percentage between - and + buttons. For example, 0.75 shows
        /// as 75.
        /// </summary>
        private void DrawLauncherValueControl(string label, float value, int y)
        {
            DrawLauncherButton(new RectInt(28, y, 45, SourceRestPresentationTicksPerCycle), "-");
            DrawLauncherCentered($"{label}  {Mathf.RoundToInt(value * 100f)}", y + 6, ArenaClassicGameStartRendererV01.ParchmentText, "FONT_A");
            DrawLauncherButton(new RectInt(247, y, 45, SourceRestPresentationTicksPerCycle), "+");
        }

        /// <summary>
        /// Picks the first of ARENAFNT, FONT_A and TEENYFNT whose width fits the parchment width
        /// less the margin. It still truncates, in case even TEENYFNT is too wide, then centres the
        /// title at x 160, y 14.
        /// </summary>
        private void DrawLauncherTitle(string text)
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("ARENAFNT");
            if (font.Measure(text) > LauncherParchmentRectangle.width - SourceRestPresentationTicksPerCycle)
            {
                font = vanilla.Compositor.Font("FONT_A");
            }
            if (font.Measure(text) > LauncherParchmentRectangle.width - SourceRestPresentationTicksPerCycle)
            {
                font = vanilla.Compositor.Font("TEENYFNT");
            }
            vanilla.Compositor.Canvas.DrawCenteredText(
                font,
                TruncateLauncherText(font, text, LauncherParchmentRectangle.width - SourceRestPresentationTicksPerCycle),
                160,
                14,
                ArenaClassicGameStartRendererV01.ParchmentHoverOutline,
                true);
        }

        /// <summary>
        /// Centres text horizontally at x 160, which serves as the horizontal centre for this page
        /// layout.
        /// </summary>
        private void DrawLauncherCentered(string text, int y, Color32 color, string fontId)
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font(fontId);
            vanilla.Compositor.Canvas.DrawCenteredText(font, text, 160, y, color, true);
        }

        /// <summary>
        /// Draws the install-path field. The field shows the validated colours only when it is not
        /// being edited and the last validation reports CanPlay. A null validation result counts as
        /// not validated.
        /// </summary>
        private void DrawLauncherField(RectInt bounds, string text)
        {
            ArenaClassicLogicalCanvasV01 canvas = vanilla.Compositor.Canvas;
            bool validated = !launcherPathEditing && launcherInstallValidation?.CanPlay == true;
            Color32 border = launcherPathEditing
                ? ArenaClassicGameStartRendererV01.ParchmentHoverOutline
                : validated ? LauncherValidatedBorder : ArenaClassicGameStartRendererV01.ParchmentListText;
            canvas.FillRect(bounds, validated ? LauncherValidatedFill : ArenaClassicGameStartRendererV01.DarkModal);
            DrawLauncherBorder(bounds, border);
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            // The text is indented 4 pixels and vertically centred with at least 1 pixel above it.
            // A box 18 high and a font 7 high give (18-7)/2 = 5.
            canvas.DrawText(font, text, bounds.x + 4, bounds.y + Math.Max(1, (bounds.height - font.Height) / 2), ArenaClassicGameStartRendererV01.StatusPopUpText, false);
        }

        /// <summary>
        /// Draws a button. The fill is chosen in priority order: disabled, then play, then
        /// validated, then selected, then hovered, then normal.
        /// </summary>
        private void DrawLauncherButton(RectInt bounds, string text, bool selected = false, bool enabled = true, bool play = false, bool compact = false, bool validated = false, bool interactive = true)
        {
            ArenaClassicLogicalCanvasV01 canvas = vanilla.Compositor.Canvas;
            // Hover is shown only on enabled, interactive buttons, so disabled and display-only
            // buttons never light up.
            bool hovered = interactive && enabled && LauncherPointerInside(bounds);
            Color32 fill = !enabled
                ? ArenaClassicGameStartRendererV01.DarkModalBottom
                : play
                ? (hovered ? LauncherPlayHoverFill : LauncherPlayFill)
                : validated ? (hovered ? LauncherValidatedHoverFill : LauncherValidatedFill)
                : selected ? ArenaClassicGameStartRendererV01.DarkModalTopRight
                : hovered ? ArenaClassicGameStartRendererV01.DarkModalRight
                : enabled ? ArenaClassicGameStartRendererV01.DarkModal
                : ArenaClassicGameStartRendererV01.DarkModalBottom;
            canvas.FillRect(bounds, fill);
            DrawLauncherBorder(bounds, enabled ? (validated ? LauncherValidatedBorder : ArenaClassicGameStartRendererV01.DarkModalTopRight) : ArenaClassicGameStartRendererV01.DarkModalBottom);
            // Compact buttons always use TEENYFNT. Others start with FONT_A and drop to TEENYFNT
            // when the label is wider than the button minus 6.
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font(compact ? "TEENYFNT" : "FONT_A");
            if (!compact && font.Measure(text) > bounds.width - 6)
            {
                font = vanilla.Compositor.Font("TEENYFNT");
            }

            // Disabled text is a fixed grey. Play and validated buttons share one text colour, and
            // selected or hovered buttons use the highlighted colour.
            Color32 textColor = enabled
                ? (play ? LauncherPlayText : validated ? LauncherPlayText : selected || hovered ? ArenaClassicGameStartRendererV01.StatusPopUpText : ArenaClassicGameStartRendererV01.SheetText)
                : new Color32(90, 90, 90, 255);
            canvas.DrawCenteredText(
                font,
                TruncateLauncherText(font, text, bounds.width - 6),
                Mathf.RoundToInt(bounds.center.x),
                bounds.y + Math.Max(1, (bounds.height - font.Height) / 2),
                textColor,
                true);
        }

        /// <summary>
        /// Draws four 1-pixel strips on the inner edge of the bounds. The bottom and right strips
        /// are at yMax-1 and xMax-1, so the border stays within the rectangle.
        /// </summary>
        private void DrawLauncherBorder(RectInt bounds, Color32 color)
        {
            ArenaClassicLogicalCanvasV01 canvas = vanilla.Compositor.Canvas;
            canvas.FillRect(new RectInt(bounds.x, bounds.y, bounds.width, 1), color);
            canvas.FillRect(new RectInt(bounds.x, bounds.yMax - 1, bounds.width, 1), color);
            canvas.FillRect(new RectInt(bounds.x, bounds.y, 1, bounds.height), color);
            canvas.FillRect(new RectInt(bounds.xMax - 1, bounds.y, 1, bounds.height), color);
        }

        /// <summary>
        /// Returns false when there is no vanilla instance or it reports no pointer position.
        /// </summary>
        private bool LauncherPointerInside(RectInt bounds) => vanilla != null && vanilla.TryPointer(out Vector2Int pointer) && bounds.Contains(pointer);

        /// <summary>
        /// Returns the text unchanged if it fits. Otherwise it removes characters from the end, or
        /// from the front when keepTail is set, until the text plus "..." fits. If every character
        /// is removed, only "..." is returned, even if that is still too wide.
        /// </summary>
        private static string TruncateLauncherText(ArenaClassicBitmapFontV01 font, string value, int maximumWidth, bool keepTail = false)
        {
            if (font.Measure(value) <= maximumWidth)
            {
                return value;
            }

            string shortened = value;
            while (shortened.Length > 0 && font.Measure(keepTail ? "..." + shortened : shortened + "...") > maximumWidth)
            {
                shortened = keepTail ? shortened[1..] : shortened[..^1];
            }
            return keepTail ? "..." + shortened : shortened + "...";
        }

        private string LauncherPathDisplayText(int maximumWidth)
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            // An empty path shows a hint. While editing, "_" is appended as a caret, and keepTail
            // keeps the end of a long path visible.
            string source = launcherOriginalArenaPath.Length == 0 ? "CLICK HERE OR BROWSE FOR ARENA" : launcherOriginalArenaPath + (launcherPathEditing ? "_" : "");
            return TruncateLauncherText(font, source, maximumWidth, keepTail: true);
        }

        private static RectInt LauncherResolutionRectangle(int localIndex)
        {
            // Lays resolutions out three per row, at x 13, 114 and 215. localIndex 4 falls in
            // column 1 of row 1.
            return new RectInt(13 + ((localIndex % 3) * 101), 40 + (localIndex / 3) * SourceRestPresentationTicksPerCycle, 92, 17);
        }

        private static RectInt LauncherBindingRectangle(int row)
        {
            // Binding rows are 9 high at a 10-pixel stride, which leaves a 1-pixel gap. Row 5
            // spans y 153 to 161, above the counter text at y 164.
            return new RectInt(13, 103 + row * 10, 294, 9);
        }

        /// <summary>
        /// Ceiling division. For example, 10 resolutions at 6 per page give (10+5)/6 = 2 pages.
        /// </summary>
        private static int LauncherResolutionPageCount()
            => (ArenaLauncherResolutionRegistryV01.Resolutions.Count + LauncherResolutionRowsPerPage - 1) / LauncherResolutionRowsPerPage;

        /// <summary>
        /// Scrolls the binding list from the keyboard or the mouse wheel. Input is ignored off the
        /// Controls page, while the conflict modal is open, while a binding is being captured, and
        /// until the UI block frame has passed.
        /// </summary>
        private void HandleLauncherControlsMouseWheel(Event current)
        {
            if (launcherPage != ArenaLauncherPageV01.Controls
                || pendingConflictIntent.HasValue
                || rebindingIntent.HasValue
                || Time.frameCount <= rebindingUiBlockedUntilFrame
                || (current.type != EventType.KeyDown && current.type != EventType.ScrollWheel))
            {
                return;
            }
            var actions = RebindableActions(settings.ControlProfile);
            if (current.type == EventType.KeyDown)
            {
                int firstRow = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(launcherBindingScrollOffset, actions.Length, 6);
                // action holds the target first row. PageUp and PageDown move it by one page of 6
                // rows, Home goes to 0 and End goes to the maximum offset.
                var action = current.keyCode switch
                {
                    KeyCode.PageUp => firstRow - 6,
                    KeyCode.PageDown => firstRow + 6,
                    KeyCode.Home => 0,
                    KeyCode.End => ArenaLauncherControlsScrollRuntimeV01.MaximumOffset(actions.Length, 6),
                    _ => (int?)null,
                };
                // Other keys return without Use(), so the event stays unconsumed for other
                // handlers.
                if (action is null)
                {
                    return;
                }

                launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(action.Value, actions.Length, 6);
                // Use() marks the IMGUI event as consumed once it has scrolled the list.
                current.Use();
                return;
            }

            // The wheel scrolls only while the pointer is over the binding viewport.
            if (!LauncherPointerInside(LauncherControlsBindingViewportRectangle))
            {
                return;
            }

            launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ApplyMouseWheel(
                launcherBindingScrollOffset,
                current.delta.y,
                actions.Length,
                6);
            current.Use();
        }

        /// <summary>
        /// The current offset is clamped before the page step is added, so a stale out-of-range
        /// offset cannot push the result further out. A direction of +1 or -1 moves one page of 6
        /// rows.
        /// </summary>
        private void PageLauncherBindings(int direction)
        {
            var actions = RebindableActions(settings.ControlProfile);
            int firstRow = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(launcherBindingScrollOffset, actions.Length, 6);
            launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(firstRow + (direction * 6), actions.Length, 6);
        }

        /// <summary>
        /// The entry point for launcher clicks. Cancel and back are checked first, then the call is
        /// passed to the handler for the current page.
        /// </summary>
        private void HandleLauncherPointerInput()
        {
            // No page input is handled while a binding is being captured or until the UI block
            // frame has passed.
            if (rebindingIntent.HasValue || Time.frameCount <= rebindingUiBlockedUntilFrame)
            {
                return;
            }

            // UiCancel always applies. UiBack applies only in the in-game settings.
            if (IntentDown(ArenaInputIntentV01.UiCancel) || (inGameSettingsOpen && IntentDown(ArenaInputIntentV01.UiBack)))
            {
                // Cancel on the in-game settings home closes settings. On any other page it
                // returns to the root page. On the root page it does nothing, but the return still
                // stops the page handlers from running.
                if (inGameSettingsOpen && launcherPage == ArenaLauncherPageV01.SettingsHome)
                {
                    CloseInGameSettings();
                }
                else if (launcherPage != LauncherRootPage)
                {
                    OpenLauncherPage(LauncherRootPage);
                }
                return;
            }

            // Pages without a case here get no pointer handling from this method.
            switch (launcherPage)
            {
                case ArenaLauncherPageV01.Home:
                    HandleLauncherHomeInput();
                    break;
                case ArenaLauncherPageV01.SettingsHome:
                    HandleLauncherSettingsHomeInput();
                    break;
                case ArenaLauncherPageV01.OriginalGame:
                    HandleLauncherOriginalGameInput();
                    break;
                case ArenaLauncherPageV01.Display:
                    HandleLauncherDisplayInput();
                    break;
                case ArenaLauncherPageV01.Controls:
                    HandleLauncherControlsInput();
                    break;
                case ArenaLauncherPageV01.Audio:
                    HandleLauncherAudioInput();
                    break;
                case ArenaLauncherPageV01.Gameplay:
                    HandleLauncherGameplayInput();
                    break;
                case ArenaLauncherPageV01.Mods:
                    HandleLauncherModsInput();
                    break;
            }
        }

        /// <summary>
        /// The else-if chain runs at most one action per call. PLAY counts only while
        /// LauncherCanPlay is true and then queues the play start as a loading operation.
        /// </summary>
        private void HandleLauncherHomeInput()
        {
            if (vanilla.Click(LauncherDisplayRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Display);
            }
            else if (vanilla.Click(LauncherControlsRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Controls);
            }
            else if (vanilla.Click(LauncherAudioRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Audio);
            }
            else if (vanilla.Click(LauncherGameplayRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Gameplay);
            }
            else if (vanilla.Click(LauncherHomeModsRectangle, classicInput))
            {
                launcherModsNotice = "";
                OpenLauncherPage(ArenaLauncherPageV01.Mods);
            }
            else if (LauncherCanPlay && vanilla.Click(LauncherPlayRectangle, classicInput))
            {
                QueueLoadingOperation("Preparing opening cinematic", BeginLauncherPlay);
            }
        }

        /// <summary>
        /// On the settings home, the named rectangles lead to different pages than on Home. The
        /// OriginalGame slot opens Display, and each later slot opens the next page in turn, up to
        /// Gameplay. The play slot closes the in-game settings.
        /// </summary>
        private void HandleLauncherSettingsHomeInput()
        {
            if (vanilla.Click(LauncherOriginalGameRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Display);
            }
            else if (vanilla.Click(LauncherDisplayRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Controls);
            }
            else if (vanilla.Click(LauncherControlsRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Audio);
            }
            else if (vanilla.Click(LauncherAudioRectangle, classicInput))
            {
                OpenLauncherPage(ArenaLauncherPageV01.Gameplay);
            }
            else if (vanilla.Click(LauncherModsRectangle, classicInput))
            {
                launcherModsNotice = "";
                OpenLauncherPage(ArenaLauncherPageV01.Mods);
            }
            else if (vanilla.Click(LauncherPlayRectangle, classicInput))
            {
                CloseInGameSettings();
            }
        }

        /// <summary>
        /// Handles the mods page: row selection in a five-row window starting at the scroll offset,
        /// then toggle, move up, move down, reload and back buttons along the bottom.
        /// </summary>
        private void HandleLauncherModsInput()
        {
            var runtime = ArenaModRuntimeHostV01.Active;
            var mods = runtime.DiscoveredMods;
            // The loop stops at the end of the list, so rows below the last mod do not respond to
            // clicks.
            for (int row = 0; row < 5 && launcherModsScrollOffset + row < mods.Count; row++)
            {
                if (vanilla.Click(new RectInt(WildernessRuntimePreparationBatchSize, 38 + (row * WildernessRuntimePreparationBatchSize), 288, 15), classicInput))
                {
                    launcherSelectedModIndex = launcherModsScrollOffset + row;
                    launcherModsNotice = "";
                    return;
                }
            }

            if (mods.Count > 0 && vanilla.Click(new RectInt(WildernessRuntimePreparationBatchSize, 152, 68, 17), classicInput))
            {
                // The selected index is clamped at use, so a selection left beyond a shorter list
                // still picks a valid mod.
                var selected = mods[Math.Clamp(launcherSelectedModIndex, 0, mods.Count - 1)];
                bool enabled = runtime.ToggleModEnabled(selected.Manifest.Id);
                launcherModsNotice = enabled ? "ENABLED " + selected.Manifest.Id : "DISABLED " + selected.Manifest.Id;
            }
            else if (mods.Count > 1 && vanilla.Click(new RectInt(88, 152, 42, 17), classicInput))
            {
                var selected = mods[Math.Clamp(launcherSelectedModIndex, 0, mods.Count - 1)];
                if (runtime.MoveModInLoadOrder(selected.Manifest.Id, -1))
                {
                    launcherModsNotice = "MOVED " + selected.Manifest.Id + " UP";
                }
            }
            else if (mods.Count > 1 && vanilla.Click(new RectInt(134, 152, 50, 17), classicInput))
            {
                var selected = mods[Math.Clamp(launcherSelectedModIndex, 0, mods.Count - 1)];
                if (runtime.MoveModInLoadOrder(selected.Manifest.Id, 1))
                {
                    launcherModsNotice = "MOVED " + selected.Manifest.Id + " DOWN";
                }
            }
            else if (vanilla.Click(new RectInt(188, 152, 60, 17), classicInput))
            {
                // Reload re-initialises the mod host, then reports the active-mod count from
                // runtime in the notice.
                InitializeModRuntimeHost();
                launcherModsNotice = $"RELOADED ({runtime.ActiveMods.Count} ACTIVE)";
            }
            else if (vanilla.Click(LauncherBackRectangle, classicInput))
            {
                OpenLauncherPage(LauncherRootPage);
            }
        }
    }
}
