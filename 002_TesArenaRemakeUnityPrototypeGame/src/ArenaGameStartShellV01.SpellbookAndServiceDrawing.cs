/*
 * Runs several modal screens frame by frame: the spellbook (spell effect sheets, deletion
 * confirmation, and picking a spell to drop when the book is full), the loot popup for an open
 * container, and the shop, guild and inn service screens. Each screen is usually composed through
 * vanilla first, and then input is read in a rough order of back, navigation, confirm and pointer
 * clicks, so an earlier input that returns stops the later checks for that frame. Selection
 * indices such as selectedInventoryRow are shared fields and are clamped against the current list
 * every frame, because the list can shrink between frames. Service screens pass confirm and click
 * actions through sourceServiceConfirmFrame so that only one action settles per frame.
 * Pending-state fields for deletion, replacement, inn duration, negotiation and purchase decide
 * which sub-screen draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Returns true when a spellbook modal took this frame and false when none is active. The
    /// checks run in priority order: a pending deletion confirmation first, then the full-book
    /// replacement chooser, then the inspected spell sheet.
    /// </summary>
    private bool DrawSourceSpellbookModal()
    {
        // Without a game or a renderer nothing can be drawn, so the caller is told the modal did
        // not take the frame.
        if (game is null || vanilla == null) return false;
        if (pendingSpellDeleteId is { } deleting)
        {
            var deletable = ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, game.Rpg, deleting);
            var deleteRecord = deletable.OriginalName;
            var deletePrompt = "Delete spell\n" + deleteRecord + "\nfrom your spellbook?";
            // The doomed spell's sheet is drawn at page 0 behind the yes/no overlay, with its
            // casting cost computed from the stored point cost and the character's stored level.
            vanilla.ComposeSpellEffectSheet(registry, game.CharacterName, game.Rpg.DisplayLevel, game.Rpg.Gold, deletable, ArenaGlobalRpgMathV01.CastingCost(deletable.StoredPointCost, game.Rpg.StoredLevel), 0);
            vanilla.OverlayServicePurchaseConfirmation(deletePrompt, spellDeleteAccepted);
            vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.ServicePurchaseYesRectangle);
            vanilla.RegisterKeyboardMenuTarget(ArenaClassicGameStartRendererV01.ServicePurchaseNoRectangle);
            // Back or pointer 1 cancels the deletion as a refusal, whatever the current yes/no
            // highlight is.
            if (ConsumeSourceMenuBack() || TryConsumeSourcePointer(1, out _)) { ConfirmSourceSpellDeletion(false); return true; }
            // With only two options, any vertical step or a left/right press simply flips the
            // highlighted answer.
            if (ConsumeSourceMenuNavigation() != 0 || IntentDown(ArenaInputIntentV01.Left) || IntentDown(ArenaInputIntentV01.Right)) spellDeleteAccepted = !spellDeleteAccepted;
            var confirm = IntentDown(ArenaInputIntentV01.Confirm);
            // A click on Yes or No both sets the answer and confirms it in the same frame. A click
            // elsewhere changes nothing.
            if (TryConsumeSourcePointer(0, out var yesNoPoint))
            {
                if (ArenaClassicGameStartRendererV01.ServicePurchaseYesRectangle.Contains(yesNoPoint)) { spellDeleteAccepted = true; confirm = true; }
                else if (ArenaClassicGameStartRendererV01.ServicePurchaseNoRectangle.Contains(yesNoPoint)) { spellDeleteAccepted = false; confirm = true; }
            }
            if (confirm) ConfirmSourceSpellDeletion(spellDeleteAccepted);
            return true;
        }
        if (choosingSpellReplacement)
        {
            // Only spells whose OriginalId has the 0x80 bit set are offered for replacement.
            var replacable = ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg).Where(s => (s.OriginalId & 0x80) != 0).ToArray();
            // If no spell qualifies, the chooser closes rather than showing an empty list.
            if (replacable.Length == 0) { choosingSpellReplacement = false; return true; }
            selectedSpellReplacement = Math.Clamp(selectedSpellReplacement + ConsumeSourceMenuNavigation(), 0, replacable.Length - 1);
            // Keeps a seven-row window roughly centred on the selection. With 10 spells and
            // selection 5, firstChoice is Clamp(2, 0, 3) = 2, so rows 2 to 8 show with row 3
            // highlighted. With selection 9 it is Clamp(6, 0, 3) = 3. With 4 spells the upper
            // bound Max(0, -3) is 0.
            var firstChoice = Math.Clamp(selectedSpellReplacement - 3, 0, Math.Max(0, replacable.Length - 7));
            var choices = replacable.Skip(firstChoice).Take(7).Select(s => s.OriginalName).ToArray();
            vanilla.ComposeServiceMenu("Spellbook full. Delete which created spell?", choices, selectedSpellReplacement - firstChoice, 1f);
            // Every visible row is registered as a keyboard menu target, using the same prompt and
            // choice list as the composed menu so the rectangles match.
            for (var row = 0; row < choices.Length; row++) vanilla.RegisterKeyboardMenuTarget(vanilla.ServiceMenuChoiceRectangle("Spellbook full. Delete which created spell?", choices, row));
            if (ConsumeSourceMenuBack() || TryConsumeSourcePointer(1, out _)) { choosingSpellReplacement = false; return true; }
            var confirmSpell = IntentDown(ArenaInputIntentV01.Confirm);
            if (TryConsumeSourcePointer(0, out var pickPoint))
            {
                // Click rows map back to absolute indices by adding firstChoice. If rectangles
                // overlap, the last matching row wins.
                for (var row = 0; row < choices.Length; row++)
                    if (vanilla.ServiceMenuChoiceRectangle("Spellbook full. Delete which created spell?", choices, row).Contains(pickPoint)) { selectedSpellReplacement = firstChoice + row; confirmSpell = true; }
            }
            // Choosing a spell does not delete it yet. It starts the deletion confirmation that
            // the first branch handles on later frames.
            if (confirmSpell) BeginSourceSpellDeletion(replacable[selectedSpellReplacement].OriginalId, true);
            return true;
        }
        // No inspected spell means no spellbook sheet is open, so the frame is not claimed.
        if (!(inspectedSpellId is { } inspected)) return false;
        var knownSpells = ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg);
        var currentSpellIndex = knownSpells.ToList().FindIndex(spell => spell.OriginalId == inspected);
        // If the inspected id is no longer among the known spells, for example after a deletion,
        // the sheet closes.
        if (currentSpellIndex < 0) { inspectedSpellId = null; return true; }
        var currentSpell = knownSpells[currentSpellIndex];
        vanilla.ComposeSpellEffectSheet(registry, game.CharacterName, game.Rpg.DisplayLevel, game.Rpg.Gold, currentSpell, ArenaGlobalRpgMathV01.CastingCost(currentSpell.StoredPointCost, game.Rpg.StoredLevel), inspectedSpellPage);
        if (ConsumeSourceMenuBack() || TryConsumeSourcePointer(1, out _)) { inspectedSpellId = null; return true; }
        var activeSpellEffects = currentSpell.Effects.Count(effect => effect.Active);
        // A spell with more than one active effect gets one page per effect plus one more. For
        // example, 3 active effects give 4 pages, while 0 or 1 active effects give a single page.
        var spellPageCount = activeSpellEffects > 1 ? activeSpellEffects + 1 : 1;
        // Left/right turns pages with wraparound. From page 0 with 4 pages, stepping -1 gives ((-1
        // % 4) + 4) % 4 = 3.
        if (spellPageCount > 1 && (IntentDown(ArenaInputIntentV01.Left) || IntentDown(ArenaInputIntentV01.Right)))
        { var step = IntentDown(ArenaInputIntentV01.Left) ? -1 : 1; inspectedSpellPage = ((inspectedSpellPage + step) % spellPageCount + spellPageCount) % spellPageCount; return true; }
        var selectedStep = ConsumeSourceMenuNavigation();
        // Up/down moves to a neighbouring spell's sheet, with the index passed through Wrap over 0
        // to Count-1. The frame keeps running afterwards, so later checks still use the old index.
        if (selectedStep != 0) OpenSourceSpellEffectSheet(knownSpells[Wrap(currentSpellIndex + selectedStep, 0, knownSpells.Count - 1)].OriginalId);
        // The Delete key is read straight from the IMGUI event, and Use() marks the event as
        // consumed so later GUI code in this pass ignores it.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Delete)
        {
            Event.current.Use();
            BeginSourceSpellDeletion(inspected, false);
            return true;
        }
        // Confirm closes the sheet and readies the inspected spell.
        if (IntentDown(ArenaInputIntentV01.Confirm))
        {
            inspectedSpellId = null;
            ReadySelectedSpell(inspected, true);
            return true;
        }
        // With no click the modal still owns the frame, so the method returns true.
        if (!TryConsumeSourcePointer(0, out var point)) return true;
        // Next wraps by modulo, so from the last spell it goes to index 0. Previous goes through
        // Wrap instead.
        if (ArenaClassicGameStartRendererV01.SpellbookNextRectangle.Contains(point)) OpenSourceSpellEffectSheet(knownSpells[(currentSpellIndex + 1) % knownSpells.Count].OriginalId);
        else if (ArenaClassicGameStartRendererV01.SpellbookPreviousRectangle.Contains(point)) OpenSourceSpellEffectSheet(knownSpells[Wrap(currentSpellIndex - 1, 0, knownSpells.Count - 1)].OriginalId);
        else if (ArenaClassicGameStartRendererV01.SpellbookPageRectangle.Contains(point)) inspectedSpellPage = (inspectedSpellPage + 1) % spellPageCount;
        else if (ArenaClassicGameStartRendererV01.SpellbookExitRectangle.Contains(point)) inspectedSpellId = null;
        else if (ArenaClassicGameStartRendererV01.SpellbookDeleteRectangle.Contains(point)) BeginSourceSpellDeletion(inspected, false);
        return true;
    }

    /// <summary>
    /// Clears every spellbook modal field together, including the accepted replacement id, so no
    /// sub-screen is left half-open.
    /// </summary>
    private void ResetSourceSpellbookModal() { inspectedSpellId = null; pendingSpellDeleteId = null; pendingSpellDeleteRecord = ""; choosingSpellReplacement = false; acceptedSpellReplacementId = null; }

    private void DrawSourceContainer()
    {
        // With no controller or no active container the popup closes instead of drawing stale
        // contents.
        if (PlayableController == null) { CloseSourcePanel(); return; }
        var container = PlayableController.ActiveContainer;
        if (container is null) { CloseSourcePanel(); return; }
        var contents = container.Contents;
        // Clamping to Max(0, Count - 1) keeps row 0 valid even when the container is empty.
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, contents.Count - 1));
        var lootLines = contents.Select(item => new ArenaClassicInventoryLineV02(SourceLootItemLine(item), ArenaClassicGameStartRendererV01.LootText, "")).ToArray();
        vanilla.ComposeLootPopup(lootLines, selectedInventoryRow);
        if (ConsumeSourceMenuBack()) { CloseSourcePanel(); return; }
        var step = ConsumeSourceMenuNavigation();
        if (step != 0) selectedInventoryRow = Math.Clamp(selectedInventoryRow + step, 0, Math.Max(0, contents.Count - 1));
        // Confirm moves the selected item out of the container only when there is something to
        // take, and ends the frame.
        if (IntentDown(ArenaInputIntentV01.Confirm) && contents.Count != 0) { TransferSelectedContainerItem(container); return; }
        // Pointer 1 closes the popup. This is checked after confirm, so a confirm in the same
        // frame wins.
        if (TryConsumeSourcePointer(1, out _)) { CloseSourcePanel(); return; }
        if (!TryConsumeSourcePointer(0, out var point)) return;
        // The scroll buttons are tested before the list, and dismissal is tested last, so a click
        // inside any control never counts as a click outside. A list click both selects the row
        // and transfers it.
        if (ArenaClassicGameStartRendererV01.LootScrollUpRectangle.Contains(point)) selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1);
        else if (ArenaClassicGameStartRendererV01.LootScrollDownRectangle.Contains(point)) selectedInventoryRow = Math.Min(Math.Max(0, contents.Count - 1), selectedInventoryRow + 1);
        else if (ArenaClassicGameStartRendererV01.LootListRectangle.Contains(point) && contents.Count != 0) { selectedInventoryRow = LootRowAt(point, contents.Count); TransferSelectedContainerItem(container); }
        else if (ArenaClassicGameStartRendererV01.ShouldDismissLootPopup(point)) CloseSourcePanel();
    }

    /// <summary>
    /// IMGUI can synthesize a duplicate mouse or activation event for one source screen press.
    /// Every selection, entry, and purchase modal therefore shares one settled action per frame.
    /// </summary>
    private bool TryConsumeSourceServiceAction()
    {
        // If an action already settled this frame, a second confirm or click is refused.
        if (sourceServiceConfirmFrame == Time.frameCount) return false;
        sourceServiceConfirmFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Confirm counts only if the key is down, and only the first such confirm in a frame claims
    /// the slot; when the key is up, &amp;&amp; short-circuits and the slot is not touched.
    /// </summary>
    private bool ConsumeSourceServiceConfirm()
        => IntentDown(ArenaInputIntentV01.Confirm) && TryConsumeSourceServiceAction();

    private void DrawSourceService()
    {
        // The flag is cleared each frame and set again only by the stages that draw over gameplay,
        // which are the rumors dialogue and the option menus.
        sourceServiceFrameUsesGameplayOverlay = false;
        var service = this.PlayableController?.ActiveService;
        if (service is null || game is null) { CloseSourcePanel(); return; }
        // While at Root, the service menu is reset on every frame for the equipment, mages guild
        // and inn families.
        if (activeServiceMenuStage is ArenaSourceServiceMenuStageV01.Root && service.Family is ArenaServiceFamilyV01.Equipment or ArenaServiceFamilyV01.MagesGuild or ArenaServiceFamilyV01.Inn) ResetSourceServiceMenu(service);
        // Inn rumors reuse the citizen dialogue screen instead of a service list.
        if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.InnRumors)
        {
            sourceServiceFrameUsesGameplayOverlay = true;
            DrawSourceCitizenDialogue();
            return;
        }
        // Option-menu stages draw the prompt-and-choices menu, and every other stage falls through
        // to the priced item list.
        if (activeServiceMenuStage is ArenaSourceServiceMenuStageV01.Root or ArenaSourceServiceMenuStageV01.EquipmentBuyKind or ArenaSourceServiceMenuStageV01.MagesGuildBuyKind or ArenaSourceServiceMenuStageV01.InnSneak) { DrawSourceServiceMenu(service); return; }
        var entries = BuildSourceServiceEntries(service);
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, entries.Count - 1));
        // The price column stays blank for free entries, steal stock and sneak rooms, and
        // otherwise shows the numeric price.
        var lines = entries.Select(entry => new ArenaClassicInventoryLineV02(entry.Label, ArenaClassicGameStartRendererV01.SheetText, entry.Price == 0 || entry.StealStock || entry.SneakRoom ? "" : entry.Price.ToString())).ToArray();
        // An open days prompt takes priority over negotiation and purchase confirmation. The list
        // is drawn without info text behind the counter overlay.
        if (pendingInnDurationEntry is not null)
        {
            vanilla.ComposeServiceInventory(lines, selectedInventoryRow, "", game.Rpg.Gold, game.Rpg.DisplayLevel);
            vanilla.OverlayServiceCounterOffer("HOW MANY DAYS ARE YOU STAYING?", pendingInnDurationText);
            HandleSourceInnDurationInput(Event.current);
            return;
        }
        if (activeServiceNegotiation is not null && activeServiceNegotiationEntry is not null) { DrawSourceServiceNegotiation(lines); return; }
        if (pendingServicePurchaseEntry is not null) { DrawSourceServicePurchaseConfirmation(lines); return; }
        // Bargaining is checked only for the selected row, and only when there is at least one
        // entry to index.
        var bargainable = entries.Count != 0 && IsSourceServiceEntryBargainable(service, entries[selectedInventoryRow]);
        // Item information, when present, replaces the heading and the bargaining hint.
        var information = !string.IsNullOrWhiteSpace(selectedItemInformation)
            ? selectedItemInformation
            : $"{SourceServiceListTitle(service.Family, activeServiceMenuStage)}{(bargainable ? "\nBargaining available." : "")}";
        vanilla.ComposeServiceInventory(lines, selectedInventoryRow, information, game.Rpg.Gold, game.Rpg.DisplayLevel);
        if (ConsumeSourceMenuBack()) { BackSourceServiceMenu(); return; }
        var step = ConsumeSourceMenuNavigation();
        if (step != 0) selectedInventoryRow = Math.Clamp(selectedInventoryRow + step, 0, Math.Max(0, entries.Count - 1));
        // The barter key claims the frame's action slot before the empty-list and bargainable
        // checks run. Pressing it on an empty or non-bargainable row still uses up this frame's
        // action.
        if (IntentDown(ArenaInputIntentV01.BarterKeyPrimary) && TryConsumeSourceServiceAction() && entries.Count != 0 && IsSourceServiceEntryBargainable(service, entries[selectedInventoryRow])) { BeginSourceServiceNegotiation(entries[selectedInventoryRow]); return; }
        // Selection does not return here, but the confirm just claimed the frame's slot, so the
        // pointer check below stops.
        if (ConsumeSourceServiceConfirm() && entries.Count != 0) SelectSourceServiceEntry(service, entries[selectedInventoryRow]);
        // A click is consumed only if no action settled this frame. Recording the frame straight
        // after makes a duplicate synthesized click in the same frame do nothing.
        if (sourceServiceConfirmFrame == Time.frameCount || !TryConsumeSourcePointer(0, out var point)) return;
        sourceServiceConfirmFrame = Time.frameCount;
        // The scroll buttons are tested before the list, so their areas take precedence. A list
        // click selects the row under the pointer and acts on it at once.
        if (ArenaClassicGameStartRendererV01.InventoryScrollUpRectangle.Contains(point)) selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1);
        else if (ArenaClassicGameStartRendererV01.InventoryScrollDownRectangle.Contains(point)) selectedInventoryRow = Math.Min(Math.Max(0, entries.Count - 1), selectedInventoryRow + 1);
        else if (ArenaClassicGameStartRendererV01.InventoryListRectangle.Contains(point) && entries.Count != 0) { selectedInventoryRow = InventoryRowAt(point, entries.Count); SelectSourceServiceEntry(service, entries[selectedInventoryRow]); }
        else if (new UnityEngine.RectInt(0, 180, 57, SourceRestPresentationTicksPerCycle).Contains(point)) BackSourceServiceMenu();
    }

    /// <summary>Source-visible stage headings, never raw service IDs.</summary>
    private static string SourceServiceListTitle(ArenaServiceFamilyV01 family, ArenaSourceServiceMenuStageV01 stage) => stage switch
    {
        ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon => "Buy weapons",
        ArenaSourceServiceMenuStageV01.EquipmentBuyArmor => "Buy armor",
        ArenaSourceServiceMenuStageV01.EquipmentSell => "Sell equipment",
        ArenaSourceServiceMenuStageV01.EquipmentRepair => "Repairs",
        ArenaSourceServiceMenuStageV01.EquipmentSteal => "Steal equipment",
        ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions => "Buy potions",
        ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems => "Buy magic items",
        ArenaSourceServiceMenuStageV01.MagesGuildBuySpells => "Buy spells",
        ArenaSourceServiceMenuStageV01.MagesGuildDetectMagic => "Detect magic",
        ArenaSourceServiceMenuStageV01.MagesGuildSteal => "Steal magic items",
        ArenaSourceServiceMenuStageV01.InnRooms => "Rooms",
        ArenaSourceServiceMenuStageV01.InnDrinks => "Drinks",
        _ => family switch { ArenaServiceFamilyV01.Equipment => "Equipment store", ArenaServiceFamilyV01.MagesGuild => "Mages Guild", ArenaServiceFamilyV01.Temple => "Temple services", ArenaServiceFamilyV01.Inn => "Inn services", _ => "Services" },
    };

    /// <summary>Source option-menu stages.</summary>
    private void DrawSourceServiceMenu(ArenaServiceInstanceStateV01 service)
    {
        (string Prompt, IReadOnlyList<string> Choices) = activeServiceMenuStage switch
        {
            ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.Equipment => ("MENU  OPTIONS", ArenaSourceServiceMenuAuthorityV01.EquipmentRootChoices),
            ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.MagesGuild => ("MENU  OPTIONS", ArenaSourceServiceMenuAuthorityV01.MagesGuildRootChoices),
            ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.Inn => ("MENU  OPTIONS", this.PlayableController.HasActiveInnRoom() ? ArenaSourceServiceMenuAuthorityV01.InnOccupiedRootChoices : ArenaSourceServiceMenuAuthorityV01.InnRootChoices),
            ArenaSourceServiceMenuStageV01.EquipmentBuyKind => ("BUY  OPTIONS", ArenaSourceServiceMenuAuthorityV01.EquipmentBuyChoices),
            ArenaSourceServiceMenuStageV01.MagesGuildBuyKind => ("PICK  ITEM", ArenaSourceServiceMenuAuthorityV01.MagesGuildBuyChoices),
            ArenaSourceServiceMenuStageV01.InnSneak => ("Are you trying to sneak into a room?", new[] { "Yes", "No" }),
            _ => throw new InvalidOperationException("SOURCE_SERVICE_MODAL_STAGE_INVALID"),
        };
        // Clamped against this stage's choice count, because the shared row index may have come
        // from a longer list in another stage.
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Choices.Count - 1);
        sourceServiceFrameUsesGameplayOverlay = true;
        // The reveal key joins the service id and the stage, so each stage of each service gets
        // its own key.
        var reveal = SourceDialogueOpenProgress($"SERVICE|{service.ServiceStableId}|{activeServiceMenuStage}");
        vanilla.ComposeServiceMenu(Prompt, Choices, selectedInventoryRow, reveal);
        if (ConsumeSourceMenuBack()) { BackSourceServiceMenu(); return; }
        var step = ConsumeSourceMenuNavigation();
        if (step != 0) selectedInventoryRow = Math.Clamp(selectedInventoryRow + step, 0, Choices.Count - 1);
        // Confirm acts on the highlighted choice and ends the frame. Its frame slot then blocks a
        // pointer action in the same frame.
        if (ConsumeSourceServiceConfirm()) { SelectSourceServiceMenuChoice(service, selectedInventoryRow); return; }
        // As in the list screen, a click is taken only when the frame's action slot is still free,
        // and is then marked as used.
        if (sourceServiceConfirmFrame == Time.frameCount || !TryConsumeSourcePointer(0, out var point)) return;
        sourceServiceConfirmFrame = Time.frameCount;
        // Rows are hit-tested with the same prompt and choices used to compose the menu. The first
        // row that contains the point is selected, and the method returns.
        for (var row = 0; row < Choices.Count; row++)
            if (vanilla.ServiceMenuChoiceRectangle(Prompt, Choices, row).Contains(point)) { SelectSourceServiceMenuChoice(service, row); return; }
    }
}
