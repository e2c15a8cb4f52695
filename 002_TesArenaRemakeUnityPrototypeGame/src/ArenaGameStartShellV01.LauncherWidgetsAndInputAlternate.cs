/*
 * Draws the launcher and in-game settings screens on the logical canvas and turns pointer, wheel
 * and key events into settings changes. The drawing helpers fill and outline rectangles, pick a
 * font that fits, and truncate text with an ellipsis. Each frame, HandleLauncherPointerInput picks
 * a handler by launcherPage. Each handler hit-tests fixed rectangles through vanilla.Click and
 * classicInput, changes settings, then applies and persists them. The page, path-editing,
 * rebinding, conflict, scroll and install-validation fields are shared by drawing and input.
 * OpenLauncherPage resets the per-page state, so page changes should go through it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using TesArenaRemake.Foundation.AssetReading;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Classic start shell orchestration.
    /// </summary>
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// The "-" and "+" buttons sit at x 28 and x 247 with the same sizes that
        /// HandleLauncherValueControl hit-tests, so the drawn and clickable areas match. The value
        /// is shown as a percentage, so 0.42 appears as 42.
        /// </summary>
        private void DrawLauncherValueControl(string label, float value, int y)
        {
            DrawLauncherButton(new RectInt(28, y, 45, SourceRestPresentationTicksPerCycle), "-", selected: false, enabled: true);
            DrawLauncherCentered(string.Format("{0}  {1}", label, Mathf.RoundToInt(value * 100f)), y + 6,
                ArenaClassicGameStartRendererV01.ParchmentText, "FONT_A");
            DrawLauncherButton(new RectInt(247, y, 45, SourceRestPresentationTicksPerCycle), "+", selected: false, enabled: true);
        }

        /// <summary>
        /// Tries ARENAFNT, then FONT_A, then TEENYFNT, moving on whenever the text is wider than
        /// the parchment width minus the margin. Text still too wide in TEENYFNT is cut with an
        /// ellipsis, then centred at x 160, y 14 with a shadow.
        /// </summary>
        private void DrawLauncherTitle(string text)
        {
            ArenaClassicBitmapFontV01 titleFont = vanilla.Compositor.Font("ARENAFNT");
            if (titleFont.Measure(text) > LauncherParchmentRectangle.width - SourceRestPresentationTicksPerCycle)
            {
                titleFont = vanilla.Compositor.Font("FONT_A");
            }
            if (titleFont.Measure(text) > LauncherParchmentRectangle.width - SourceRestPresentationTicksPerCycle)
            {
                titleFont = vanilla.Compositor.Font("TEENYFNT");
            }
            vanilla.Compositor.Canvas.DrawCenteredText(titleFont,
                TruncateLauncherText(titleFont, text, LauncherParchmentRectangle.width - SourceRestPresentationTicksPerCycle), 160, 14,
                ArenaClassicGameStartRendererV01.ParchmentHoverOutline, shadow: true);
        }

        /// <summary>
        /// Always centres on x 160, the horizontal middle of the 320-wide logical canvas, so the
        /// fontId passed in only changes the glyphs, not the alignment.
        /// </summary>
        private void DrawLauncherCentered(string text, int y, Color32 color, string fontId)
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font(fontId);
            vanilla.Compositor.Canvas.DrawCenteredText(font, text, 160, y, color, shadow: true);
        }

        private void DrawLauncherField(RectInt bounds, string text)
        {
            ArenaClassicLogicalCanvasV01 canvas = vanilla.Compositor.Canvas;
            // A null validation counts as not validated, because the null-conditional yields null
            // and null == true is false; editing also hides the validated look.
            bool validated = !launcherPathEditing && launcherInstallValidation?.CanPlay == true;
            Color32 border = launcherPathEditing ? ArenaClassicGameStartRendererV01.ParchmentHoverOutline
                : validated ? LauncherValidatedBorder
                : ArenaClassicGameStartRendererV01.ParchmentListText;
            canvas.FillRect(bounds, validated ? LauncherValidatedFill : ArenaClassicGameStartRendererV01.DarkModal);
            DrawLauncherBorder(bounds, border);
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            // Text is centred vertically but never touches the top edge: a height of 17 with a
            // font height of 7 gives an offset of 5, and any font taller than the box still gets
            // 1.
            canvas.DrawText(font, text, bounds.x + 4, bounds.y + Math.Max(1, (bounds.height - font.Height) / 2),
                ArenaClassicGameStartRendererV01.StatusPopUpText, shadow: false);
        }

        /// <summary>
        /// The optional flags set the look. Disabled wins over play, play over validated, validated
        /// over selected, and selected over hover, so a selected button shows no hover fill. Hover
        /// is read only when the button is interactive and enabled.
        /// </summary>
        private void DrawLauncherButton(RectInt bounds, string text, bool selected = false, bool enabled = true,
            bool play = false, bool compact = false, bool validated = false, bool interactive = true)
        {
            ArenaClassicLogicalCanvasV01 canvas = vanilla.Compositor.Canvas;
            bool hovered = interactive && enabled && LauncherPointerInside(bounds);
            Color32 fill = !enabled ? ArenaClassicGameStartRendererV01.DarkModalBottom
                : play ? (hovered ? LauncherPlayHoverFill : LauncherPlayFill)
                : validated ? (hovered ? LauncherValidatedHoverFill : LauncherValidatedFill)
                : selected ? ArenaClassicGameStartRendererV01.DarkModalTopRight
                : hovered ? ArenaClassicGameStartRendererV01.DarkModalRight
                : enabled ? ArenaClassicGameStartRendererV01.DarkModal : ArenaClassicGameStartRendererV01.DarkModalBottom;
            canvas.FillRect(bounds, fill);
            DrawLauncherBorder(bounds, enabled
                ? (validated ? LauncherValidatedBorder : ArenaClassicGameStartRendererV01.DarkModalTopRight)
                : ArenaClassicGameStartRendererV01.DarkModalBottom);
            // Compact buttons always use TEENYFNT. Other buttons start with FONT_A and drop to
            // TEENYFNT only when the label is wider than the width minus 6 px of padding; the
            // label is then truncated to that same width.
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font(compact ? "TEENYFNT" : "FONT_A");
            if (!compact && font.Measure(text) > bounds.width - 6)
            {
                font = vanilla.Compositor.Font("TEENYFNT");
            }
            // Play and validated buttons share the play text colour, and any disabled button gets
            // a fixed dark grey regardless of its other flags.
            Color32 color = enabled ? (play ? LauncherPlayText : validated ? LauncherPlayText
                : selected || hovered ? ArenaClassicGameStartRendererV01.StatusPopUpText
                : ArenaClassicGameStartRendererV01.SheetText) : new Color32(90, 90, 90, 255);
            canvas.DrawCenteredText(font, TruncateLauncherText(font, text, bounds.width - 6),
                Mathf.RoundToInt(bounds.center.x), bounds.y + Math.Max(1, (bounds.height - font.Height) / 2), color, shadow: true);
        }

        /// <summary>
        /// Draws four one-pixel strips inside the rectangle using yMax - 1 and xMax - 1. The
        /// outline overwrites the outer pixels of a fill already drawn at the same bounds instead
        /// of growing past them.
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
        /// Returns false whenever vanilla is missing or reports no pointer. The point is tested
        /// against the same rectangles used for drawing, so hover and clicks share one coordinate
        /// space.
        /// </summary>
        private bool LauncherPointerInside(RectInt bounds) =>
            vanilla != null && vanilla.TryPointer(out Vector2Int point) && bounds.Contains(point);

        /// <summary>
        /// Text that fits comes back unchanged. Otherwise one character is removed per pass, from
        /// the end or, with keepTail, from the start, until the text plus "..." fits. If nothing
        /// fits, only "..." is returned. With keepTail a long folder path keeps its last segment,
        /// like "...ES\ARENA".
        /// </summary>
        private static string TruncateLauncherText(ArenaClassicBitmapFontV01 font, string value, int maximumWidth,
            bool keepTail = false)
        {
            if (font.Measure(value) <= maximumWidth)
            {
                return value;
            }
            string source = value;
            while (source.Length > 0 && font.Measure(keepTail
                ? "..." + source : source + "...") > maximumWidth)
            {
                source = keepTail ? source.Substring(1, source.Length - 1)
                    : source.Substring(0, source.Length - 1);
            }
            return keepTail ? "..." + source : source + "...";
        }

        private string LauncherPathDisplayText(int maximumWidth)
        {
            ArenaClassicBitmapFontV01 font = vanilla.Compositor.Font("TEENYFNT");
            // An empty path shows a prompt. While editing, a trailing "_" acts as a caret, and
            // keepTail keeps that caret and the end of the path visible as the path grows.
            string source = launcherOriginalArenaPath.Length == 0
                ? "CLICK HERE OR BROWSE FOR ARENA"
                : launcherOriginalArenaPath + (launcherPathEditing ? "_" : "");
            return TruncateLauncherText(font, source, maximumWidth, keepTail: true);
        }

        /// <summary>
        /// Lays resolutions out three per row with columns 101 px apart starting at x 13.
        /// localIndex 4 falls in column 1, row 1, giving x 114.
        /// </summary>
        private static RectInt LauncherResolutionRectangle(int localIndex) =>
            new(13 + localIndex % 3 * 101, 40 + localIndex / 3 * SourceRestPresentationTicksPerCycle, 92, 17);

        // Classic source geometry keeps rows inside the display parchment on the logical 320x200 canvas.
        private static RectInt LauncherBindingRectangle(int row) => new(13, 103 + row * 10, 294, 9);

        /// <summary>
        /// Ceiling division: 7 resolutions at 6 per page gives (7 + 5) / 6 = 2 pages, and an empty
        /// registry gives 0.
        /// </summary>
        private static int LauncherResolutionPageCount() =>
            (ArenaLauncherResolutionRegistryV01.Resolutions.Count + LauncherResolutionRowsPerPage - 1)
            / LauncherResolutionRowsPerPage;

        private void HandleLauncherControlsMouseWheel()
        {
            Event current = Event.current;
            // The wheel scrolls the binding list only on the Controls page, with no conflict
            // prompt or rebind in progress, and only while the pointer is over the list viewport.
            if (launcherPage != ArenaLauncherPageV01.Controls || pendingConflictIntent != null
                || rebindingIntent != null || current.type != EventType.ScrollWheel
                || !LauncherPointerInside(LauncherControlsBindingViewportRectangle))
            {
                return;
            }
            ArenaInputIntentV01[] actions = RebindableActions(settings.ControlProfile);
            // The 6 is the number of visible binding rows, matching the six rows hit-tested in
            // HandleLauncherControlsInput.
            launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ApplyMouseWheel(
                launcherBindingScrollOffset, current.delta.y, actions.Length, 6);
            // Consumes the event so other GUI code in the same pass does not also read it.
            current.Use();
        }

        private void HandleLauncherPointerInput()
        {
            // All launcher clicks are ignored while a rebind is waiting for input and through
            // frame rebindingUiBlockedUntilFrame.
            if (rebindingIntent != null || Time.frameCount <= rebindingUiBlockedUntilFrame) return;
            // In the in-game settings, the Settings or OpenInventory intent closes settings from
            // the settings home and returns to the settings home from any subpage. It also returns
            // early, so no page handler runs that frame.
            if (inGameSettingsOpen && (IntentDown(ArenaInputIntentV01.Settings) || IntentDown(ArenaInputIntentV01.OpenInventory)))
            {
                if (launcherPage == ArenaLauncherPageV01.SettingsHome) CloseInGameSettings();
                else OpenLauncherPage(ArenaLauncherPageV01.SettingsHome);
                return;
            }
            switch (launcherPage)
            {
                case ArenaLauncherPageV01.Home: HandleLauncherHomeInput(); break;
                case ArenaLauncherPageV01.SettingsHome: HandleLauncherSettingsHomeInput(); break;
                case ArenaLauncherPageV01.OriginalGame: HandleLauncherOriginalGameInput(); break;
                case ArenaLauncherPageV01.Display: HandleLauncherDisplayInput(); break;
                case ArenaLauncherPageV01.Controls: HandleLauncherControlsInput(); break;
                case ArenaLauncherPageV01.Audio: HandleLauncherAudioInput(); break;
                case ArenaLauncherPageV01.Gameplay: HandleLauncherGameplayInput(); break;
            }
        }

        private void HandleLauncherHomeInput()
        {
            // The else-if chain lets only the first matching rectangle act per frame. Play also
            // requires LauncherCanPlay and starts BeginLauncherPlay through the loading queue
            // instead of calling it directly.
            if (vanilla.Click(LauncherOriginalGameRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.OriginalGame);
            else if (vanilla.Click(LauncherDisplayRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Display);
            else if (vanilla.Click(LauncherControlsRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Controls);
            else if (vanilla.Click(LauncherAudioRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Audio);
            else if (vanilla.Click(LauncherGameplayRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Gameplay);
            else if (LauncherCanPlay && vanilla.Click(LauncherPlayRectangle, classicInput))
                QueueLoadingOperation("Preparing opening cinematic", BeginLauncherPlay);
        }

        private void HandleLauncherSettingsHomeInput()
        {
            // Reuses the Home rectangles with each slot moved one page along: the original-game
            // slot opens Display, and so on down to the play slot, which closes the settings.
            if (vanilla.Click(LauncherOriginalGameRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Display);
            else if (vanilla.Click(LauncherDisplayRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Controls);
            else if (vanilla.Click(LauncherControlsRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Audio);
            else if (vanilla.Click(LauncherAudioRectangle, classicInput)) OpenLauncherPage(ArenaLauncherPageV01.Gameplay);
            else if (vanilla.Click(LauncherPlayRectangle, classicInput)) CloseInGameSettings();
        }

        private void HandleLauncherOriginalGameInput()
        {
            if (vanilla.Click(LauncherOriginalPathFieldRectangle, classicInput))
            {
                // Setting launcherPathEditing lets HandleLauncherPathKeyboard take keystrokes; the
                // return stops any other button being read this frame.
                launcherPathEditing = true; Status = "ENTER ORIGINAL ARENA PATH"; return;
            }
            if (vanilla.Click(LauncherOriginalAutoDetectRectangle, classicInput))
            {
                launcherPathEditing = false; AutoDetectLauncherInstall(); return;
            }
            if (vanilla.Click(LauncherOriginalBrowseRectangle, classicInput))
            {
                launcherPathEditing = false;
                // A picked folder replaces the path and is validated at once. A cancelled pick
                // leaves the path as it was and only changes the status.
                if (ArenaNativeFolderPickerV01.TryPick("Select The Elder Scrolls Arena folder", out string selectedPath))
                {
                    launcherOriginalArenaPath = selectedPath; InvalidateLauncherInstallValidation();
                    ValidateLauncherInstall();
                }
                else
                {
                    Status = "PASTE THE ORIGINAL ARENA PATH INTO THE FIELD";
                }
                return;
            }
            if (vanilla.Click(LauncherOriginalValidateRectangle, classicInput))
            {
                launcherPathEditing = false; ValidateLauncherInstall(); return;
            }
            // Leaving the page also ends path editing.
            if (vanilla.Click(LauncherBackRectangle, classicInput)) { launcherPathEditing = false; OpenLauncherPage(LauncherRootPage); }
        }

        private void HandleLauncherDisplayInput()
        {
            // Only the resolutions on the current page are hit-tested, and the bounds check stops
            // early on a partial last page.
            int firstResolution = launcherResolutionPage * LauncherResolutionRowsPerPage;
            for (int localIndex = 0; localIndex < LauncherResolutionRowsPerPage
                && firstResolution + localIndex < ArenaLauncherResolutionRegistryV01.Resolutions.Count; localIndex++)
            {
                if (!vanilla.Click(LauncherResolutionRectangle(localIndex), classicInput)) continue;
                ArenaLauncherResolutionV01 resolution = ArenaLauncherResolutionRegistryV01.Resolutions[firstResolution + localIndex];
                // A resolution click sets width and height together, applies the display settings,
                // persists them and ends handling for the frame.
                settings.Width = resolution.Width; settings.Height = resolution.Height;
                ApplyLauncherDisplaySettings();
                PersistLauncherSettings(); return;
            }
            // The previous- and next-page buttons only respond when a page exists in that
            // direction, so launcherResolutionPage stays between 0 and the page count minus one.
            if (launcherResolutionPage > 0 && vanilla.Click(new RectInt(14, 125, 42, WildernessRuntimePreparationBatchSize), classicInput)) { launcherResolutionPage--; return; }
            if (launcherResolutionPage + 1 < LauncherResolutionPageCount()
                && vanilla.Click(new RectInt(264, 125, 42, WildernessRuntimePreparationBatchSize), classicInput)) { launcherResolutionPage++; return; }

            // The three display modes sit in one row at y 145, using the same 101 px column
            // spacing as the resolution grid; array order decides which column sets which mode.
            ArenaLauncherDisplayModeV01[] modes = {
                ArenaLauncherDisplayModeV01.Windowed,
                ArenaLauncherDisplayModeV01.ExclusiveFullscreen,
                ArenaLauncherDisplayModeV01.BorderlessFullscreen
            };
            for (int index = 0; index < modes.Length; index++)
            {
                if (!vanilla.Click(new RectInt(13 + index * 101, 145, 92, WildernessRuntimePreparationBatchSize), classicInput)) continue;
                launcherDisplayMode = modes[index];
                ApplyLauncherDisplaySettings();
                PersistLauncherSettings(); return;
            }
            if (vanilla.Click(new RectInt(13, 165, 92, 17), classicInput))
            {
                launcherVSync = !launcherVSync;
                ApplyLauncherDisplaySettings();
                PersistLauncherSettings();
                return;
            }
            if (vanilla.Click(new RectInt(112, 165, 92, 17), classicInput))
            {
                // Cycles to the next frame-rate limit and wraps at the end: with four limits,
                // index 3 goes to 0. A current value not in the list gives IndexOf -1, so the
                // first limit is chosen.
                int current = ArenaLauncherResolutionRegistryV01.FrameRateLimits.ToList().IndexOf(launcherFrameRateLimit);
                launcherFrameRateLimit = ArenaLauncherResolutionRegistryV01.FrameRateLimits[
                    (current + 1) % ArenaLauncherResolutionRegistryV01.FrameRateLimits.Count];
                ApplyLauncherDisplaySettings();
                PersistLauncherSettings();
                return;
            }
            if (vanilla.Click(LauncherBackRectangle, classicInput)) OpenLauncherPage(LauncherRootPage);
        }

        private void HandleLauncherControlsInput()
        {
            // While a binding conflict prompt is open, only its Swap, Keep and cancel buttons
            // respond; everything else on the page is ignored.
            if (pendingConflictIntent != null)
            {
                if (vanilla.Click(new RectInt(35, 139, 70, 18), classicInput)) ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.Swap);
                else if (vanilla.Click(new RectInt(125, 139, 70, 18), classicInput)) ApplyPendingBindingConflict(ArenaBindingConflictDispositionV01.Keep);
                else if (vanilla.Click(new RectInt(215, 139, 70, 18), classicInput)) ClearPendingBindingConflict();
                return;
            }
            ArenaControlProfileV01[] profiles = { ArenaControlProfileV01.RetroMouseKeyboard, ArenaControlProfileV01.ModernMap, ArenaControlProfileV01.Controller };
            for (int index = 0; index < profiles.Length; index++)
            {
                if (!vanilla.Click(new RectInt(13 + index * 101, 34, 92, 15), classicInput)) continue;
                // Switching profile resets the scroll to the top and drops any rebind or conflict,
                // because the list of rebindable actions depends on the profile.
                settings.ControlProfile = profiles[index]; launcherBindingScrollOffset = 0;
                rebindingIntent = null; ClearPendingBindingConflict(); PersistLauncherSettings(); return;
            }
            // Sensitivity moves by 0.1 per click. ChangeLauncherSensitivity decides whether the
            // controller or mouse value changes.
            if (vanilla.Click(new RectInt(13, 53, 35, 14), classicInput)) { ChangeLauncherSensitivity(-0.1f); return; }
            if (vanilla.Click(new RectInt(272, 53, 35, 14), classicInput)) { ChangeLauncherSensitivity(0.1f); return; }
            if (vanilla.Click(new RectInt(13, 70, 140, 14), classicInput))
            {
                settings.InvertMouseY = !settings.InvertMouseY; PersistLauncherSettings(); return;
            }
            if (vanilla.Click(new RectInt(167, 70, 140, 14), classicInput))
            {
                settings.InvertMovementSpeedWheel = !settings.InvertMovementSpeedWheel; PersistLauncherSettings(); return;
            }
            ArenaInputBindingSlotV01[] slots = { ArenaInputBindingSlotV01.Primary, ArenaInputBindingSlotV01.Secondary, ArenaInputBindingSlotV01.Tertiary };
            for (int index = 0; index < slots.Length; index++)
            {
                if (vanilla.Click(new RectInt(13 + index * 101, 87, 92, 13), classicInput))
                {
                    // Choosing a slot only sets which slot later row clicks rebind, and cancels
                    // any rebind in progress.
                    launcherBindingSlot = slots[index]; rebindingIntent = null; return;
                }
            }
            ArenaInputIntentV01[] actions = RebindableActions(settings.ControlProfile);
            // The offset is clamped again before hit-testing because the action count can change
            // with the profile; together with the loop bound, first + rowIndex stays a valid
            // index.
            launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(
                launcherBindingScrollOffset, actions.Length, 6);
            int first = launcherBindingScrollOffset;
            for (int rowIndex = 0; rowIndex < 6 && first + rowIndex < actions.Length; rowIndex++)
            {
                if (vanilla.Click(LauncherBindingRectangle(rowIndex), classicInput))
                {
                    BeginRebinding(actions[first + rowIndex], launcherBindingSlot);
                    // BeginRebinding is expected to set rebindingIntent and rebindingSlot, which
                    // the status line then reads.
                    Status = string.Format("PRESS INPUT FOR {0} {1}", rebindingIntent, rebindingSlot); return;
                }
            }
            if (vanilla.Click(LauncherControlsResetRectangle, classicInput))
            {
                // Resets the bindings of the current profile only, and saves through
                // SavePersistentControlSettings rather than PersistLauncherSettings.
                settings.Rebindings.Reset(settings.ControlProfile); rebindingIntent = null;
                ClearPendingBindingConflict();
                SavePersistentControlSettings(); return;
            }
            if (vanilla.Click(LauncherBackRectangle, classicInput))
            {
                rebindingIntent = null;
                ClearPendingBindingConflict();
                OpenLauncherPage(LauncherRootPage);
            }
        }

        private void HandleLauncherAudioInput()
        {
            // The three volume rows are checked at y 45, 82 and 119. The first row that handles a
            // click stops the rest, including Back.
            if (HandleLauncherValueControl(45, () => settings.MasterVolume, v => settings.MasterVolume = v)) return;
            if (HandleLauncherValueControl(82, () => settings.MusicVolume, v => settings.MusicVolume = v)) return;
            if (HandleLauncherValueControl(119, () => settings.EffectsVolume, v => settings.EffectsVolume = v)) return;
            if (vanilla.Click(LauncherBackRectangle, classicInput)) OpenLauncherPage(LauncherRootPage);
        }

        /// <summary>
        /// Each click moves the value by 0.05 and clamps it to 0..1, so 0.98 + 0.05 becomes 1. The
        /// new value goes to the audio runtime before it is persisted. Returns false when neither
        /// button was clicked so the caller can check further controls.
        /// </summary>
        private bool HandleLauncherValueControl(int y, Func<float> getter, Action<float> setter)
        {
            float delta;
            if (vanilla.Click(new RectInt(28, y, 45, SourceRestPresentationTicksPerCycle), classicInput)) delta = -0.05f;
            else if (vanilla.Click(new RectInt(247, y, 45, SourceRestPresentationTicksPerCycle), classicInput)) delta = 0.05f;
            else return false;
            setter(Mathf.Clamp01(getter() + delta)); ApplyAudioSettingsToRuntime(); PersistLauncherSettings();
            return true;
        }

        private void HandleLauncherGameplayInput()
        {
            // Classic HUD cannot be chosen under the ModernMap profile. UI scale and text scale
            // change only with the ClassicFaithful HUD, in 0.05 steps clamped to 0.75..2.5. The
            // default movement tier stays within 1..8 and also resets the selected tier.
            if (settings.ControlProfile != ArenaControlProfileV01.ModernMap && vanilla.Click(new RectInt(28, 52, 125, SourceRestPresentationTicksPerCycle), classicInput)) settings.HudProfile = ArenaHudProfileV01.ClassicFaithful;
            else if (vanilla.Click(new RectInt(167, 52, 125, SourceRestPresentationTicksPerCycle), classicInput)) settings.HudProfile = ArenaHudProfileV01.ModernEnhanced;
            else if (vanilla.Click(new RectInt(28, 78, 264, 18), classicInput)) settings.SkipIntro = !settings.SkipIntro;
            else if (settings.HudProfile == ArenaHudProfileV01.ClassicFaithful && vanilla.Click(new RectInt(28, 100, 45, 18), classicInput)) settings.UiScale = Mathf.Clamp(settings.UiScale - 0.05f, .75f, 2.5f);
            else if (settings.HudProfile == ArenaHudProfileV01.ClassicFaithful && vanilla.Click(new RectInt(247, 100, 45, 18), classicInput)) settings.UiScale = Mathf.Clamp(settings.UiScale + 0.05f, .75f, 2.5f);
            else if (settings.HudProfile == ArenaHudProfileV01.ClassicFaithful && vanilla.Click(new RectInt(28, 122, 45, 18), classicInput)) settings.ModernTextScale = Mathf.Clamp(settings.ModernTextScale - 0.05f, .75f, 2.5f);
            else if (settings.HudProfile == ArenaHudProfileV01.ClassicFaithful && vanilla.Click(new RectInt(247, 122, 45, 18), classicInput)) settings.ModernTextScale = Mathf.Clamp(settings.ModernTextScale + 0.05f, .75f, 2.5f);
            else if (vanilla.Click(new RectInt(28, 144, 45, 18), classicInput)) { settings.DefaultMovementSpeedTier = Math.Max(1, settings.DefaultMovementSpeedTier - 1); settings.SelectedMovementSpeedTier = settings.DefaultMovementSpeedTier; }
            else if (vanilla.Click(new RectInt(247, 144, 45, 18), classicInput)) { settings.DefaultMovementSpeedTier = Math.Min(8, settings.DefaultMovementSpeedTier + 1); settings.SelectedMovementSpeedTier = settings.DefaultMovementSpeedTier; }
            else if (vanilla.Click(LauncherBackRectangle, classicInput)) { OpenLauncherPage(LauncherRootPage); return; }
            else return;
            // Reached once per handled click. Back and the no-click case return earlier, so they
            // persist nothing.
            PersistLauncherSettings();
        }

        private void ChangeLauncherSensitivity(float delta)
        {
            // Both sensitivities are clamped to 0.1..5, so 0.15 - 0.1 gives 0.1 rather than 0.05.
            if (settings.ControlProfile == ArenaControlProfileV01.Controller) settings.ControllerSensitivity = Mathf.Clamp(settings.ControllerSensitivity + delta, .1f, 5);
            else settings.MouseSensitivity = Mathf.Clamp(settings.MouseSensitivity + delta, .1f, 5);
            SavePersistentControlSettings();
        }

        /// <summary>
        /// Back and page changes return to the settings home while the in-game settings are open,
        /// and to the launcher home otherwise.
        /// </summary>
        private ArenaLauncherPageV01 LauncherRootPage => inGameSettingsOpen ? ArenaLauncherPageV01.SettingsHome : ArenaLauncherPageV01.Home;
        private void OpenLauncherPage(ArenaLauncherPageV01 page)
        {
            // Any page change ends path editing, cancels a pending rebind and clears a conflict
            // prompt, so none of them carries over to another page.
            launcherPage = page; launcherPathEditing = false; rebindingIntent = null;
            ClearPendingBindingConflict();
            if (page == ArenaLauncherPageV01.Controls)
            {
                ArenaInputIntentV01[] actions = RebindableActions(settings.ControlProfile);
                launcherBindingScrollOffset = ArenaLauncherControlsScrollRuntimeV01.ClampOffset(
                    launcherBindingScrollOffset, actions.Length, 6);
            }
            // Tells classicInput whether the left button is held as the page opens, so the page's
            // clicks start from the real button state.
            classicInput.EnterState(Input.GetMouseButton(0));
            // Home shows readiness or the install status; every other page shows its enum name in
            // upper case.
            Status = page == ArenaLauncherPageV01.Home ? (LauncherCanPlay ? "LAUNCHER READY" : LauncherInstallStatusText()) : page.ToString().ToUpperInvariant();
        }

        private void HandleLauncherPathKeyboard()
        {
            // Only KeyDown events are read, and only while the path field is being edited.
            if (!launcherPathEditing || Event.current.type != EventType.KeyDown) return;
            Event eventData = Event.current;
            bool commandModifier = eventData.control || eventData.command;
            // Escape stops editing without validating; Enter and keypad Enter stop editing and
            // validate the path.
            if (eventData.keyCode == KeyCode.Escape) { launcherPathEditing = false; eventData.Use(); return; }
            if (eventData.keyCode == KeyCode.Return || eventData.keyCode == KeyCode.KeypadEnter)
            {
                launcherPathEditing = false; ValidateLauncherInstall(); eventData.Use(); return;
            }
            if (commandModifier && eventData.keyCode == KeyCode.V)
            {
                string clipboard = GUIUtility.systemCopyBuffer ?? "";
                // A paste that would push the path past 1024 characters is dropped whole but still
                // consumed.
                if (launcherOriginalArenaPath.Length + clipboard.Length <= 1024)
                {
                    launcherOriginalArenaPath += clipboard;
                    InvalidateLauncherInstallValidation();
                }
                eventData.Use();
                return;
            }
            // Ctrl or Command with A clears the whole path; there is no selection.
            if (commandModifier && eventData.keyCode == KeyCode.A)
            {
                launcherOriginalArenaPath = ""; InvalidateLauncherInstallValidation(); eventData.Use(); return;
            }
            if (eventData.keyCode == KeyCode.Backspace)
            {
                if (launcherOriginalArenaPath.Length > 0)
                {
                    launcherOriginalArenaPath = launcherOriginalArenaPath.Substring(0, launcherOriginalArenaPath.Length - 1);
                    InvalidateLauncherInstallValidation();
                }
                eventData.Use(); return;
            }
            // char.IsControl filters out keys that carry no printable character, which are left
            // unconsumed. Typed characters stop at 1024, and each change invalidates the last
            // validation.
            if (!char.IsControl(eventData.character) && launcherOriginalArenaPath.Length < 1024)
            {
                launcherOriginalArenaPath += eventData.character;
                InvalidateLauncherInstallValidation(); eventData.Use();
            }
        }

        /// <summary>
        /// With the hydrated store active, any path change re-validates at once. Otherwise the
        /// result becomes null, which draws the field as unvalidated until Validate is pressed.
        /// </summary>
        private void InvalidateLauncherInstallValidation()
        {
            if (ArenaRuntimeContentRootV01.HydratedStoreActive)
            {
                launcherInstallValidation = ArenaPublicLauncherContentAuthorityV01.Validate(launcherOriginalArenaPath);
                Status = LauncherInstallStatusText();
            }
            else
            {
                launcherInstallValidation = null;
                Status = "ORIGINAL ARENA PATH REQUIRES VALIDATION";
            }
        }

        private void AutoDetectLauncherInstall()
        {
            Status = "SEARCHING FOR ORIGINAL ARENA...";
            // With the hydrated store active, only the current path is validated; otherwise the
            // detection candidates are searched.
            launcherInstallValidation = ArenaRuntimeContentRootV01.HydratedStoreActive
                ? ArenaPublicLauncherContentAuthorityV01.Validate(launcherOriginalArenaPath)
                : ArenaLauncherInstallRuntimeV01.AutoDetect(LauncherAutoDetectionCandidates());
            // The resolved path is written back and persisted only for a playable result that is
            // not the verified hydrated store, so in that case the path field stays as it was.
            if (launcherInstallValidation.CanPlay && !ArenaPublicLauncherContentAuthorityV01.IsVerifiedHydratedStore(launcherInstallValidation))
            {
                launcherOriginalArenaPath = launcherInstallValidation.ResolvedPath;
                PersistLauncherSettings();
            }
            Status = LauncherInstallStatusText();
        }
    }
}
