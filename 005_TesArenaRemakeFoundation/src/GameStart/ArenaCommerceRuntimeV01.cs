using System;
using System.Reflection;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The commerce rules that need no bound shop state: copying a trial RPG state back onto the
/// live one, repair quotes and which offers can be haggled over.
/// </summary>
public sealed partial class ArenaCommerceRuntimeV01
{
    /// <summary>
    /// Replaces every settable member of target with source's value, so the live state takes
    /// the outcome worked out on a detached copy while callers keep their reference to it.
    /// </summary>
    public static void CopyRpgState(ArenaGlobalRpgStateV01 target, ArenaGlobalRpgStateV01 source)
    {
        if (target == null) throw new ArgumentNullException(nameof(target));
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (ReferenceEquals(target, source)) return;
        foreach (PropertyInfo property in typeof(ArenaGlobalRpgStateV01).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                property.SetValue(target, property.GetValue(source));
        }
    }

    /// <summary>
    /// An item can be repaired when it has a condition with a positive maximum.
    /// </summary>
    public static bool IsRepairable(ArenaItemInstanceV01 item)
    {
        return item != null && item.CurrentCondition.HasValue && item.MaximumCondition is > 0;
    }

    public static bool NeedsRepair(ArenaItemInstanceV01 item)
    {
        return IsRepairable(item) && item.CurrentCondition.Value < item.MaximumCondition.Value;
    }

    /// <summary>
    /// The repair basis is the share of the item's generated value that its lost condition
    /// stands for (the lost condition points when it has no value), quoted by the original
    /// repair rule; an item that needs no repair throws.
    /// </summary>
    public static ArenaRepairQuote QuoteEquipmentRepair(ArenaItemInstanceV01 item)
    {
        if (!NeedsRepair(item)) throw new InvalidOperationException("ITEM_DOES_NOT_NEED_REPAIR");
        long lost = item.MaximumCondition.Value - Math.Max(0, item.CurrentCondition.Value);
        long basis = item.GeneratedValue is > 0
            ? (long)item.GeneratedValue.Value * lost / item.MaximumCondition.Value
            : lost;
        return ArenaTownServiceAuthorityV01.ComputeEquipmentRepairQuote((uint)Math.Clamp(basis, 1L, ushort.MaxValue));
    }

    /// <summary>
    /// As QuoteEquipmentRepair(item), for an item the catalog must know.
    /// </summary>
    public static ArenaRepairQuote QuoteEquipmentRepair(ArenaItemInstanceV01 item, ArenaItemCatalogV01 catalog)
    {
        if (catalog == null) throw new ArgumentNullException(nameof(catalog));
        if (item == null) throw new ArgumentNullException(nameof(item));
        catalog.Require(item.ItemDefinitionId);
        return QuoteEquipmentRepair(item);
    }

    /// <summary>
    /// Only the equipment trade is haggled over: buying, selling and repairs at an equipment
    /// store or smith.
    /// </summary>
    public static bool CanNegotiate(ArenaServiceFamilyV01 family, ArenaCommerceTransactionKindV01 kind)
    {
        bool equipmentTrade = family is ArenaServiceFamilyV01.EquipmentStore or ArenaServiceFamilyV01.Equipment or ArenaServiceFamilyV01.Smith;
        return equipmentTrade && kind is ArenaCommerceTransactionKindV01.Buy or ArenaCommerceTransactionKindV01.Sell
            or ArenaCommerceTransactionKindV01.BuyStock or ArenaCommerceTransactionKindV01.EquippedSale
            or ArenaCommerceTransactionKindV01.BeginRepair;
    }

    public static bool CanNegotiateStockPurchase(ArenaServiceInstanceStateV01 service, ArenaCommerceStockEntryV01 stock)
    {
        return service != null && stock != null && stock.Quantity > 0 && stock.Item != null
            && CanNegotiate(service.Family, ArenaCommerceTransactionKindV01.BuyStock);
    }
}
