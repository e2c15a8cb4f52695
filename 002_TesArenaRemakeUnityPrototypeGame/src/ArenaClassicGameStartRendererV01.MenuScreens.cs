/*
 * Draws the game-start and menu screens onto the compositor's logical canvas, and computes the
 * viewport rectangles used to place water, text and modern HUD overlays. Full-screen compositions
 * first clear the canvas to black, directly or through ComposeSource, and then draw text at fixed
 * logical coordinates. The loot popup and service menu clear to transparent instead, so they can
 * sit over another image. All drawing goes through the shared Compositor and resources. Spell
 * effect templates are parsed from resource text on first use and cached in spellEffectTemplates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaClassicGameStartRendererV01 : IDisposable
{
    /// <summary>
    /// Places the water overlay relative to the screen's vertical midline rather than at the
    /// projected band itself. clippedTop is where the water rectangle begins once scaled from the
    /// 147-pixel-tall classic view into WorldRect, and inset is how far the projected band sits
    /// below that. The panel starts at midline plus inset, clamped between the world top and the
    /// client height, and runs to the bottom of the client with a height of at least 0. For
    /// example, with WorldRect Y 0, height 400, client height 400 and inset 0, the panel covers y
    /// 200 to 400. Lava raises the midline by LavaImmersionOverlayRaisePixels.
    /// </summary>
    public static ArenaViewportRectangleV01 WaterImmersionOverlayDestination(ArenaViewportRectangleV01 projectedWaterBand, ArenaGameplayPresentationGeometryV01 presentation, bool lava = false)
    {
        var clippedTop = presentation.WorldRect.Y + presentation.WorldRect.Height * WaterViewportRectangle.y / 147f;
        var inset = projectedWaterBand.Y - clippedTop;
        var midline = presentation.WorldRect.Y + presentation.WorldRect.Height * .5f;
        if (lava) midline -= LavaImmersionOverlayRaisePixels;
        var panelY = Mathf.Clamp(midline + inset, presentation.WorldRect.Y, presentation.ClientHeight);
        return new ArenaViewportRectangleV01(projectedWaterBand.X, panelY, projectedWaterBand.Width, Mathf.Max(0, presentation.ClientHeight - panelY));
    }
    /// <summary>
    /// Only DescriptiveViewportTextRectangle gets special treatment; every other rectangle maps
    /// straight through WorldLogicalRect. The descriptive text keeps full size up to a client width
    /// of 640 and shrinks to 75% above that. It is centred horizontally in the world rect, while
    /// its top uses the unscaled text.y. For example, with text width 200, ClassicScaleX 2 and
    /// client width 1280, the width is 200*2*.75 = 300, so it starts 490 pixels into a 1280-wide
    /// world rect.
    /// </summary>
    static ArenaViewportRectangleV01 ViewportTextDestination(ArenaGameplayPresentationGeometryV01 presentation, RectInt text)
    {
        if (!text.Equals(DescriptiveViewportTextRectangle))
            return presentation.WorldLogicalRect(text.x, text.y, text.width, text.height);
        var scale = presentation.ClientWidth <= 640 ? 1f : .75f;
        var width = text.width * presentation.ClassicScaleX * scale;
        var height = text.height * presentation.ClassicScaleY * scale;
        return new(presentation.WorldRect.X + (presentation.WorldRect.Width - width) * .5f,
            presentation.WorldRect.Y + text.y * presentation.ClassicScaleY, width, height);
    }
    /// <summary>
    /// The requested UI scale is clamped to .75–2.5. The base pixel scale is the smaller classic
    /// axis scale, but never below 1. Height is stretched by ScaleY/ScaleX to keep the classic
    /// non-square pixel shape. With scales 2 and 2.4 and uiScale 1, pixelScale is 2 and the height
    /// gains a factor of 1.2. The cluster is anchored bottom-left with a margin of 14*uiScale.
    /// </summary>
    public static ArenaViewportRectangleV01 ModernMinimalStatusDestination(ArenaGameplayPresentationGeometryV01 presentation, float requestedUiScale)
    {
        var uiScale = Mathf.Clamp(requestedUiScale, .75f, 2.5f);
        var pixelScale = Mathf.Max(1f, Mathf.Min(presentation.ClassicScaleX, presentation.ClassicScaleY)) * uiScale;
        var source = ModernMinimalStatusClusterRectangle;
        var aspect = presentation.ClassicScaleY / presentation.ClassicScaleX;
        var height = source.height * pixelScale * aspect;
        return new(14 * uiScale, presentation.ClientHeight - height - 14 * uiScale, source.width * pixelScale, height);
    }
    /// <summary>
    /// Uses the same clamped scale as the status cluster, but with no aspect correction. The x
    /// position is floored so the compass lands on a whole pixel when centred, and it sits
    /// 10*uiScale below the top.
    /// </summary>
    public static ArenaViewportRectangleV01 ModernMinimalCompassDestination(ArenaGameplayPresentationGeometryV01 presentation, float requestedUiScale)
    {
        var uiScale = Mathf.Clamp(requestedUiScale, .75f, 2.5f);
        var pixelScale = Mathf.Max(1f, Mathf.Min(presentation.ClassicScaleX, presentation.ClassicScaleY)) * uiScale;
        var source = HudCompassRectangle;
        var width = source.width * pixelScale;
        var height = source.height * pixelScale;
        return new(Mathf.Floor((presentation.ClientWidth - width) * .5f), 10 * uiScale, width, height);
    }

    public void ComposeBlack()
    {
        Compositor.Canvas.Clear(Black);
    }
    /// <summary>
    /// Clears first, so nothing from a previous frame shows around a source image smaller than the
    /// canvas.
    /// </summary>
    public void ComposeSource(string sourceName)
    {
        Compositor.Canvas.Clear(Black);
        Compositor.Canvas.Blit(resources.First(sourceName), 0, 0, gameplayMask: false);
    }
    public void ComposeFrame(string sourceName, int frame)
    {
        Compositor.Canvas.Clear(Black);
        var frames = resources.Frames(sourceName);
        // The requested frame is clamped to the available range, so past-the-end frames hold on
        // the last one. A resource with no frames leaves the canvas black.
        if (frames.Length > 0) Compositor.Canvas.Blit(frames[System.Math.Clamp(frame, 0, frames.Length - 1)], 0, 0, gameplayMask: false);
    }
    public void ComposeApplicationStartupDirectIntroV07(Texture2D exactFrame) => ComposeDirectCinematicTextureV07(exactFrame);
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
    public void ComposeStoryLocationIntro(string sourceName, string title, string loreText)
    {
        ComposeSource(sourceName);
        // The background is composed on every call, but the title and lore text are drawn only
        // during a render event.
        if (!ArenaClassicLogicalCanvasV01.IsRenderEvent) return;
        var text = Compositor.Font(DescriptiveViewportTextFontId);
        var canvas = Compositor.Canvas;
        canvas.DrawCenteredSourceText(text, title, SaveSlotCenterX, 133, SheetChoice, false);
        var y = 142;
        // Lore wraps at 298 pixels and advances by the font's line height from y 142, just under
        // the title at y 133.
        foreach (var lore in canvas.SourceWrappedLines(text, loreText, 298))
        {
            canvas.DrawCenteredSourceText(text, lore, SaveSlotCenterX, y, SheetChoice, false);
            y += text.LineHeight;
        }
    }
    public void ComposeGameStartPrisonVisionV07(Texture2D exactFrame, string subtitle)
    {
        ComposeDirectCinematicTextureV07(exactFrame);
        DrawSourceCinematicSubtitle(subtitle, new(105, 174, 207, 255));
    }
    void ComposeDirectCinematicTextureV07(Texture2D exactTexture)
    {
        // Throws before the canvas is cleared, so a null texture leaves the previous image in
        // place.
        if (exactTexture == null) throw new ArgumentNullException(nameof(exactTexture));
        Compositor.Canvas.Clear(Black);
        Compositor.Canvas.BlitDynamic(exactTexture, 0, 0, gameplayMask: false);
    }
    public void ComposeMainMenu()
    {
        ComposeSource("MENU");
    }
    public void ComposeLoadMenu(IReadOnlyList<string> slotLabels, int selectedSlot, string primaryLabel = "Load", string secondaryLabel = "Cancel", string leftFooter = "", bool showDelete = false, bool deletePending = false, string deleteEntry = "", bool deleteRejected = false)
    {
        ComposeSource("LOADSAVE");
        var text = Compositor.Font("ARENAFNT");
        // At most ten slots are drawn, whatever the list length. Each label is vertically centred
        // on y = 8 + i*SaveSlotStepY and inset 3 pixels on each side of its slot rectangle.
        for (var i = 0; i < System.Math.Min(10, slotLabels.Count); i++)
        {
            var color = i == selectedSlot ? SheetChoice : SheetText;
            var y = 8 + i * SaveSlotStepY;
            var slotRectangle = SaveSlotRectangle(i);
            DrawClippedText(text, slotLabels[i], new(slotRectangle.x + 3, y - text.Height / 2, slotRectangle.width - 6, text.Height), color, true, false);
        }
        // The delete prompt replaces the footer and buttons entirely. The typed entry is shown
        // with a trailing underscore as a cursor, and the method returns before the Load and
        // Cancel labels are drawn.
        if (deletePending)
        {
            DrawClippedText(text, deleteRejected ? "Type DELETE exactly:" : "Type DELETE to remove save:", new(6, 153, 308, 10), SheetChoice);
            Compositor.Canvas.DrawCenteredText(text, deleteEntry + "_", SaveSlotCenterX, 172, SheetChoice, true);
            return;
        }
        // The footer gets 150 pixels when the Delete label is shown and 210 otherwise.
        if (!string.IsNullOrWhiteSpace(leftFooter)) DrawClippedText(text, leftFooter, new(4, 178, showDelete ? 150 : 210, text.Height), SheetChoice);
        if (showDelete) Compositor.Canvas.DrawCenteredText(text, "Delete", LoadMenuDeleteRectangle.x + LoadMenuDeleteRectangle.width / 2, 178, SheetChoice, true);
        Compositor.Canvas.DrawText(text, primaryLabel, 225, 178, SheetChoice, true);
        Compositor.Canvas.DrawText(text, secondaryLabel, 268, 178, SheetChoice, true);
    }

    public static IReadOnlyList<Vector2Int> RegionalArmorRatingPositions => regionalArmorRatingPositions;
    /// <summary>
    /// Integer division truncates toward zero. Agility 7 plus equipment 20 gives 27/5 = 5, so the
    /// rating is 5. A sum of -3 gives 0, so the rating is 10.
    /// </summary>
    public static int OriginalRegionalArmorRating(int agilityDefense, int equipmentContribution) => 10 - (agilityDefense + equipmentContribution) / 5;

    public void ComposeInventory(IReadOnlyList<string> itemLines, int selectedRow, string mode, string selectedDetail = "", ArenaPaperDollCompositionV01 paperDoll = null, int? playerLevel = null, uint? gold = null, string characterName = "", IReadOnlyList<int> regionalArmorRatings = null)
        => ComposeInventory(itemLines.Select(line => new ArenaClassicInventoryLineV02(line, SheetText)).ToArray(), selectedRow, mode, selectedDetail, paperDoll, playerLevel, gold, characterName, regionalArmorRatings);

    public void ComposeInventory(IReadOnlyList<ArenaClassicInventoryLineV02> itemLines, int selectedRow, string mode, string selectedDetail = "", ArenaPaperDollCompositionV01 paperDoll = null, int? playerLevel = null, uint? gold = null, string characterName = "", IReadOnlyList<int> regionalArmorRatings = null)
    {
        // Without a paper doll the EQUIP sheet is composed on a cleared canvas. With one, the doll
        // is drawn first and the EQUIP sheet is blitted over it without clearing.
        if (paperDoll == null)
        {
            ComposeSource("EQUIP");
        }
        else
        {
            ComposePaperDoll(paperDoll);
            Compositor.Canvas.Blit(resources.First("EQUIP"), 0, 0, gameplayMask: false);
        }

        var text = Compositor.Font("ARENAFNT");
        if (!string.IsNullOrWhiteSpace(characterName)) DrawClippedText(text, characterName.Trim(), new(10, 8, 150, 9), SheetChoice);
        if (playerLevel.HasValue) DrawClippedText(text, playerLevel.Value.ToString(), new(133, 23, 29, 9), SheetChoice);
        if (gold.HasValue) DrawClippedText(text, "Gold " + gold.Value, new(10, 23, 88, 9), SheetChoice);
        // Ratings are drawn only when at least seven values are supplied. The loop runs over the
        // position table's length, so the list must have at least as many entries as that table.
        // The format gives "+3", "-2" or "0".
        if (regionalArmorRatings is { Count: >= 7 })
        {
            var definitions = paperDoll?.Female == true ? femaleRegionalArmorRatingPositions : regionalArmorRatingPositions;
            for (var part = 0; part < definitions.Length; part++)
                Compositor.Canvas.DrawText(text, regionalArmorRatings[part].ToString("+#;-#;0"), definitions[part].x, definitions[part].y, SheetChoice);
        }

        // An empty list shows a mode-specific message. Service mode still draws its detail text,
        // because it may describe the service rather than a row.
        if (itemLines.Count == 0)
        {
            Compositor.Canvas.DrawCenteredText(text, mode == "SPELLBOOK" ? "No spells known" : mode == "CONTAINER" ? "Nothing here" : mode == "SERVICE" ? "Nothing available" : "Nothing carried", 85, 76, SheetText);
            if (mode == "SERVICE") DrawServiceDetail(selectedDetail);
            return;
        }

        // Shows a window of seven rows that keeps the selection on the fourth row where possible.
        // With 20 items, selecting 15 starts at 12, selecting 19 starts at 13 (the last full
        // window), and selecting 1 starts at 0.
        var first = System.Math.Clamp(selectedRow - 3, 0, System.Math.Max(0, itemLines.Count - 7));
        for (var visibleRow = 0; visibleRow < 7 && first + visibleRow < itemLines.Count; visibleRow++)
        {
            var actualRow = first + visibleRow;
            if (actualRow == selectedRow) DrawClippedText(text, ">", new(4, 56 + visibleRow * 10, 6, 9), SheetChoice);
            var hasAmount = !string.IsNullOrWhiteSpace(itemLines[actualRow].RightText);
            // Rows with right-hand text, such as an amount, shrink the name column from 150 to 112
            // pixels to leave room for the 37-pixel right-aligned field.
            DrawClippedText(text, itemLines[actualRow].Text, new(10, 56 + visibleRow * 10, hasAmount ? 112 : 150, 9), itemLines[actualRow].Color);
            if (hasAmount) DrawRightAligned(text, itemLines[actualRow].RightText, new(123, 56 + visibleRow * 10, 37, 9), itemLines[actualRow].Color);
        }

        // When selectedDetail is blank, selectedRow is used directly as an index. It must then be
        // a valid row, because it is not clamped here.
        var detail = string.IsNullOrWhiteSpace(selectedDetail) ? itemLines[selectedRow].Text : selectedDetail;
        if (mode == "SERVICE")
        {
            DrawServiceDetail(detail);
            return;
        }
        // Carriage returns are removed, and only the first three lines are drawn, at y 147, 156
        // and 165.
        var lines = detail.Replace("\r", string.Empty).Split('\n');
        for (var i = 0; i < System.Math.Min(3, lines.Length); i++) DrawClippedText(text, lines[i], new(10, 147 + i * 9, 150, 9), SheetText);
    }
    /// <summary>
    /// Clamps the selection into range before applying the same seven-row window as the inventory.
    /// Any list of seven or fewer items always starts at 0, and an empty list returns 0.
    /// </summary>
    public static int LootFirstVisibleRow(int selectedRow, int itemCount) => itemCount <= 0 ? 0 : System.Math.Clamp(System.Math.Clamp(selectedRow, 0, itemCount - 1) - 3, 0, System.Math.Max(0, itemCount - 7));
    public void ComposeLootPopup(IReadOnlyList<ArenaClassicInventoryLineV02> itemLines, int selectedRow)
    {
        if (itemLines == null) throw new ArgumentNullException(nameof(itemLines));
        // Clears to transparent so only the popup pixels cover whatever is composited beneath.
        Compositor.Canvas.Clear(Transparent);
        Compositor.DrawDefaultPaletteIndexed(lootPopupIndices, LootPopupRectangle.width, LootPopupRectangle.height, 12, LootPopupRectangle.x, LootPopupRectangle.y, LootPopupRectangle, false);
        var text = Compositor.Font(DescriptiveViewportTextFontId);
        if (itemLines.Count == 0)
        {
            Compositor.Canvas.DrawCenteredText(text, "Nothing here", LootListRectangle.x + LootListRectangle.width / 2, 58, LootText);
            return;
        }
        // Out-of-range selections are clamped here, unlike the inventory. Rows step by 9 pixels,
        // and the cursor sits at x 78.
        var selected = System.Math.Clamp(selectedRow, 0, itemLines.Count - 1);
        var first = LootFirstVisibleRow(selected, itemLines.Count);
        for (var visibleRow = 0; visibleRow < 7 && first + visibleRow < itemLines.Count; visibleRow++)
        {
            var row = first + visibleRow;
            var y = LootListRectangle.y + visibleRow * 9;
            if (row == selected) DrawClippedText(text, ">", new(78, y, 7, text.Height), LootText);
            DrawClippedText(text, itemLines[row].Text, new(LootListRectangle.x, y, LootListRectangle.width, text.Height), itemLines[row].Color);
        }
    }
    public void ComposeServiceInventory(IReadOnlyList<ArenaClassicInventoryLineV02> itemLines, int selectedRow, string selectedDetail, uint availableGold, int? playerLevel = null)
        => ComposeInventory(itemLines, selectedRow, "SERVICE", selectedDetail, null, playerLevel, availableGold);

    void DrawServiceDetail(string detail)
    {
        // Line endings are normalised so that CRLF and lone CR each count as one break when
        // wrapping.
        if (!ArenaClassicLogicalCanvasV01.IsRenderEvent || string.IsNullOrWhiteSpace(detail)) return;
        var normalized = detail.Replace("\r\n", "\n").Replace('\r', '\n');
        var bounds = new RectInt(10, 147, 150, 27);
        var font = Compositor.Font("ARENAFNT");
        var lineCount = Compositor.Canvas.WrappedLineCount(font, normalized, bounds.width);
        // Switches to the descriptive font when the wrapped ARENAFNT text would be taller than the
        // 27-pixel box. For instance, with height 8 and line height 9, three lines need 26 pixels
        // and fit, while four need 35 and switch.
        if (font.Height + System.Math.Max(0, lineCount - 1) * font.LineHeight > bounds.height) font = Compositor.Font(DescriptiveViewportTextFontId);
        Compositor.Canvas.DrawWrapped(font, normalized, bounds, SheetText);
    }
    public void ComposeServiceMenu(string title, IReadOnlyList<string> choices, int selectedChoice, float openProgress = 1f)
    {
        // Rejects a blank title or an empty choice list before touching the canvas.
        if (string.IsNullOrWhiteSpace(title) || choices == null || choices.Count == 0) throw new ArgumentException("A source service menu requires a title and choices.");
        Compositor.Canvas.Clear(Transparent);
        DrawSourceDialogueMenu(title, choices, selectedChoice, true, openProgress);
    }
    public string SpellEffectDescription(ArenaGlobalRpgRegistryV01 registry, ArenaSpellDefinitionV01 spell, ArenaSpellEffectSlotV01 effect)
        => ArenaSpellbookPresentationV01.DescribeEffect(registry, spell, effect, spellEffectTemplates ??= ArenaSpellbookPresentationV01.ParseEffectTemplates(resources.SpellDescriptionText()));
    public void ComposeSpellEffectSheet(ArenaGlobalRpgRegistryV01 registry, string playerName, int playerLevel, uint gold, ArenaSpellDefinitionV01 spell, int pointCost, int page)
    {
        ComposeSource("CHARSPEL");
        var backgroundText = Compositor.Font("ARENAFNT");
        var title = Compositor.Font(DescriptiveViewportTextFontId);
        DrawClippedText(backgroundText, playerName, new(46, 23, 148, 9), ParchmentText, false, false);
        DrawClippedText(backgroundText, playerLevel.ToString(), new(43, 34, 50, 9), ParchmentText, false, false);
        DrawClippedText(title, gold.ToString(), new(247, 23, 61, 9), ParchmentText, false, false);
        // The price shown comes from the spellmaker's service cost for the spell's stored point
        // cost, not from pointCost.
        DrawClippedText(title, ArenaSpellmakerRuntimeV01.CalculateCustomSpellServiceCost(new ArenaCustomSpellSpecificationV01 { StoredPointCost = spell.StoredPointCost }).ToString(), new(261, 34, 47, 9), ParchmentText, false, false);
        // The name uses ARENAFNT when it measures 130 pixels or less, and falls back to the
        // descriptive font otherwise. Any target value outside the listed cases shows as empty.
        DrawClippedText(backgroundText.Measure(spell.OriginalName) <= 130 ? backgroundText : title, spell.OriginalName, new(73, 48, 128, 9), ParchmentText, false, false);
        var targetText = spell.Target switch { ArenaSpellTargetV01.Self => "Caster", ArenaSpellTargetV01.Touch => "Touch", ArenaSpellTargetV01.Target => "1 Target at Range", ArenaSpellTargetV01.EntireGroup => "Area around Caster", ArenaSpellTargetV01.WholeArea => "Area at Range", ArenaSpellTargetV01.Land => "Terrain", _ => "" };
        DrawClippedText(title, targetText, new(56, 60, 140, 9), ParchmentText, false, false);
        DrawClippedText(title, spell.Element.ToString(), new(244, 49, 64, 9), ParchmentText, false, false);
        DrawClippedText(title, pointCost.ToString(), new(261, 60, 47, 9), ParchmentText, false, false);
        // Only active effect slots count toward the single-effect layout, the overview and the
        // paging.
        var effects = spell.Effects.Where(value => value.Active).ToArray();
        if (effects.Length == 1)
        {
            var effect = effects[0];
            var effectName = registry.Effect((int)effect.EffectId).OriginalName;
            var subtypeName = ArenaSpellbookPresentationV01.EffectSubtype(registry, effect).OriginalName;
            Compositor.Canvas.DrawWrapped(backgroundText, effectName + (subtypeName.Length == 0 ? "" : " - " + subtypeName), new(18, 85, 286, 21), ParchmentText, false);
            Compositor.Canvas.DrawWrapped(title, SpellEffectDescription(registry, spell, effect), new(18, 109, 286, 59), ParchmentText, false);
        }
        else if (effects.Length > 1)
        {
            // Pages cycle through effects+1 views, and the double modulo keeps the result
            // non-negative. With three effects, page -1 maps to 3 (the last effect), page 5 maps
            // to 1, and page 0 is the overview of all effects.
            var selectedPage = (page % (effects.Length + 1) + effects.Length + 1) % (effects.Length + 1);
            if (selectedPage == 0)
            {
                // Overview rows share about 88 pixels but are never shorter than 24. Two effects
                // get 44 pixels each, while four get 24 and extend past 88.
                var rowHeight = System.Math.Max(24, 88 / effects.Length);
                for (var i = 0; i < effects.Length; i++)
                {
                    var effect = effects[i];
                    var effectName = registry.Effect((int)effect.EffectId).OriginalName;
                    var subtypeName = ArenaSpellbookPresentationV01.EffectSubtype(registry, effect).OriginalName;
                    var row = $"{i + 1}. {effectName}{(subtypeName.Length == 0 ? "" : " - " + subtypeName)}";
                    var y = 83 + i * rowHeight;
                    DrawClippedText(title, row, new(18, y, 286, 8), ParchmentText, false, false);
                    Compositor.Canvas.DrawWrapped(title, SpellEffectDescription(registry, spell, effect), new(22, y + 8, 282, System.Math.Max(SaveSlotStepY, rowHeight - 9)), ParchmentText, false);
                }
                DrawClippedText(title, $"ALL ({effects.Length})", new(254, 73, 50, 8), ParchmentText, false, false);
            }
            else
            {
                var effectIndex = selectedPage - 1;
                var effect = effects[effectIndex];
                var effectName = registry.Effect((int)effect.EffectId).OriginalName;
                var subtypeName = ArenaSpellbookPresentationV01.EffectSubtype(registry, effect).OriginalName;
                DrawClippedText(title, $"EFFECT {effectIndex + 1}/{effects.Length}", new(242, 73, 62, 8), ParchmentText, false, false);
                Compositor.Canvas.DrawWrapped(backgroundText, effectName + (subtypeName.Length == 0 ? "" : " - " + subtypeName), new(18, 85, 286, 21), ParchmentText, false);
                Compositor.Canvas.DrawWrapped(title, SpellEffectDescription(registry, spell, effect), new(18, 109, 286, 59), ParchmentText, false);
            }
        }
        // Bit 128 of OriginalId decides whether the Delete Spell outline and label are shown.
        if ((spell.OriginalId & 128) != 0)
        {
            DrawBorder(SpellbookDeleteRectangle, ParchmentHoverOutline);
            Compositor.Canvas.DrawCenteredText(title, "Delete Spell", 159, 175, ParchmentText, false);
        }
    }
    public void ComposeSpellbookDetailsButton()
    {
        Compositor.Canvas.FillRect(SpellbookDetailsRectangle, new(57, 36, 20, 255));
        Compositor.Canvas.DrawCenteredText(Compositor.Font("ARENAFNT"), "Details", 142, 186, SheetChoice);
    }
    /// <summary>
    /// Controls 0–6 are fixed fields and buttons. Controls 7–9 are effect rows 27 pixels tall, at y
    /// 81, 108 and 135. Any other index returns an empty default rectangle.
    /// </summary>
    public static RectInt SpellmakerControlRectangle(int control) => control switch
    {
        0 => new(67, 46, 134, 12),
        1 => new(16, 57, 180, 12),
        2 => new(201, 46, 106, 12),
        3 => new(16, 68, 41, 11),
        4 => new(9, 186, 46, 13),
        5 => new(201, 186, 45, 13),
        6 => new(286, 186, 21, 13),
        >= 7 and <= 9 => new(16, 81 + (control - 7) * 27, 290, 27),
        _ => default,
    };
    /// <summary>
    /// Each effect name is paired by index with its detail line, so effectDetails needs at least as
    /// many entries as effectNames. Row rectangles are defined for the first three effects.
    /// </summary>
    public void ComposeSpellmaker(string playerName, int playerLevel, uint gold, string spellName, string target, string element, uint price, int pointCost, IReadOnlyList<string> effectNames, IReadOnlyList<string> effectDetails, int selectedControl, bool enteringName, string status)
    {
        ComposeSource("SPELLMKR");
        var label = Compositor.Font("ARENAFNT");
        var value = Compositor.Font(DescriptiveViewportTextFontId);
        DrawClippedText(label, playerName, new(45, 23, 148, 9), ParchmentText, false, false);
        DrawClippedText(label, playerLevel.ToString(), new(46, 33, 40, 9), ParchmentText, false, false);
        DrawClippedText(value, gold.ToString(), new(240, 24, 65, 9), ParchmentText, false, false);
        DrawClippedText(value, price.ToString(), new(250, 34, 55, 9), ParchmentText, false, false);
        var spellNameText = spellName + (enteringName ? "_" : "");
        // The trailing underscore acts as a typing cursor. It is included when measuring, so the
        // font choice accounts for it.
        DrawClippedText(label.Measure(spellNameText) <= 131 ? label : value, spellNameText, new(69, 48, 131, 9), ParchmentText, false, false);
        DrawClippedText(value, target, new(50, 60, 145, 9), ParchmentText, false, false);
        DrawClippedText(value, element, new(244, 49, 62, 9), ParchmentText, false, false);
        DrawClippedText(value, pointCost.ToString(), new(260, 60, 45, 9), ParchmentText, false, false);
        if (effectNames.Count == 0) Compositor.Canvas.DrawWrapped(value, "Choose Effects to add an effect.", new(19, 87, 282, 20), ParchmentText, false);
        for (var effectIndex = 0; effectIndex < effectNames.Count; effectIndex++)
        {
            var row = SpellmakerControlRectangle(7 + effectIndex);
            DrawClippedText(label, effectNames[effectIndex], new(row.x + 4, row.y + 2, row.width - 8, 9), ParchmentText, false, false);
            Compositor.Canvas.DrawWrapped(value, effectDetails[effectIndex], new(row.x + 4, row.y + 11, row.width - 8, 15), ParchmentText, false);
        }
        // A negative selectedControl draws no highlight.
        if (selectedControl >= 0) DrawBorder(SpellmakerControlRectangle(selectedControl), ParchmentHoverOutline);
        Compositor.Canvas.DrawWrapped(value, status.Replace('\r', '\n'), new(18, 166, 286, 18), ParchmentText, false);
    }

    /// <summary>
    /// Scrolls a nine-row list so the selection stays on the fifth row where possible. With 20
    /// items, selecting 10 starts at 6, and selecting 19 starts at 11.
    /// </summary>
    public static int SpellmakerEditorStart(int selected, int count) => System.Math.Clamp(selected - 4, 0, System.Math.Max(0, count - 9));
    /// <summary>
    /// Rows start at y 44 and are spaced by JournalRowsPerPage pixels.
    /// </summary>
    public static RectInt SpellmakerEditorRowRectangle(int visibleRow) => new(24, 44 + visibleRow * JournalRowsPerPage, 264, 12);
    /// <summary>
    /// Decrease and increase buttons sit at x 259 and 275 on the same row spacing as the editor
    /// rows.
    /// </summary>
    public static RectInt SpellmakerEditorAdjustRectangle(int visibleRow, bool increase) => new(increase ? 275 : 259, 44 + visibleRow * JournalRowsPerPage, 12, 11);
}
