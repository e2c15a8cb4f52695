/*
 * Edits a spellmaker draft row by row, buys the finished spell through the playable controller,
 * and formats container and inventory items for display and pointer selection. ApplySpellmakerRow
 * sends each row action to a cycle or adjust helper, then re-derives target and element from a
 * preview specification. Helpers that change an effect's formula call
 * NormalizeSpellmakerBehaviorFlags so flag bits stay within the masks of the remaining effects.
 * CommitSourceSpellmaker canonicalizes, serializes, quotes, previews and only then commits,
 * switching to replacement selection when capacity is reached. The draft, status text and selected
 * inventory row are fields shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace TesArenaRemake.UnityPrototype.GameStart;

public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
    IArenaMapTransitionActivationSinkV01,
    IArenaWildernessGateActivationSinkV01
{
    /// <summary>
    /// Does nothing without a draft or controller. Name, Create and Return exit straight away, so
    /// they skip the preview re-derivation and the status update below. Errors of the three caught
    /// kinds become the player-visible status, and other exceptions propagate.
    /// </summary>
    private void ApplySpellmakerRow(ArenaSpellmakerRowV01 row, int direction)
    {
        if (activeSpellmakerDraft == null || PlayableController == null) return;
        try
        {
            switch (row.Kind)
            {
                case ArenaSpellmakerRowKindV01.Name: spellmakerNameEntryActive = true; spellmakerStatus = ""; return;
                case ArenaSpellmakerRowKindV01.Target:
                    // The lowest allowed target is the largest MinimumTarget among the effects,
                    // skipping entries equal to 0xffff. With no effects it is 0.
                    var targetSlots = activeSpellmakerDraft.Effects.Select(effect => ArenaSpellmakerRuntimeV01.Subtype(registry, effect.EffectId, effect.Subtype).MinimumTarget).Where(value => value != 0xffffu).Select(value => (int)value).DefaultIfEmpty(0).Max();
                    // Cycles within the range from that minimum up to 4. For example, with a
                    // minimum of 2, target 4 and direction +1, Wrap(5, 2, 4) gives 2.
                    activeSpellmakerDraft.Target = (ArenaSpellTargetV01)(byte)Wrap((int)activeSpellmakerDraft.Target + direction, targetSlots, 4);
                    break;
                case ArenaSpellmakerRowKindV01.Element:
                    // The element is forced to NotApplicable unless at least one effect needs an
                    // element selector. Otherwise it cycles through 0 to 4.
                    activeSpellmakerDraft.Element = !activeSpellmakerDraft.Effects.Any(effect => registry.Effect(effect.EffectId).ElementSelectorRequired)
                        ? ArenaSpellElementV01.NotApplicable
                        : (ArenaSpellElementV01)(byte)Wrap((int)activeSpellmakerDraft.Element + direction, 0, 4); break;
                case ArenaSpellmakerRowKindV01.Effect: CycleSpellmakerEffect(row.EffectIndex, direction); break;
                case ArenaSpellmakerRowKindV01.Subtype: CycleSpellmakerSubtype(row.EffectIndex, direction); break;
                case ArenaSpellmakerRowKindV01.Parameter: AdjustSpellmakerParameter(row.EffectIndex, row.ParameterIndex, direction); break;
                // XOR toggles the slot formula's low-flag bits, so choosing the row again clears
                // them. The HighFlag case below does the same for the high bits.
                case ArenaSpellmakerRowKindV01.LowFlag: var lowSlot = activeSpellmakerDraft.Effects[row.EffectIndex]; activeSpellmakerDraft.BehaviorFlagsLow ^= ArenaSpellmakerRuntimeV01.FormulaProfile(ArenaSpellmakerRuntimeV01.Subtype(registry, lowSlot.EffectId, lowSlot.Subtype).FormulaId).BehaviorFlagsLowMask; break;
                case ArenaSpellmakerRowKindV01.HighFlag: var highSlot = activeSpellmakerDraft.Effects[row.EffectIndex]; activeSpellmakerDraft.BehaviorFlagsHigh ^= ArenaSpellmakerRuntimeV01.FormulaProfile(ArenaSpellmakerRuntimeV01.Subtype(registry, highSlot.EffectId, highSlot.Subtype).FormulaId).BehaviorFlagsHighMask; break;
                // An index of -1 keeps every existing effect as retained. First() throws
                // InvalidOperationException when no compatible effect is left, and the catch below
                // turns that into a status message.
                case ArenaSpellmakerRowKindV01.AddEffect: var effectId = CompatibleSpellmakerEffectIds(activeSpellmakerDraft, -1).First(); activeSpellmakerDraft.Effects.Add(ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, activeSpellmakerDraft.Effects.Count, effectId)); break;
                // On an empty list, RemoveAt throws ArgumentOutOfRangeException, which is an
                // ArgumentException and is caught. Normalizing afterwards drops flag bits that the
                // removed effect alone allowed.
                case ArenaSpellmakerRowKindV01.RemoveEffect: activeSpellmakerDraft.Effects.RemoveAt(activeSpellmakerDraft.Effects.Count - 1); NormalizeSpellmakerBehaviorFlags(); break;
                case ArenaSpellmakerRowKindV01.Create: CommitSourceSpellmaker(); return;
                case ArenaSpellmakerRowKindV01.Return: spellmakerEditorOpen = false; return;
            }
            // The preview specification may adjust target and element to fit the current effects,
            // so the draft takes both values from it.
            if (activeSpellmakerDraft.Effects.Count > 0) { var preview = SpellmakerPreviewSpecification(activeSpellmakerDraft); activeSpellmakerDraft.Target = preview.Target; activeSpellmakerDraft.Element = preview.Element; }
            else activeSpellmakerDraft.Element = ArenaSpellElementV01.NotApplicable;
            spellmakerStatus = "Updated. Select an effect to edit, or Buy Spell when ready.";
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ArgumentException) { spellmakerStatus = ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(error.Message); }
    }

    /// <summary>
    /// Replaces the slot with a default slot for the next or previous compatible effect, which also
    /// resets its subtype and parameters. If the current id is not in the list, IndexOf gives -1,
    /// so direction +1 lands on the first entry.
    /// </summary>
    private void CycleSpellmakerEffect(int effectIndex, int direction)
    {
        if (activeSpellmakerDraft == null) return;
        var values = CompatibleSpellmakerEffectIds(activeSpellmakerDraft, effectIndex);
        if (values.Count == 0) return;
        var current = values.IndexOf(activeSpellmakerDraft.Effects[effectIndex].EffectId);
        activeSpellmakerDraft.Effects[effectIndex] = ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, effectIndex, checked((byte)values[Wrap(current + direction, 0, values.Count - 1)]));
        NormalizeSpellmakerBehaviorFlags();
    }

    /// <summary>
    /// An effect qualifies if it has subtypes, is not used by another slot, and is listed as
    /// compatible in both directions with every retained effect. A missing compatibility entry
    /// counts as an empty set, which makes the pair incompatible. With nothing retained, every
    /// effect with subtypes qualifies. Sorting makes the cycle order stable.
    /// </summary>
    private List<byte> CompatibleSpellmakerEffectIds(ArenaCustomSpellSpecificationV01 specification, int replacedEffectIndex)
    {
        var retained = specification.Effects.Where((_, index) => index != replacedEffectIndex).Select(effect => effect.EffectId).ToArray();
        return registry.Effects
            .Where(effect => effect.Subtypes.Count != 0 && !retained.Contains(effect.OriginalId))
            .Where(effect => retained.All(other => registry.EffectCompatibility.GetValueOrDefault(other, new HashSet<byte>()).Contains(effect.OriginalId)
                && registry.EffectCompatibility.GetValueOrDefault(effect.OriginalId, new HashSet<byte>()).Contains(other)))
            .Select(effect => effect.OriginalId)
            .OrderBy(value => value)
            .ToList();
    }

    /// <summary>
    /// Cycles through the effect's subtype ids in ascending order. Building a default slot for the
    /// new subtype resets its parameters.
    /// </summary>
    private void CycleSpellmakerSubtype(int effectIndex, int direction)
    {
        if (activeSpellmakerDraft == null) return;
        var slot = activeSpellmakerDraft.Effects[effectIndex];
        var values = registry.Effect(slot.EffectId).Subtypes.Select(value => value.OriginalId).OrderBy(value => value).ToArray();
        var current = Array.IndexOf(values, slot.Subtype);
        var replacement = values[Wrap(current + direction, 0, values.Length - 1)];
        activeSpellmakerDraft.Effects[effectIndex] = ArenaSpellmakerRuntimeV01.CreateDefaultEffectSlot(registry, effectIndex, slot.EffectId, replacement);
        NormalizeSpellmakerBehaviorFlags();
    }

    /// <summary>
    /// Single throws InvalidOperationException when the formula has no rule for this parameter
    /// index, and ApplySpellmakerRow catches it.
    /// </summary>
    private void AdjustSpellmakerParameter(int effectIndex, int parameterIndex, int direction)
    {
        if (activeSpellmakerDraft == null) return;
        var slot = activeSpellmakerDraft.Effects[effectIndex];
        var profile = ArenaSpellmakerRuntimeV01.FormulaProfile(ArenaSpellmakerRuntimeV01.Subtype(registry, slot.EffectId, slot.Subtype).FormulaId);
        var rule = profile.Parameters.Single(value => value.ParameterIndex == parameterIndex);
        var values = new ushort[] { slot.P0, slot.P1, slot.P2, slot.P3, slot.P4, slot.P5 };
        // Steps the value and clamps it to the rule's bounds. For example, value 10 with step 5,
        // direction -1 and minimum 8 gives Clamp(5, 8, max) = 8.
        values[parameterIndex] = checked((ushort)Math.Clamp(values[parameterIndex] + direction * rule.Step, rule.Minimum, rule.Maximum));
        // Keeps each pair ordered by moving the other member of the pair. For example, with P0=3
        // and P1=5, raising P0 to 7 also sets P1 to 7.
        if (profile.EnforceP0AtMostP1) { if (parameterIndex == 0 && values[0] > values[1]) values[1] = values[0]; if (parameterIndex == 1 && values[1] < values[0]) values[0] = values[1]; }
        if (profile.EnforceP2AtMostP3) { if (parameterIndex == 2 && values[2] > values[3]) values[3] = values[2]; if (parameterIndex == 3 && values[3] < values[2]) values[2] = values[3]; }
        // The record's with-expression writes back all six parameters at once, including any
        // partner value changed above.
        activeSpellmakerDraft.Effects[effectIndex] = slot with { P0 = values[0], P1 = values[1], P2 = values[2], P3 = values[3], P4 = values[4], P5 = values[5] };
    }

    /// <summary>
    /// ANDs the draft flags with the union of every remaining effect's masks. With no effects, both
    /// flag bytes become 0.
    /// </summary>
    private void NormalizeSpellmakerBehaviorFlags()
    {
        if (activeSpellmakerDraft == null) return;
        byte low = 0, high = 0;
        foreach (var slot in activeSpellmakerDraft.Effects)
        {
            var profile = ArenaSpellmakerRuntimeV01.FormulaProfile(ArenaSpellmakerRuntimeV01.Subtype(registry, slot.EffectId, slot.Subtype).FormulaId);
            low |= profile.BehaviorFlagsLowMask; high |= profile.BehaviorFlagsHighMask;
        }
        activeSpellmakerDraft.BehaviorFlagsLow &= low; activeSpellmakerDraft.BehaviorFlagsHigh &= high;
    }

    /// <summary>
    /// The order matters: the quote is computed from the serialized canonical record, and that same
    /// record and quote go into the request. Previewing before committing keeps a failed check from
    /// committing anything.
    /// </summary>
    private void CommitSourceSpellmaker()
    {
        if (activeSpellmakerDraft == null || PlayableController == null || game == null) return;
        try
        {
            var canonical = PlayableController.CanonicalizeMagesGuildCustomSpell(activeSpellmakerDraft);
            var recordBase64 = PlayableController.SerializeMagesGuildCustomSpell(canonical);
            var quote = PlayableController.QuoteMagesGuildCustomSpell(recordBase64);
            var request = PlayableController.CreateActiveServiceRequest(ArenaCommerceTransactionKindV01.CreateCustomSpell);
            request.QuotedPrice = quote; request.CustomSpellRecordBase64 = recordBase64; request.ReplaceCustomSpellId = acceptedSpellReplacementId;
            var preview = PlayableController.PreviewActiveService(request);
            if (!preview.WouldCommit)
            {
                // When the spellbook is full, control switches to choosing a spell to replace,
                // starting at the first entry. The input state is entered with the current
                // left-button state.
                if (preview.ResultCode == "CUSTOM_SPELL_CAPACITY_REACHED") { choosingSpellReplacement = true; selectedSpellReplacement = 0; classicInput.EnterState(Input.GetMouseButton(0)); return; }
                spellmakerStatus = ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(preview.ResultCode); AddMessage(spellmakerStatus, ArenaPlayerMessageTypeV03.Argument); return;
            }
            var receipt = PlayableController.CommitActiveService(request);
            spellmakerStatus = ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(receipt.ResultCode); AddMessage(spellmakerStatus, ArenaPlayerMessageTypeV03.Argument);
            // State is only reset after a successful commit. A failed receipt leaves the draft
            // intact for another try.
            if (!receipt.Committed) return;
            // If this purchase replaced an existing spell, any selection that points to the
            // deleted spell is cleared.
            if (acceptedSpellReplacementId is { } replaced) ClearDeletedSpellSelection(replaced);
            inspectedSpellId = null; selectedItemInformation = ""; InitializeSourceSpellmakerDraft("The spell has been inscribed\rin your spellbook.\r");
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ArgumentException) { spellmakerStatus = ArenaSourceSpellmakerAuthorityV01.PlayerVisibleStatus(error.Message); AddMessage(spellmakerStatus, ArenaPlayerMessageTypeV03.Argument); }
    }

    /// <summary>
    /// Clears every spellmaker field, including the pending reset request and the selected control.
    /// </summary>
    private void ResetSourceSpellmaker() { activeSpellmakerDraft = null; spellmakerNameEntryActive = false; spellmakerEditorOpen = false; spellmakerResetRequested = false; selectedSpellmakerControl = 0; spellmakerStatus = ""; }

    /// <summary>
    /// Wraps a value cyclically into the inclusive range from minimum to maximum. For example,
    /// Wrap(-1, 0, 4) gives count 5, -1 % 5 = -1, then 4, so the result is 4. An empty or inverted
    /// range returns minimum.
    /// </summary>
    private static int Wrap(int value, int minimum, int maximum)
    {
        var count = maximum - minimum + 1;
        if (count <= 0) return minimum;
        var result = (value - minimum) % count;
        if (result < 0) result += count;
        return minimum + result;
    }

    /// <summary>
    /// Takes the whole stack from the selected row, clamped to a valid index. Afterwards it
    /// re-clamps the selection to the remaining contents and closes the panel once a successful
    /// take leaves the container empty.
    /// </summary>
    private void TransferSelectedContainerItem(ArenaContainerInstanceV01 container)
    {
        if (PlayableController == null || container.Contents.Count == 0) return;
        var item = container.Contents[Math.Clamp(selectedInventoryRow, 0, container.Contents.Count - 1)];
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        var name = ArenaSourceItemPresentationV01.DisplayName(item, definition);
        var result = PlayableController.TransferFromActiveContainer(item.ItemInstanceId, item.Quantity);
        AddMessage(result.Committed ? $"{name} taken." : PlayerVisibleItemTransactionFailure(result.Code, "You cannot carry that item."), ArenaPlayerMessageTypeV03.Argument);
        selectedItemInformation = "";
        var remaining = PlayableController.ActiveContainer?.Contents.Count ?? 0;
        selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, remaining - 1));
        if (result.Committed && remaining == 0) CloseSourcePanel();
    }

    /// <summary>
    /// Each row is 9 pixels tall, measured from the top of the loot list rectangle and offset by
    /// the first visible row. The result is clamped to the last row.
    /// </summary>
    private int LootRowAt(Vector2Int point, int count)
    {
        var first = ArenaClassicGameStartRendererV01.LootFirstVisibleRow(selectedInventoryRow, count);
        return Math.Clamp(first + (point.y - ArenaClassicGameStartRendererV01.LootListRectangle.y) / 9, 0, count - 1);
    }

    /// <summary>
    /// Gold is shown as a coin count rather than an item name. Other stacks add the quantity in
    /// parentheses only when it is above 1.
    /// </summary>
    private string SourceLootItemLine(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        if (definition.Family == ArenaItemFamilyV01.Gold)
            return item.Quantity == 1 ? "1 gold piece" : $"Bag of {item.Quantity} gold pieces";
        var name = ArenaSourceItemPresentationV01.DisplayName(item, definition);
        return item.Quantity > 1 ? $"{name} ({item.Quantity})" : name;
    }

    /// <summary>
    /// The visible window holds 7 rows and starts 3 rows above the selection. Rows begin at y=56
    /// and are 10 pixels tall. For example, with the selection at 10 and 20 items, the first row is
    /// Clamp(7, 0, 13) = 7, and y=76 maps to row 9.
    /// </summary>
    private int InventoryRowAt(Vector2Int point, int count)
    {
        var first = Math.Clamp(selectedInventoryRow - 3, 0, Math.Max(0, count - 7));
        return Math.Clamp(first + (point.y - 56) / 10, 0, count - 1);
    }

    /// <summary>
    /// The line starts with '*' if the item is equipped and a space otherwise. Quantity appears
    /// only above 1, condition only when a maximum above 0 exists, and charges only when above 0.
    /// </summary>
    private string CanonicalItemLine(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        var quantity = item.Quantity > 1 ? $" x{item.Quantity}" : "";
        var condition = item.MaximumCondition is > 0 ? $" {item.CurrentCondition}/{item.MaximumCondition}" : "";
        var charge = item.CurrentCharges is > 0 ? $" Ch {item.CurrentCharges}" : "";
        var equipped = PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) == true ? "*" : " ";
        return equipped + ArenaSourceItemPresentationV01.DisplayName(item, definition) + quantity + condition + charge;
    }

    /// <summary>
    /// Two-handed weapons count as heavy and all other weapons as light. Scrolls share the Magic
    /// Item label.
    /// </summary>
    private string CanonicalItemCategory(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        return definition.Family switch
        {
            ArenaItemFamilyV01.Weapon => definition.Hands == 2 ? "Heavy Weapon" : "Light Weapon",
            ArenaItemFamilyV01.Armor => "Armor",
            ArenaItemFamilyV01.Shield => "Shield",
            ArenaItemFamilyV01.Potion => "Potion",
            ArenaItemFamilyV01.Key => "Key",
            ArenaItemFamilyV01.Artifact => "Artifact",
            ArenaItemFamilyV01.MagicItem or ArenaItemFamilyV01.Scroll => "Magic Item",
            _ => "Item"
        };
    }

    /// <summary>
    /// Identified magic items use cyan shades, brighter when equipped. Other equipped items use the
    /// sheet choice color. Equippable items the character may equip use the parchment text color,
    /// and equippable items they may not equip are red. Everything else uses the plain sheet text
    /// color.
    /// </summary>
    private ArenaClassicInventoryLineV02 ItemPresentationLine(ArenaItemInstanceV01 item)
    {
        var definition = itemCatalog.Require(item.ItemDefinitionId);
        var equipped = PlayableController?.State.ItemRuntime.Equipment.IsEquipped(item.ItemInstanceId) == true;
        Color32 color;
        if (ArenaSourceItemPresentationV01.IsIdentifiedMagic(item, definition))
            color = equipped ? new Color32(80, 255, 255, 255) : new Color32(25, 175, 205, 255);
        else color = equipped ? ArenaClassicGameStartRendererV01.SheetChoice : definition.IsEquippable ? new ArenaAcceptedRpgEquipmentPermissionAuthorityV01(registry, game.Rpg).CanEquip(definition, definition.EquipmentSlot, out _) ? ArenaClassicGameStartRendererV01.ParchmentListText : new Color32(190, 45, 35, 255) : ArenaClassicGameStartRendererV01.SheetText;
        return new ArenaClassicInventoryLineV02(CanonicalItemLine(item), color, "");
    }
}
