/*
 * Turns commerce transaction kinds and string result codes into the prompts and messages shown to
 * the player. RequiresConfirmation decides whether a yes/no step comes first, and the
 * ConfirmationPrompt overloads build that text. PlayerVisibleFailure gives wording specific to a
 * kind for a few kind-and-code pairs and otherwise falls back to PlayerVisibleServiceResult, the
 * general table for service outcomes. Theft and sneaking outcomes use their own table. All methods
 * are pure string mapping and keep no state.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Source-derived interaction and player-visible outcome decisions above the
/// transactional commerce owner. This runtime maps typed results back to the
/// original prompts and messages.
/// </summary>
public static class ArenaSourceShopPurchaseFlowV01
{
    /// <summary>
    /// The equipped flag only matters for Sale: an unequipped sale, and any kind not listed, needs
    /// no confirmation.
    /// </summary>
    public static bool RequiresConfirmation(
        ArenaCommerceTransactionKindV01 kind,
        bool equipped = false)
    {
        return (kind == ArenaCommerceTransactionKindV01.Sale && equipped) ||
               kind is ArenaCommerceTransactionKindV01.Purchase or
                       ArenaCommerceTransactionKindV01.RoomPurchase or
                       ArenaCommerceTransactionKindV01.RepairCustody or
                       ArenaCommerceTransactionKindV01.IdentificationPurchase or
                       ArenaCommerceTransactionKindV01.SpellPurchase;
    }

    /// <summary>
    /// Lines are separated with "\r", as in the other prompts here.
    /// </summary>
    public static string EquippedSalePrompt(string itemName) =>
        "Your " + itemName + " is equipped.\r" +
        "Do you still want to sell it?";

    /// <summary>
    /// For example, a price of 25 gives "The cost is 25 gold\rDo you accept?\r".
    /// </summary>
    public static string ConfirmationPrompt(uint price) =>
        $"The cost is {price} gold\rDo you accept?\r";

    /// <summary>
    /// Only RepairCustody uses the duration, making "day" plural unless it is exactly 1. For
    /// example, 2 days at 40 gold gives "Repairs will take 2 days\rand cost 40 gold.\rDo you
    /// accept?\r", while 0 days reads "0 days". Every other kind ignores durationDays and uses the
    /// plain price prompt.
    /// </summary>
    public static string ConfirmationPrompt(
        ArenaCommerceTransactionKindV01 kind,
        uint price,
        ushort durationDays) =>
        kind == ArenaCommerceTransactionKindV01.RepairCustody
            ? $"Repairs will take {durationDays} day{(durationDays == 1 ? "" : "s")}\r" +
              $"and cost {price} gold.\rDo you accept?\r"
            : ConfirmationPrompt(price);

    /// <summary>
    /// The name and cure arguments are passed through unchanged to the general table when no pair
    /// specific to a kind applies.
    /// </summary>
    public static string PlayerVisibleFailure(
        ArenaCommerceTransactionKindV01 kind,
        string resultCode,
        string playerName = "",
        string itemName = "",
        byte cureMask = 0)
    {
        // Arms are tried from top to bottom. A repair that is short of gold gets "You cannot
        // afford the repair.", while a sale short of gold falls through to the general "You don't
        // have enough money.".
        return kind switch
        {
            ArenaCommerceTransactionKindV01.Purchase when resultCode == "INSUFFICIENT_GOLD" => "You don't have enough money.",
            ArenaCommerceTransactionKindV01.RoomPurchase when resultCode == "INSUFFICIENT_GOLD" => "You don't have enough money.",
            ArenaCommerceTransactionKindV01.RepairCustody when resultCode == "INSUFFICIENT_GOLD" => "You cannot afford the repair.",
            ArenaCommerceTransactionKindV01.IdentificationPurchase when resultCode == "INSUFFICIENT_GOLD" => "You do not have enough money to identify that item.",
            ArenaCommerceTransactionKindV01.SpellPurchase when resultCode == "INSUFFICIENT_GOLD" => "You do not have enough money\nto purchase this spell",
            ArenaCommerceTransactionKindV01.Purchase when resultCode == "INVENTORY_FULL" => "Your inventory is full.",
            ArenaCommerceTransactionKindV01.SpellPurchase when resultCode == "INVENTORY_FULL" => "Not enough room to store spell.",
            _ => PlayerVisibleServiceResult(resultCode, playerName, itemName, cureMask),
        };
    }

    /// <summary>
    /// Unknown codes give a generic failure line, and every STALE_ code shares one retry message.
    /// Empty player or item names choose the wording without a name. Only the exact masks 0x01,
    /// 0x02 and 0x04 give a specific cure line, so a combined mask such as 0x03 gives "You have
    /// been cured.". Both spell success codes share one message.
    /// </summary>
    public static string PlayerVisibleServiceResult(
        string resultCode,
        string playerName = "",
        string itemName = "",
        byte cureMask = 0) =>
        resultCode switch
        {
            "PURCHASE_COMMITTED" => "You purchase the item.",
            "SALE_COMMITTED" => "You sell the item.",
            "REPAIR_CUSTODY_COMMITTED" => "Your item has been left for repair.",
            "REPAIR_RETRIEVED" => "You collect your repaired item.",
            "ROOM_PURCHASE_COMMITTED" => "You rent a room.",
            "DRINK_PURCHASE_COMMITTED" => itemName.Length != 0
                ? "You finish the " + itemName + ", thankful for a safe haven..."
                : "Drink purchased.",
            "TEMPLE_HEAL_COMMITTED" => playerName.Length != 0
                ? playerName + ", thou art healed..."
                : "Your wounds have been healed.",
            "TEMPLE_CURE_COMMITTED" => cureMask == 0x01
                ? "Curing Diseased..."
                : cureMask == 0x02
                    ? "Curing Poisoned..."
                    : cureMask == 0x04
                        ? "Curing Cursed..."
                        : "You have been cured.",
            "TEMPLE_BLESS_DONATION_COMMITTED_NO_INCREMENT" => "Your donation is accepted.",
            "TEMPLE_BLESS_COMMITTED" => "Receive our blessings...",
            "ITEM_IDENTIFIED" => "The item is now identified in your inventory.",
            "SPELL_PURCHASE_COMMITTED" or "CUSTOM_SPELL_CREATED" => "The spell has been inscribed\rin your spellbook.\r",
            "INSUFFICIENT_GOLD" => "You don't have enough money.",
            "INVENTORY_FULL" => "Your inventory is full.",
            "GOLD_LIMIT_EXCEEDED" => "You cannot carry any more gold.",
            "CANCELLED" => "Cancelled.",
            "EQUIPPED_ITEM_NOT_SELLABLE" => "Confirm before selling an equipped item.",
            "PROTECTED_ITEM_NOT_SELLABLE" => "That item cannot be sold.",
            "EQUIPPED_ITEM_NOT_REPAIRABLE" => "Unequip that item before leaving it for repair.",
            "ITEM_NOT_REPAIRABLE" => "That item cannot be repaired.",
            "ITEM_ALREADY_FULLY_REPAIRED" => itemName.Length != 0
                ? $"Your {itemName} does not need any repairing."
                : "That item does not need repair.",
            "REPAIR_CUSTODY_FULL" => "No more items can be accepted for repair.",
            "REPAIR_JOB_NOT_FOUND" => "That repair could not be found.",
            "REPAIR_NOT_READY" => "Your item is not ready yet.",
            "HEALTH_ALREADY_FULL" => playerName.Length != 0
                ? playerName + " is in perfect condition..."
                : "You do not need healing.",
            "NO_CURABLE_STATUS_SELECTED" => "There is no selected ailment to cure.",
            "BLESS_DONATION_BELOW_MINIMUM" => "That donation is too small for a blessing.",
            "ITEM_NOT_UNIDENTIFIED" => "You already know what that is!",
            "SPELL_ALREADY_KNOWN" => "You already know that spell.",
            "CLASS_CANNOT_LEARN_SPELLS" => "Your class cannot learn spells.",
            "CLASS_CANNOT_CREATE_SPELLS" => "Your class cannot create spells.",
            "CUSTOM_SPELL_CAPACITY_REACHED" => "Not enough room to store spell.",
            "ITEM_OR_QUANTITY_NOT_FOUND" => "That item is no longer available.",
            "STALE_PLAYER_STATE" or "STALE_SERVICE_STATE" or "STALE_OR_MISSING_STOCK" or
                "STALE_QUOTE" or "STALE_SALE_QUOTE" or "STALE_REPAIR_QUOTE" or
                "STALE_ROOM_QUOTE" or "STALE_DRINK_QUOTE" or "STALE_HEAL_QUOTE" or
                "STALE_CURE_QUOTE" or "STALE_IDENTIFY_QUOTE" or "STALE_SPELL_QUOTE" or
                "STALE_SPELLMAKER_QUOTE" => "The offer has changed. Please select it again.",
            _ => "That service could not be completed."
        };

    /// <summary>
    /// Unknown codes give "You cannot do that here.". Failing unnoticed gives the same line for
    /// shops and inns. A non-empty itemName only changes the two success messages, and for the inn
    /// it stands for the room.
    /// </summary>
    public static string PlayerVisibleTheftResult(
        string resultCode,
        string itemName = "") =>
        resultCode switch
        {
            "SHOP_THEFT_SUCCESS" => itemName.Length != 0
                ? "You successfully stole a " + itemName + "."
                : "You steal the item.",
            "SHOP_THEFT_FAILED_UNNOTICED" => "You are unsuccessful...",
            "SHOP_THEFT_FAILED_NOTICED" => "You are caught trying to steal!",
            "INN_ROOM_SNEAK_SUCCESS" => itemName.Length != 0
                ? "You successfully got into a room...\rThe " + itemName + " is yours for the next 24 hours."
                : "You sneak into the room.",
            "INN_ROOM_SNEAK_FAILED_UNNOTICED" => "You are unsuccessful...",
            "INN_ROOM_SNEAK_FAILED_NOTICED" => "You are caught trying to sneak in!",
            "INVENTORY_FULL" => "Your inventory is full.",
            "SHOP_STOCK_NOT_STEALABLE" => "That item cannot be stolen.",
            "INN_ROOM_SNEAK_NOT_AVAILABLE" or "INN_ROOM_INDEX_INVALID" => "That room is not available.",
            "STALE_SERVICE_OR_PLAYER_STATE" or "STALE_INN_OR_PLAYER_STATE" => "The situation has changed. Please try again.",
            _ => "You cannot do that here."
        };
}
