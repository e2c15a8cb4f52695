/*
 * Names each kind of item or gold change an inventory transaction can carry, as distinct int
 * values.
 */
namespace TesArenaRemake.Foundation.ItemRuntime;

public enum ArenaItemTransactionKindV01
{
    Add,
    Remove,
    PickupWorldItem,
    TransferFromContainer,
    TransferToContainer,
    Drop,
    SplitQuantity,
    MergeQuantity,
    UseConsumable,
    Equip,
    Unequip,
    Destroy,
    /// <summary>
    /// GainGold (12) and AddGold (16), and SpendGold (13) and RemoveGold (17), are separate kinds,
    /// so code that dispatches on kind sees them apart.
    /// </summary>
    GainGold,
    SpendGold,
    ModifyCondition,
    ModifyCharges,
    AddGold,
    RemoveGold,
    Consume,
    UpdateCondition,
    SetEquipmentCondition,
    ConsumeSingleUseItem,
    ConsumeMagicItem,
    ConditionDamageCommit,
    CommerceGoldDebit,
    CommerceGoldCredit,
    ChargeAbility,
}
