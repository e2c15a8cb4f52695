/*
 * Executes one inventory transaction against an item runtime state. Execute finds the request's
 * item by ordinal instance id and dispatches on the transaction kind. It then either returns a
 * refusal code or changes the inventory, containers, world items, equipment map or gold, and
 * advances TransactionSequence. Each case runs its checks before its first write, so a refusal
 * leaves the state unchanged. Take is the shared removal step: it lowers a stack and, once the
 * stack reaches zero, drops the item from the inventory and from every equipment slot.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Applies one item transaction to an item runtime state. Every check runs before anything
/// changes, so a refused transaction (Committed false, with a code) leaves the state as it was; a
/// committed one advances the state's transaction sequence.
/// </summary>
public sealed class ArenaInventoryTransactionRuntimeV01
{
    /// <summary>
    /// Used to check that definitions exist, to test stackability on Add and to supply the default
    /// slot on Equip.
    /// </summary>
    private readonly ArenaItemCatalogV01 catalog;
    private readonly IArenaEquipmentPermissionAuthorityV01 permissions;

    public ArenaInventoryTransactionRuntimeV01(ArenaItemCatalogV01 catalog, IArenaEquipmentPermissionAuthorityV01 permissions)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
    }

    public ArenaItemTransactionResultV01 Execute(ArenaItemRuntimeStateV01 state, ArenaItemTransactionRequestV01 request)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (request == null) throw new ArgumentNullException(nameof(request));
        string id = request.TransactionId ?? "";
        ArenaItemTransactionResultV01 Refuse(string code) => new(id, false, code, request.ItemInstanceId ?? "");
        // A blank or whitespace-only id is refused before any lookup, so every committed result
        // carries a usable id.
        if (id.Trim().Length == 0) return Refuse("TRANSACTION_ID_MISSING");
        var inventory = state.Inventory;
        // Null when no inventory item has this id. The cases that act on an existing inventory
        // item refuse on null themselves; the rest ignore it.
        var item = inventory.Items.FirstOrDefault(value => string.Equals(value.ItemInstanceId, request.ItemInstanceId, StringComparison.Ordinal));
        // This is the default id reported on commit; cases that create or merge into another
        // instance overwrite it.
        string touched = request.ItemInstanceId ?? "";
        switch (request.Kind)
        {
            case ArenaItemTransactionKindV01.Add:
            {
                var added = request.Item;
                if (added == null || !catalog.ById.ContainsKey(added.ItemDefinitionId) || added.Quantity <= 0) return Refuse("ITEM_INVALID");
                // Merges into the first existing instance that the catalog marks stackable and
                // StackCompatible accepts, so the added instance's own id is then not used.
                var stack = inventory.Items.FirstOrDefault(value => catalog.Require(value.ItemDefinitionId).Stackable && value.StackCompatible(added));
                // Capacity counts instances, not quantity, so merging into a stack succeeds even
                // when the inventory is full.
                if (stack == null && inventory.Items.Count >= inventory.Capacity) return Refuse("INVENTORY_FULL");
                if (stack != null) stack.Quantity += added.Quantity;
                else inventory.Items.Add(added.Clone());
                touched = stack?.ItemInstanceId ?? added.ItemInstanceId;
                break;
            }
            case ArenaItemTransactionKindV01.Remove:
            case ArenaItemTransactionKindV01.Destroy:
            case ArenaItemTransactionKindV01.UseConsumable:
            case ArenaItemTransactionKindV01.ConsumeSingleUseItem:
            case ArenaItemTransactionKindV01.ConsumeMagicItem:
            {
                if (item == null) return Refuse("ITEM_NOT_FOUND");
                // UseConsumable always takes one. Other kinds take Amount, or the whole stack when
                // Amount is zero or negative; for example, quantity 5 with Amount 0 takes 5 and
                // removes the item.
                int amount = request.Kind == ArenaItemTransactionKindV01.UseConsumable ? 1 : request.Amount <= 0 ? item.Quantity : request.Amount;
                if (amount > item.Quantity) return Refuse("QUANTITY_INSUFFICIENT");
                Take(state, item, amount);
                break;
            }
            case ArenaItemTransactionKindV01.Drop:
            case ArenaItemTransactionKindV01.TransferToContainer:
            {
                if (item == null) return Refuse("ITEM_NOT_FOUND");
                // Drop has no container, so the item lands in the world list. TransferToContainer
                // must name an existing container by OwnerInstanceId.
                var container = request.Kind == ArenaItemTransactionKindV01.TransferToContainer
                    ? state.Containers.FirstOrDefault(value => string.Equals(value.StableInstanceId, request.OwnerInstanceId, StringComparison.Ordinal))
                    : null;
                if (request.Kind == ArenaItemTransactionKindV01.TransferToContainer && container == null) return Refuse("CONTAINER_NOT_FOUND");
                int amount = request.Amount <= 0 ? item.Quantity : request.Amount;
                if (amount > item.Quantity) return Refuse("QUANTITY_INSUFFICIENT");
                // The moved instance is built before Take runs, because Take may remove the source
                // from the inventory.
                var moved = item.Clone();
                moved.Quantity = amount;
                // A partial move needs a new id. Source arrow of 10, with the sequence at 7,
                // moving 3 yields arrow:8 holding 3 and leaves 7 under arrow. A whole move keeps
                // the id.
                if (amount < item.Quantity) moved.ItemInstanceId = item.ItemInstanceId + ":" + (state.TransactionSequence + 1);
                Take(state, item, amount);
                if (container != null) container.Contents.Add(moved);
                else state.WorldItems.Add(new ArenaWorldItemInstanceV01 { StableInstanceId = moved.ItemInstanceId, WorldGenerationId = state.WorldGenerationId, MapGenerationId = state.MapGenerationId, Item = moved });
                touched = moved.ItemInstanceId;
                break;
            }
            case ArenaItemTransactionKindV01.PickupWorldItem:
            {
                // Pickup never merges into a stack, so it needs a free slot even for a stackable
                // item.
                var world = state.WorldItems.FirstOrDefault(value => string.Equals(value.StableInstanceId, request.ItemInstanceId, StringComparison.Ordinal));
                if (world == null) return Refuse("WORLD_ITEM_NOT_FOUND");
                if (inventory.Items.Count >= inventory.Capacity) return Refuse("INVENTORY_FULL");
                state.WorldItems.Remove(world);
                inventory.Items.Add(world.Item);
                touched = world.Item.ItemInstanceId;
                break;
            }
            case ArenaItemTransactionKindV01.TransferFromContainer:
            {
                var container = state.Containers.FirstOrDefault(value => string.Equals(value.StableInstanceId, request.OwnerInstanceId, StringComparison.Ordinal));
                if (container == null) return Refuse("CONTAINER_NOT_FOUND");
                var contained = container.Contents.FirstOrDefault(value => string.Equals(value.ItemInstanceId, request.ItemInstanceId, StringComparison.Ordinal));
                if (contained == null) return Refuse("ITEM_NOT_FOUND");
                if (inventory.Items.Count >= inventory.Capacity) return Refuse("INVENTORY_FULL");
                container.Contents.Remove(contained);
                // Recomputed on every transfer: it is true only once the last item has left, and
                // false while any contents remain.
                container.Looted = container.Contents.Count == 0;
                inventory.Items.Add(contained);
                break;
            }
            case ArenaItemTransactionKindV01.SplitQuantity:
            {
                if (item == null) return Refuse("ITEM_NOT_FOUND");
                // Both parts must stay non-empty, so quantity 10 allows an Amount from 1 to 9. For
                // example, Amount 4 leaves 6 and creates a new stack of 4.
                if (request.Amount <= 0 || request.Amount >= item.Quantity) return Refuse("QUANTITY_INVALID");
                // The new id must be non-blank and unused in the inventory, which keeps instance
                // ids unique.
                if (string.IsNullOrWhiteSpace(request.SecondItemInstanceId) || inventory.Items.Any(value => value.ItemInstanceId == request.SecondItemInstanceId)) return Refuse("ITEM_ID_INVALID");
                if (inventory.Items.Count >= inventory.Capacity) return Refuse("INVENTORY_FULL");
                var split = item.Clone();
                split.ItemInstanceId = request.SecondItemInstanceId;
                split.Quantity = request.Amount;
                item.Quantity -= request.Amount;
                inventory.Items.Add(split);
                touched = split.ItemInstanceId;
                break;
            }
            case ArenaItemTransactionKindV01.MergeQuantity:
            {
                var target = inventory.Items.FirstOrDefault(value => string.Equals(value.ItemInstanceId, request.SecondItemInstanceId, StringComparison.Ordinal));
                // The item is the source and SecondItemInstanceId is the target. Naming the same
                // instance twice is refused.
                if (item == null || target == null || ReferenceEquals(item, target)) return Refuse("ITEM_NOT_FOUND");
                if (!item.StackCompatible(target)) return Refuse("ITEMS_NOT_STACKABLE");
                target.Quantity += item.Quantity;
                Take(state, item, item.Quantity);
                touched = target.ItemInstanceId;
                break;
            }
            case ArenaItemTransactionKindV01.Equip:
            {
                if (item == null) return Refuse("ITEM_NOT_FOUND");
                if (!catalog.ById.TryGetValue(item.ItemDefinitionId, out var definition)) return Refuse("ITEM_DEFINITION_NOT_FOUND");
                var slot = request.Slot == ArenaEquipmentSlotV01.None ? definition.EquipmentSlot : request.Slot;
                if (!permissions.CanEquip(definition, slot, out var rejection)) return Refuse(string.IsNullOrEmpty(rejection) ? "EQUIP_REFUSED" : rejection);
                // Freeing every slot that already holds this item keeps it in one slot. Any other
                // item in the target slot is overwritten and simply becomes unequipped.
                foreach (var key in state.Equipment.EquippedInstanceBySlot.Where(pair => pair.Value == item.ItemInstanceId).Select(pair => pair.Key).ToArray())
                    state.Equipment.EquippedInstanceBySlot.Remove(key);
                state.Equipment.EquippedInstanceBySlot[slot] = item.ItemInstanceId;
                break;
            }
            case ArenaItemTransactionKindV01.Unequip:
            {
                // Matches the request id against the equipment map without looking at the
                // inventory, and every slot holding it is cleared.
                var keys = state.Equipment.EquippedInstanceBySlot.Where(pair => pair.Value == request.ItemInstanceId).Select(pair => pair.Key).ToArray();
                if (keys.Length == 0) return Refuse("ITEM_NOT_EQUIPPED");
                foreach (var key in keys) state.Equipment.EquippedInstanceBySlot.Remove(key);
                break;
            }
            case ArenaItemTransactionKindV01.GainGold:
            case ArenaItemTransactionKindV01.AddGold:
            case ArenaItemTransactionKindV01.CommerceGoldCredit:
                // Caps gold at int.MaxValue using long arithmetic. With 2,147,483,000 held, the
                // largest credit is 647, so a credit of 700 is refused.
                if (request.Amount < 0 || request.Amount > int.MaxValue - (long)inventory.Gold) return Refuse("GOLD_OUT_OF_RANGE");
                inventory.Gold += request.Amount;
                break;
            case ArenaItemTransactionKindV01.SpendGold:
            case ArenaItemTransactionKindV01.RemoveGold:
            case ArenaItemTransactionKindV01.CommerceGoldDebit:
                if (request.Amount < 0) return Refuse("GOLD_OUT_OF_RANGE");
                if (request.Amount > inventory.Gold) return Refuse("GOLD_INSUFFICIENT");
                inventory.Gold -= request.Amount;
                break;
            case ArenaItemTransactionKindV01.ModifyCondition:
            case ArenaItemTransactionKindV01.Consume:
            case ArenaItemTransactionKindV01.UpdateCondition:
            case ArenaItemTransactionKindV01.SetEquipmentCondition:
            case ArenaItemTransactionKindV01.ConditionDamageCommit:
            {
                // The amount is a change of condition: negative wears the item, positive repairs
                // it; the result stays between 0 and the maximum.
                if (item == null) return Refuse("ITEM_NOT_FOUND");
                if (!item.CurrentCondition.HasValue) return Refuse("ITEM_HAS_NO_CONDITION");
                // Summed in long so that a large Amount cannot overflow before clamping. Condition
                // 40, maximum 50 and Amount -60 gives -20, which is clamped to 0; the item stays
                // in the inventory at zero.
                long next = (long)item.CurrentCondition.Value + request.Amount;
                int maximum = item.MaximumCondition ?? int.MaxValue;
                // The ceiling is the larger of the maximum and the current value, so a condition
                // already above its maximum is not cut down. A missing maximum means int.MaxValue.
                item.CurrentCondition = (int)Math.Clamp(next, 0, Math.Max(maximum, item.CurrentCondition.Value));
                break;
            }
            case ArenaItemTransactionKindV01.ModifyCharges:
            case ArenaItemTransactionKindV01.ChargeAbility:
            {
                if (item == null) return Refuse("ITEM_NOT_FOUND");
                if (!item.CurrentCharges.HasValue) return Refuse("ITEM_HAS_NO_CHARGES");
                long next = (long)item.CurrentCharges.Value + request.Amount;
                // Unlike condition, charges above MaximumCharges are cut down to it: 12 charges
                // with a maximum of 10 and Amount 0 gives 10.
                item.CurrentCharges = (int)Math.Clamp(next, 0, item.MaximumCharges ?? int.MaxValue);
                break;
            }
            default:
                return Refuse("TRANSACTION_KIND_UNSUPPORTED");
        }

        // Only commits advance the sequence, so the next partial Drop or TransferToContainer
        // builds its new id from this value plus one.
        state.TransactionSequence++;
        return new ArenaItemTransactionResultV01(id, true, "COMMITTED", touched);
    }

    private static void Take(ArenaItemRuntimeStateV01 state, ArenaItemInstanceV01 item, int amount)
    {
        item.Quantity -= amount;
        // A partial take leaves the item and its equipment slots as they are.
        if (item.Quantity > 0) return;
        state.Inventory.Items.Remove(item);
        foreach (var key in state.Equipment.EquippedInstanceBySlot.Where(pair => pair.Value == item.ItemInstanceId).Select(pair => pair.Key).ToArray())
            state.Equipment.EquippedInstanceBySlot.Remove(key);
    }
}
