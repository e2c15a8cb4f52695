/*
 * Lets the player edit a spellmaker draft and act on inventory and container items, with every
 * change going through PlayableController. Draft edits (effect choice, subtype cycling, parameter
 * stepping) all work on activeSpellmakerDraft. Each of them returns early while it is null.
 * Changing a subtype re-normalizes the behavior flags. Committing a spell previews a SpellCreation
 * service request and commits only if the preview says it would. Inventory and loot actions index
 * their lists with selectedInventoryRow, clamped to the list. They report outcomes through
 * AddMessage and re-clamp the row after a stack leaves the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
    IArenaMapTransitionActivationSinkV01,
    IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Lists the effect ids that may take the slot at replacedEffectIndex, ascending. Only effects
    /// with subtypes qualify. An id already held by another slot is excluded, and compatibility
    /// must hold in both directions with every other slot. A missing compatibility entry counts as
    /// an empty set, so it rejects the pairing. Example: slots [3, 7], replacing index 0, leaves
    /// retained {7}. Candidate 5 stays only if compatibility[7] holds 5 and compatibility[5] holds
    /// 7. With no retained effects, All is true and every effect with subtypes is offered.
    /// </summary>
    private List<byte> CompatibleSpellmakerEffectIds(
        ArenaCustomSpellSpecificationV01 specification, int replacedEffectIndex)
    {
        byte[] retained = specification.Effects
            .Where((_, index) => index != replacedEffectIndex)
            .Select(effect => effect.EffectId)
            .ToArray();
        return registry.Effects.Where(effect => effect.Subtypes.Count != 0)
            .Where(effect => !retained.Contains(effect.OriginalId))
            .Where(effect => retained.All(other =>
                registry.EffectCompatibility
                    .GetValueOrDefault(other, new HashSet<byte>())
                    .Contains(effect.OriginalId) &&
                registry.EffectCompatibility
                    .GetValueOrDefault(effect.OriginalId, new HashSet<byte>())
                    .Contains(other)))
            .OrderBy(effect => effect.OriginalId)
            .Select(effect => effect.OriginalId)
            .ToList();
    }


    /// <summary>
    /// Steps the slot's subtype forward or back through its subtypes in ascending id order,
    /// wrapping at both ends. The slot is rebuilt with default values for the new subtype, so
    /// parameters edited earlier are lost. Flags are then normalized, because the new subtype may
    /// use a different formula profile.
    /// </summary>
    private void CycleSpellmakerSubtype(int effectIndex, int direction)
    {
        if (activeSpellmakerDraft == null)
        {
            return;
        }

        var current = activeSpellmakerDraft.Effects[effectIndex];
        byte[] subtypes = registry.Effect(current.EffectId).Subtypes
            .OrderBy(value => value.OriginalId)
            .Select(value => value.OriginalId)
            .ToArray();
        // If the stored subtype is not in the list, IndexOf gives -1, so a step of +1 lands on the
        // first subtype. With three subtypes, a step of -1 gives Wrap(-2, 0, 2) = 1.
        int currentIndex = Array.IndexOf(subtypes, current.Subtype);
        byte next = subtypes[Wrap(currentIndex + direction, 0, subtypes.Length - 1)];
        activeSpellmakerDraft.Effects[effectIndex] =
            ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, effectIndex,
                current.EffectId, next);
        NormalizeSpellmakerBehaviorFlags();
    }

    /// <summary>
    /// Moves one parameter by one rule step in the given direction and clamps it to the rule's
    /// range. Example: value 10, step 5, direction -1, range 0..100 gives 5. Single throws unless
    /// the formula profile has exactly one rule for parameterIndex. The checked cast throws
    /// OverflowException if the rule's range reaches outside ushort.
    /// </summary>
    private void AdjustSpellmakerParameter(int effectIndex, int parameterIndex, int direction)
    {
        if (activeSpellmakerDraft == null)
        {
            return;
        }

        var effect = activeSpellmakerDraft.Effects[effectIndex];
        var profile = ArenaSpellmakerRuntimeV01.FormulaProfile(
            ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype)
                .FormulaId);
        var rule = profile.Parameters.Single(value => value.ParameterIndex == parameterIndex);
        ushort[] values = new[] { effect.P0, effect.P1, effect.P2, effect.P3, effect.P4, effect.P5 };
        values[parameterIndex] = checked((ushort)Math.Clamp(values[parameterIndex] + direction * rule.Step,
            rule.Minimum, rule.Maximum));
        // Keeps the ordered pairs ordered by moving the partner of the edited value only. Example:
        // P0 = 5 and P1 = 5, then raising P0 by 1 also raises P1 to 6. Lowering P1 below P0 pulls
        // P0 down to match.
        if (profile.EnforceP0AtMostP1)
        {
            if (parameterIndex == 0 && values[0] > values[1])
            {
                values[1] = values[0];
            }
            if (parameterIndex == 1 && values[1] < values[0])
            {
                values[0] = values[1];
            }
        }
        if (profile.EnforceP2AtMostP3)
        {
            if (parameterIndex == 2 && values[2] > values[3])
            {
                values[3] = values[2];
            }
            if (parameterIndex == 3 && values[3] < values[2])
            {
                values[2] = values[3];
            }
        }

        // The slot is replaced through a with-expression rather than changed in place. Fields
        // other than P0 to P5 carry over unchanged.
        activeSpellmakerDraft.Effects[effectIndex] = effect with
        {
            P0 = values[0],
            P1 = values[1],
            P2 = values[2],
            P3 = values[3],
            P4 = values[4],
            P5 = values[5]
        };
    }

    /// <summary>
    /// Clears any draft behavior flag that no effect's formula profile allows. The masks of all
    /// slots are ORed together, and the draft flags are ANDed with the result. Example: masks
    /// 0b0001 and 0b0100 give 0b0101, so flags 0b0111 become 0b0101. A draft with no effects clears
    /// every flag.
    /// </summary>
    private void NormalizeSpellmakerBehaviorFlags()
    {
        if (activeSpellmakerDraft == null)
        {
            return;
        }

        byte low = 0;
        byte high = 0;
        foreach (var effect in activeSpellmakerDraft.Effects)
        {
            var profile = ArenaSpellmakerRuntimeV01.FormulaProfile(
                ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype)
                    .FormulaId);
            low |= profile.BehaviorFlagsLowMask;
            high |= profile.BehaviorFlagsHighMask;
        }

        activeSpellmakerDraft.BehaviorFlagsLow &= low;
        activeSpellmakerDraft.BehaviorFlagsHigh &= high;
    }

    /// <summary>
    /// Canonicalizes and serializes the draft, quotes its price, and sends the record and price in
    /// a SpellCreation request. The request is previewed first and committed only when the preview
    /// would commit. Either way, the player sees a status text made from the result code. After a
    /// successful commit, a fresh draft is started with the inscription message. Only the three
    /// listed exception types are caught and turned into a status; any other exception propagates.
    /// </summary>
    private void CommitSourceSpellmaker()
    {
        if (activeSpellmakerDraft == null || PlayableController == null || game == null)
        {
            return;
        }

        try
        {
            var canonical = PlayableController.CanonicalizeMagesGuildCustomSpell(activeSpellmakerDraft);
            string serialized = PlayableController.SerializeMagesGuildCustomSpell(canonical);
            // The price is quoted from the serialized record, so the quote matches the exact bytes
            // sent in the request.
            uint price = PlayableController.QuoteMagesGuildCustomSpell(serialized);
            var request = PlayableController.CreateActiveServiceRequest(
                ArenaCommerceTransactionKindV01.SpellCreation);
            request.QuotedPrice = price;
            request.CustomSpellRecordBase64 = serialized;
            var preview = PlayableController.PreviewActiveService(request);
            if (preview.WouldCommit)
            {
                var receipt = PlayableController.CommitActiveService(request);
                spellmakerStatus =
                    ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(receipt.ResultCode);
                AddMessage(spellmakerStatus);
                if (receipt.Committed)
                {
                    selectedItemInformation = "";
                    InitializeSourceSpellmakerDraft(
                        "The spell has been inscribed\rin your spellbook.\r");
                }
                return;
            }

            spellmakerStatus =
                ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(preview.ResultCode);
            AddMessage(spellmakerStatus);
        }
        catch (Exception exception) when (exception is InvalidDataException or
            InvalidOperationException or ArgumentException)
        {
            spellmakerStatus =
                ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(exception.Message);
            AddMessage(spellmakerStatus);
        }

    }

    /// <summary>
    /// Dropping the draft makes every spellmaker edit method a no-op until a new draft is
    /// initialized.
    /// </summary>
    private void ResetSourceSpellmaker()
    {
        activeSpellmakerDraft = null;
        spellmakerNameEntryActive = false;
        spellmakerStatus = "";
    }

    /// <summary>
    /// Wraps value cyclically into the inclusive range minimum..maximum. C# % keeps the sign of the
    /// dividend, so a negative offset is shifted up by one range length. Example: Wrap(-1, 0, 3)
    /// has count 4, and -1 % 4 = -1, which becomes 3. An empty or inverted range returns minimum.
    /// </summary>
    private static int Wrap(int value, int minimum, int maximum)
    {
        int count = maximum - minimum + 1;
        if (count <= 0)
        {
            return minimum;
        }

        int offset = (value - minimum) % count;
        if (offset < 0)
        {
            offset += count;
        }

        return minimum + offset;
    }


    /// <summary>
    /// Takes the whole stack in the selected row out of the active container. The item name is read
    /// before the transfer, so the message does not depend on the item after it moves. The row is
    /// re-clamped to the contents that remain, and a missing active container counts as empty. The
    /// panel closes only when a committed transfer left the container empty.
    /// </summary>
    private void TransferSelectedContainerItem(ArenaContainerInstanceV01 container)
    {
        if (PlayableController == null || container.Contents.Count == 0)
        {
            return;
        }

        var item = container.Contents[Math.Clamp(selectedInventoryRow, 0,
            container.Contents.Count - 1)];
        string name = itemCatalog.Require(item.ItemDefinitionId).SourceName;
        var result = PlayableController.TransferFromActiveContainer(item.ItemInstanceId, item.Quantity);
        AddMessage(result.Committed ? name + " taken." : "You cannot carry that item.");
        selectedItemInformation = "";
        int remaining = PlayableController.ActiveContainer?.Contents.Count ?? 0;
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, remaining - 1));
        if (result.Committed && remaining == 0)
        {
            // Confirming the last withdrawal closes the panel.
            CloseSourcePanel();
        }
    }

    /// <summary>
    /// Maps a pointer y to a loot row using rows 9 pixels high, measured from the top of the list
    /// rectangle and offset by the first visible row. Example: first row 2 and a point 20 pixels
    /// below the top gives 2 + 2 = 4. count must be at least 1, because Math.Clamp throws when
    /// maximum is below minimum.
    /// </summary>
    private int LootRowAt(Vector2Int point, int count)
    {
        int first = ArenaClassicGameStartRendererV01.LootFirstVisibleRow(
            selectedInventoryRow, count);
        return Math.Clamp(first + (point.y - ArenaClassicGameStartRendererV01.LootListRectangle.y) / 9,
            0, count - 1);
    }


    /// <summary>
    /// Gold reads as coin text, with a singular form for exactly one piece. Other items show their
    /// quantity in parentheses only above 1.
    /// </summary>
    private string SourceLootItemLine(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        if (definition.Family == ArenaItemFamilyV01.Gold)
        {
            return item.Quantity == 1
                ? "1 gold piece"
                : "Bag of " + item.Quantity + " gold pieces";
        }

        return item.Quantity <= 1
            ? definition.SourceName
            : definition.SourceName + " (" + item.Quantity + ")";
    }

    /// <summary>
    /// Keeps the selection about three rows below the top of a seven-row window, with rows 10
    /// pixels high starting at y 56. Example: selection 5 with 20 items gives first row 2. A point
    /// at y 78 adds 22 / 10 = 2, giving row 4.
    /// </summary>
    private int InventoryRowAt(Vector2Int point, int count)
    {
        int first = Math.Clamp(selectedInventoryRow - 3, 0, Math.Max(0, count - 7));
        return Math.Clamp(first + (point.y - 56) / 10, 0, count - 1);
    }


    /// <summary>
    /// A leading "*" marks an equipped item, and a space keeps the other names aligned. Quantity,
    /// condition and charges are appended only when present. A stack of 3 without condition or
    /// charges ends in " x3".
    /// </summary>
    private string CanonicalItemLine(ArenaItemInstanceV01 item)
    {
        string quantity = item.Quantity > 1 ? " x" + item.Quantity : "";
        string condition = item.MaximumCondition is > 0
            ? " " + item.CurrentCondition + "/" + item.MaximumCondition : "";
        string charges = item.CurrentCharges is > 0 ? " Ch " + item.CurrentCharges : "";
        return (PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) == true
                ? "*"
                : " ") + itemCatalog.Require(item.ItemDefinitionId).SourceName
                + quantity + condition + charges;
    }

    /// <summary>
    /// Two-handed weapons are shown as heavy, and any other hand count as light. Families not
    /// listed fall back to "Item".
    /// </summary>
    private string CanonicalItemCategory(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        return definition.Family switch
        {
            ArenaItemFamilyV01.Weapon =>
                definition.Hands == 2 ? "Heavy Weapon" : "Light Weapon",
            ArenaItemFamilyV01.Armor => "Armor",
            ArenaItemFamilyV01.Shield => "Shield",
            ArenaItemFamilyV01.Potion => "Potion",
            ArenaItemFamilyV01.Key => "Key",
            ArenaItemFamilyV01.Artifact => "Artifact",
            ArenaItemFamilyV01.MagicEffect or ArenaItemFamilyV01.MagicWeapon => "Magic Item",
            _ => "Item"
        };
    }

    /// <summary>
    /// Colors are chosen in priority order. Magic items, by effect id or family, come first, with a
    /// brighter shade when equipped. Then any other equipped item gets the choice color. Then
    /// non-equippable items get plain sheet text. The rest are checked with the equipment
    /// permission authority for their own slot: parchment text if allowed, red if refused.
    /// </summary>
    private ArenaClassicInventoryLineV02 ItemPresentationLine(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        bool equipped = PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) == true;
        Color32 color;
        if (!string.IsNullOrWhiteSpace(item.MagicEffectId) ||
            definition.Family is ArenaItemFamilyV01.MagicEffect or ArenaItemFamilyV01.MagicWeapon)
        {
            color = equipped
                ? new Color32(80, 255, 255, 255)
                : new Color32(25, 175, 205, 255);
        }
        else if (equipped)
        {
            color = ArenaClassicGameStartRendererV01.SheetChoice;
        }
        else if (!definition.IsEquippable)
        {
            color = ArenaClassicGameStartRendererV01.SheetText;
        }
        else
        {
            string ignored;
            color = new ArenaAcceptedRpgEquipmentPermissionAuthorityV01(
                    registry, game.Rpg)
                .CanEquip(definition, definition.EquipmentSlot, out ignored)
                ? ArenaClassicGameStartRendererV01.ParchmentListText
                : new Color32(190, 45, 35, 255);
        }

        return new ArenaClassicInventoryLineV02(
            CanonicalItemLine(item), color, "");
    }


    /// <summary>
    /// Each detail field is added only when the definition or instance has a value for it, so plain
    /// items show just their name.
    /// </summary>
    private string CanonicalItemInformation(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        string condition = item.MaximumCondition is > 0
            ? "  Condition " + item.CurrentCondition + "/" + item.MaximumCondition : "";
        string charges = item.MaximumCharges is > 0
            ? "  Charges " + item.CurrentCharges + "/" + item.MaximumCharges : "";
        string weight = definition.WeightRaw is int rawWeight
            ? "  Weight " + rawWeight : "";
        string value = definition.Value is int canonicalValue
            ? "  Value " + canonicalValue : "";
        return definition.SourceName + condition + charges + weight + value;
    }

    /// <summary>
    /// Non-equippable potions, charged items, magic items and artifacts are activated. Other
    /// non-equippable items are refused. Equippable items switch between Equip and Unequip
    /// according to their current state, checked by the permission authority. A failed transaction
    /// code is turned into player text by ItemTransactionMessage.
    /// </summary>
    private void UseOrEquipSelectedCanonicalItem()
    {
        if (PlayableController == null || game == null ||
            PlayableController.CanonicalInventory.Count == 0)
        {
            return;
        }

        var item = PlayableController.CanonicalInventory[
            Math.Clamp(selectedInventoryRow, 0, PlayableController.CanonicalInventory.Count - 1)];
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        if (ShouldActivateMagicItemFromInventory(definition, item))
        {
            ActivateCanonicalItem(item, definition);
        }
        else if (!definition.IsEquippable)
        {
            AddMessage("That item cannot be equipped.");
        }
        else
        {
            string name = definition.SourceName;
            bool equipped = PlayableController.State.ItemRuntime.Equipment.IsEquipped(
                item.ItemInstanceId);
            var kind = equipped ? ArenaItemTransactionKindV01.Unequip
                : ArenaItemTransactionKindV01.Equip;
            var authority = new ArenaAcceptedRpgEquipmentPermissionAuthorityV01(
                registry, game.Rpg);
            var result = PlayableController.ExecuteProductItemTransaction(
                kind, item.ItemInstanceId, 0, authority);
            AddMessage(result.Committed
                ? name + (equipped ? " unequipped." : " equipped.")
                : ItemTransactionMessage(result.Code));
        }
    }

    /// <summary>
    /// The selected row indexes the caller's filtered usable list, not the full inventory, so the
    /// same row number can point at different items in the two views.
    /// </summary>
    private void UseSelectedCanonicalItem(
        IReadOnlyList<ArenaItemInstanceV01> usableItems)
    {
        if (PlayableController == null || usableItems.Count == 0)
        {
            return;
        }

        var item = usableItems[Math.Clamp(selectedInventoryRow, 0,
            usableItems.Count - 1)];
        ActivateCanonicalItem(item, itemCatalog.Require(item.ItemDefinitionId));
    }


    /// <summary>
    /// A result asking for Oghma allocation opens that panel instead of showing a message. Other
    /// failures map their telemetry code to player text, and unknown codes get a generic refusal.
    /// </summary>
    private void ActivateCanonicalItem(
        ArenaItemInstanceV01 canonical, ArenaItemDefinitionV01 definition)
    {
        if (PlayableController == null)
        {
            return;
        }

        var result = PlayableController.UseProductMagicItem(canonical.ItemInstanceId);
        if (result.Telemetry == "OGHMA_ALLOCATION_REQUIRED")
        {
            selectedItemInformation = "";
            OpenSourceOghmaAllocation();
            return;
        }
        AddMessage(result.Used
            ? definition.SourceName + " used."
            : result.Telemetry switch
            {
                "MAGIC_ITEM_TARGET_REQUIRED" => "That magic item requires a target.",
                "DIRECT_CHARGE_FAMILY_EMPTY" =>
                    "That magic item has no charges remaining.",
                "COFFER_ALREADY_USED_TODAY" =>
                    "That artifact has already been used today.",
                "SKELETON_KEY_ALREADY_USED_TODAY" =>
                    "That artifact has already been used today.",
                "COFFER_EXHAUSTED" => definition.SourceName + " is exhausted.",
                "ATTRIBUTE_ALLOCATION_ALREADY_PENDING" =>
                    "Finish the current attribute allocation first.",
                _ => "That item cannot be used."
            });
    }

    /// <summary>
    /// Artifacts whose id is "0x" plus a hex byte follow their own rule. One byte value is never
    /// selectable, 0x8D to 0x8F always are, and 0x80 to 0x8C are only when equipped. Any other
    /// parsed byte is not selectable. Artifact ids that do not parse fall through to the general
    /// rule. The general rule accepts potions, charged items and magic families, but only if they
    /// are not equippable or are currently equipped.
    /// </summary>
    public static bool IsSelectableUseItem(ArenaItemDefinitionV01 definition,
        ArenaItemInstanceV01 instance, bool equipped)
    {
        if (definition.Family == ArenaItemFamilyV01.Artifact &&
            instance.ArtifactId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            byte.TryParse(instance.ArtifactId[2..],
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out byte effect))
        {
            if (effect == 0x88)
            {
                return false;
            }

            if (effect is >= 0x8D and <= 0x8F)
            {
                return true;
            }

            return effect is >= 0x80 and <= 0x8C && equipped;
        }

        return (definition.Family is ArenaItemFamilyV01.Potion
            || instance.CurrentCharges.HasValue
            || definition.Family is ArenaItemFamilyV01.MagicEffect
                or ArenaItemFamilyV01.MagicWeapon)
            && (!definition.IsEquippable || equipped);
    }

    /// <summary>
    /// Equippable items always return false, so they take the equip path instead. Unlike
    /// IsSelectableUseItem, non-equippable artifacts qualify here without any check of their id.
    /// </summary>
    public static bool ShouldActivateMagicItemFromInventory(
        ArenaItemDefinitionV01 definition, ArenaItemInstanceV01 instance)
    {
        return !definition.IsEquippable
            ? definition.Family is ArenaItemFamilyV01.Potion
                || instance.CurrentCharges.HasValue
                || definition.Family is ArenaItemFamilyV01.MagicEffect
                    or ArenaItemFamilyV01.MagicWeapon
                    or ArenaItemFamilyV01.Artifact
            : false;
    }

    /// <summary>
    /// Both spellings of the class and race codes give the same text. Unknown codes get the generic
    /// refusal.
    /// </summary>
    private static string ItemTransactionMessage(string code) => code switch
    {
        "CLASS_NOT_ALLOWED" or "CLASS_FORBIDDEN" => "Thy class may not use that item.",
        "RACE_NOT_ALLOWED" or "RACE_FORBIDDEN" => "Thy race may not use that item.",
        "ITEM_BROKEN" => "That item is broken and cannot be equipped.",
        "SLOT_NOT_ALLOWED" => "That item cannot be equipped there.",
        _ => "That item cannot be equipped."
    };

    /// <summary>
    /// Drops the whole stack in the selected row, then re-clamps the row so it stays within the
    /// shorter inventory. An empty inventory leaves row 0.
    /// </summary>
    private void DropSelectedCanonicalItem()
    {
        if (PlayableController == null || PlayableController.CanonicalInventory.Count == 0)
        {
            return;
        }

        var item = PlayableController.CanonicalInventory[
            Math.Clamp(selectedInventoryRow, 0, PlayableController.CanonicalInventory.Count - 1)];
        string name = itemCatalog.Require(item.ItemDefinitionId).SourceName;
        var result = PlayableController.ExecuteProductItemTransaction(
            ArenaItemTransactionKindV01.Drop, item.ItemInstanceId, item.Quantity);
        AddMessage(result.Committed ? name + " dropped." : "That item cannot be dropped.");
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0,
            Math.Max(0, PlayableController.CanonicalInventory.Count - 1));
    }

    /// <summary>
    /// Composes the character status screen from the current game and RPG state and the paper doll.
    /// Escape, or a pointer press inside the 48×22 area at (0, 178), closes the panel.
    /// </summary>
    private void DrawSourceCharacterStatus()
    {
        var rpg = game.Rpg;
        vanilla.ComposeInGameCharacterStatus(game.CharacterName, game.SexVariant,
            rpg.RaceId, ParsePortrait(game.PortraitId), rpg, registry, CurrentPaperDoll());
        if (Input.GetKeyDown(KeyCode.Escape) ||
            TryConsumeSourcePointerIn(new RectInt(0, 178, 48, 22)))
        {
            CloseSourcePanel();
        }
    }
}
