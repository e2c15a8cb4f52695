/*
 * Draws the inventory-style panels (inventory, use-item, drop and spellbook) and handles their
 * input, and runs the two-step deletion of spells from the spellbook. Each DrawSourceInventory
 * call rebuilds the rows from the controller's canonical inventory or from the known spells. It
 * clamps the shared selectedInventoryRow, composes the screen through vanilla, then acts on input.
 * Deletion first stores a pending id and its record in BeginSourceSpellDeletion.
 * ConfirmSourceSpellDeletion later checks that record is unchanged before it deletes the spell or
 * commits a spellmaker replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Input is checked in a fixed order: spellbook V/Delete, back, navigation, F, confirm,
    /// right-click, then left-click. Each branch that returns ends input handling for this call.
    /// </summary>
    void DrawSourceInventory(string mode)
    {
        // When the spellbook modal draws itself, it takes over this call and no list is drawn.
        if (mode == "SPELLBOOK" && DrawSourceSpellbookModal()) return;
        // These three bottom buttons at x 0, 57 and 114, each 57 wide, use the same rectangles the
        // left-click handling below tests.
        vanilla.RegisterKeyboardMenuTarget(new RectInt(0, 180, 57, SourceRestPresentationTicksPerCycle));
        vanilla.RegisterKeyboardMenuTarget(new RectInt(57, 180, 57, SourceRestPresentationTicksPerCycle));
        vanilla.RegisterKeyboardMenuTarget(new RectInt(114, 180, 57, SourceRestPresentationTicksPerCycle));
        var activeGame = game ?? throw new InvalidOperationException("SOURCE_INVENTORY_GAME_STATE_REQUIRED");
        var canonicalItems = PlayableController?.CanonicalInventory ?? Array.Empty<Foundation.ItemRuntime.ArenaItemInstanceV01>();
        var spells = mode == "SPELLBOOK" ? TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.KnownSpells(registry, activeGame.Rpg) : Array.Empty<TesArenaRemake.Foundation.RpgSystems.ArenaSpellDefinitionV01>();
        // Only USEITEM filters the list, using the item definition and equipped state. Row indexes
        // refer to this filtered array, which is why UseSelectedCanonicalItem is given it.
        var inventoryItems = mode == "USEITEM"
            ? canonicalItems.Where(item => IsSelectableUseItem(itemCatalog.Require(item.ItemDefinitionId), item, PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) ?? false)).ToArray()
            : canonicalItems;
        IReadOnlyList<ArenaClassicInventoryLineV02> lines = mode == "SPELLBOOK"
            ? spells.Select(spell => new ArenaClassicInventoryLineV02(string.Format("{0}  {1}", spell.OriginalName, TesArenaRemake.Foundation.RpgSystems.ArenaGlobalRpgMathV01.CastingCost(spell.StoredPointCost, activeGame.Rpg.StoredLevel)), ArenaClassicGameStartRendererV01.SheetText, "")).ToArray()
            : inventoryItems.Select(ItemPresentationLine).ToArray();
        // On an empty list the row clamps to 0, so later lookups are guarded by lines.Count or
        // spells.Count checks.
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, lines.Count - 1));
        // INVENTORY always shows the selected item's full information. Other modes show the text
        // stored by a right-click if there is any, else a prompt for the mode. Unknown modes fall
        // back to the item category.
        var info = lines.Count == 0 ? "" : mode == "INVENTORY" ? CanonicalItemInformation(inventoryItems[selectedInventoryRow]) : !string.IsNullOrWhiteSpace(selectedItemInformation) ? selectedItemInformation : mode switch { "SPELLBOOK" => "Right-click or Details: spell effects", "DROP" => "Choose an item to drop", "USEITEM" => "Choose a magic item to use", _ => CanonicalItemCategory(inventoryItems[selectedInventoryRow]) };
        // The value passed on as 10 - baseArmorRating equals ToDefend(Agility). For example, a
        // ToDefend of 2 gives baseArmorRating 8 and passes 2 to each regional rating.
        var baseArmorRating = 10 - Foundation.GameStart.ArenaDerivedStatPresentationV05.ToDefend(activeGame.Rpg.AttributesEncoded.GetValueOrDefault("Agility"));
        var regional = TesArenaRemake.Foundation.RpgSystems.ArenaEquipmentRuntimeV01.CalculateRegionalArmor(registry, activeGame.Rpg.Items).Select(value => ArenaClassicGameStartRendererV01.OriginalRegionalArmorRating(10 - baseArmorRating, value)).ToArray();
        vanilla.ComposeInventory(lines, selectedInventoryRow, mode, info, CurrentPaperDoll(), activeGame.Rpg.DisplayLevel, activeGame.Rpg.Gold, activeGame.CharacterName, regional);
        var canManageFavorite = (mode == "INVENTORY" || mode == "SPELLBOOK") && lines.Count > 0;
        // Only one of the item id and the spell id is set, depending on mode. With no selection
        // the item id stays "" and the spell id stays null.
        var favoriteItemId = canManageFavorite && mode == "INVENTORY" ? inventoryItems[selectedInventoryRow].ItemInstanceId : "";
        byte? favoriteSpellId = canManageFavorite && mode == "SPELLBOOK" ? spells[selectedInventoryRow].OriginalId : null;
        // When a spell id is present the spell favorites are checked. Otherwise the item favorites
        // are searched for favoriteItemId, which may be "".
        var selectedFavorite = favoriteSpellId is { } selectedDisplayedSpellId ? activeGame.Rpg.FavoriteSpellIds.Contains(selectedDisplayedSpellId) : activeGame.Rpg.FavoriteItemInstanceIds.Contains(favoriteItemId);
        if (mode is "INVENTORY" or "SPELLBOOK") vanilla.ComposeInventoryFavoriteToggle(selectedFavorite, canManageFavorite);
        if (mode == "SPELLBOOK")
        {
            vanilla.ComposeSpellbookDetailsButton();
            // The key event is consumed and the call returns even when the spellbook is empty.
            // This stops V or Delete from reaching the handlers below.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode is KeyCode.V or KeyCode.Delete)
            {
                var key = Event.current.keyCode;
                Event.current.Use();
                if (spells.Count > 0)
                {
                    var id = spells[selectedInventoryRow].OriginalId;
                    if (key == KeyCode.V) OpenSourceSpellEffectSheet(id);
                    else BeginSourceSpellDeletion(id, false);
                }
                return;
            }
        }
        // Back closes the panel before any navigation or selection is processed.
        if (ConsumeSourceMenuBack()) { CloseSourcePanel(); return; }
        var move = ConsumeSourceMenuNavigation(false);
        if (move != 0) selectedInventoryRow = Math.Clamp(selectedInventoryRow + move, 0, Math.Max(0, lines.Count - 1));
        if ((mode == "INVENTORY" || mode == "SPELLBOOK") && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.F)
        {
            Event.current.Use();
            // Both the GUI KeyDown event and Input.GetKeyDown must hold. The toggle fires only on
            // the frame the key went down, not on repeated KeyDown events.
            if (canManageFavorite && Input.GetKeyDown(KeyCode.F)) ToggleQuickFavorite(favoriteItemId, favoriteSpellId);
            return;
        }
        if (IntentDown(Foundation.GameStart.ArenaInputIntentV01.Confirm))
        {
            // Confirm on an empty list does nothing, and pointer handling still runs after it.
            if (lines.Count > 0)
            {
                if (mode == "INVENTORY") UseOrEquipSelectedCanonicalItem();
                else if (mode == "USEITEM") UseSelectedCanonicalItem(inventoryItems);
                else if (mode == "DROP") DropSelectedCanonicalItem();
                else if (mode == "SPELLBOOK") { selectedSpellIndex = selectedInventoryRow; ReadySelectedSpell(spells[selectedSpellIndex].OriginalId, true); }
            }
        }
        if (TryConsumeSourcePointer(1, out var rightClick))
        {
            if (mode == "SPELLBOOK" && spells.Count > 0 && ArenaClassicGameStartRendererV01.InventoryListRectangle.Contains(rightClick)) { selectedInventoryRow = InventoryRowAt(rightClick, spells.Count); OpenSourceSpellEffectSheet(spells[selectedInventoryRow].OriginalId); }
            else if (ArenaClassicGameStartRendererV01.InventoryListRectangle.Contains(rightClick) && inventoryItems.Count > 0 && mode != "SPELLBOOK")
            { selectedInventoryRow = InventoryRowAt(rightClick, inventoryItems.Count); selectedItemInformation = CanonicalItemInformation(inventoryItems[selectedInventoryRow]); }
            return;
        }
        if (!TryConsumeSourcePointer(0, out var p)) return;
        // The favorite button is only active in INVENTORY or SPELLBOOK with at least one row.
        if (canManageFavorite && ArenaClassicGameStartRendererV01.InventoryFavoriteButtonRectangle.Contains(p)) { ToggleQuickFavorite(favoriteItemId, favoriteSpellId); return; }
        if (ArenaClassicGameStartRendererV01.InventoryScrollUpRectangle.Contains(p)) { selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1); return; }
        if (ArenaClassicGameStartRendererV01.InventoryScrollDownRectangle.Contains(p)) { selectedInventoryRow = Math.Min(Math.Max(0, lines.Count - 1), selectedInventoryRow + 1); return; }
        if (ArenaClassicGameStartRendererV01.InventoryListRectangle.Contains(p) && lines.Count > 0)
        {
            selectedInventoryRow = InventoryRowAt(p, lines.Count);
            selectedItemInformation = "";
            // Shift with a left-click on a row toggles that row's favorite instead of using,
            // dropping or readying it.
            if (canManageFavorite && (UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift))) { if (mode == "INVENTORY") ToggleQuickFavorite(inventoryItems[selectedInventoryRow].ItemInstanceId, null); else ToggleQuickFavorite("", spells[selectedInventoryRow].OriginalId); return; }
            if (mode == "INVENTORY") UseOrEquipSelectedCanonicalItem();
            else if (mode == "USEITEM") UseSelectedCanonicalItem(inventoryItems);
            else if (mode == "DROP") DropSelectedCanonicalItem();
            else if (mode == "SPELLBOOK") { selectedSpellIndex = selectedInventoryRow; ReadySelectedSpell(spells[selectedSpellIndex].OriginalId, true); }
        }
        else if (new RectInt(0, 180, 57, SourceRestPresentationTicksPerCycle).Contains(p)) CloseSourcePanel();
        else if (new RectInt(57, 180, 57, SourceRestPresentationTicksPerCycle).Contains(p)) SwitchSourcePanel("SPELLBOOK");
        else if (new RectInt(114, 180, 57, SourceRestPresentationTicksPerCycle).Contains(p))
        {
            // In the spellbook the third button opens the selected spell's effect sheet. In other
            // modes it switches to DROP, and with an empty spellbook it does nothing.
            if (mode == "SPELLBOOK" && spells.Count > 0) OpenSourceSpellEffectSheet(spells[selectedInventoryRow].OriginalId);
            else if (mode != "SPELLBOOK") SwitchSourcePanel("DROP");
        }
    }
    /// <summary>
    /// Points the row at the spell's position in the known list and opens its effect sheet from
    /// page 0. FindIndex gives -1 when the id is not listed.
    /// </summary>
    void OpenSourceSpellEffectSheet(byte spellId)
    {
        if (game == null) return;
        TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, game.Rpg, spellId);
        selectedInventoryRow = TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg).ToList().FindIndex(spell => spell.OriginalId == spellId);
        inspectedSpellId = spellId;
        inspectedSpellPage = 0;
        // EnterState is given whether the left mouse button is held at this moment.
        classicInput.EnterState(Input.GetMouseButton(0));
    }
    void BeginSourceSpellDeletion(byte spellId, bool forPurchase)
    {
        // Only ids with the 0x80 bit set can be deleted. Their low seven bits index
        // CustomSpellRecordsBase64, so 0x83 uses entry 3.
        if (game == null || (spellId & 0x80) == 0) return;
        TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.ResolveKnownSpell(registry, game.Rpg, spellId);
        pendingSpellDeleteId = spellId;
        // This stored record lets ConfirmSourceSpellDeletion refuse to act if the entry changed
        // while the confirmation was open.
        pendingSpellDeleteRecord = game.Rpg.CustomSpellRecordsBase64[spellId & 0x7f];
        pendingSpellDeleteForPurchase = forPurchase;
        spellDeleteAccepted = false;
        classicInput.EnterState(Input.GetMouseButton(0));
    }
    void ConfirmSourceSpellDeletion(bool accepted)
    {
        var id = pendingSpellDeleteId;
        var record = pendingSpellDeleteRecord;
        var forPurchase = pendingSpellDeleteForPurchase;
        // Pending state is cleared before any check, so a rejected or invalid confirmation still
        // leaves no deletion pending.
        pendingSpellDeleteId = null;
        pendingSpellDeleteRecord = "";
        choosingSpellReplacement = false;
        // Acts only when accepted, the index is inside the record list and the record still
        // matches the one stored at the start.
        if (!accepted || id == null || game == null || (id.GetValueOrDefault() & 127) >= game.Rpg.CustomSpellRecordsBase64.Count || game.Rpg.CustomSpellRecordsBase64[id.GetValueOrDefault() & 127] != record) return;
        if (forPurchase)
        {
            // The replacement id is set only while CommitSourceSpellmaker runs. The finally block
            // clears it even if the commit throws.
            acceptedSpellReplacementId = id.GetValueOrDefault();
            try { CommitSourceSpellmaker(); }
            finally { acceptedSpellReplacementId = null; }
        }
        else
        {
            TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.DeleteCustomSpell(registry, game.Rpg, id.GetValueOrDefault());
            ClearDeletedSpellSelection(id.GetValueOrDefault());
            inspectedSpellId = null;
            // Deleting shortens the known list, so the row is clamped again to the new count.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0,
                Math.Max(0, TesArenaRemake.Foundation.RpgSystems.ArenaSpellmakerRuntimeV01.KnownSpells(registry, game.Rpg).Count - 1));
        }
        classicInput.EnterState(Input.GetMouseButton(0));
    }
    void ClearDeletedSpellSelection(byte id)
    {
        if (game == null) return;
        // Either selection slot matching the deleted id triggers the full reset. Both slots are
        // cleared together.
        if (game.SelectedSpellId == id || game.Universal.FirstPerson.SelectedSpellId == id)
        {
            PlayableController?.CancelPendingWorldSpell();
            PlayableController?.ExitSpellPresentationAndReadyWeapon();
            game.SelectedSpellId = null;
            game.Universal.FirstPerson.SelectedSpellId = null;
            // The first-person family is worked out again from the equipped weapon, or from ""
            // when there is no controller, and then set to sheathing.
            game.Universal.FirstPerson.Family = TesArenaRemake.Foundation.GameStart.ArenaFirstPersonEquipmentResolverV01.Resolve(PlayableController?.State.Player.EquippedWeaponId ?? "");
            game.Universal.FirstPerson.Action = Foundation.GameStart.ArenaFirstPersonActionV01.Sheathing;
        }
    }
}
}
