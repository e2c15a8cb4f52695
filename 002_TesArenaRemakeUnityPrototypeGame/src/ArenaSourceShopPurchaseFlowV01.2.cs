/*
 * Pure functions for shop purchases that decide whether a transaction kind needs a confirmation
 * step and build the confirmation text. They also turn result codes into failure messages the
 * player sees. Prompts use '\r' as their line break, and the repair overload falls back to the
 * plain price prompt for every other kind.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Retained AUTOEXEC/MAGE shop purchase-flow exemplar. Pure and testable.</summary>
public static class ArenaSourceShopPurchaseFlowV01
{
    /// <summary>
    /// Exactly five kinds need confirmation, and any other kind returns false.
    /// </summary>
    public static bool RequiresConfirmation(ArenaCommerceTransactionKindV01 kind)
        => kind is ArenaCommerceTransactionKindV01.Shopping
            or ArenaCommerceTransactionKindV01.Infrastructure
            or ArenaCommerceTransactionKindV01.Repair
            or ArenaCommerceTransactionKindV01.Identification
            or ArenaCommerceTransactionKindV01.SpellShopping;

    /// <summary>
    /// For example, a price of 250 gives "The cost is 250 gold\rDo you accept?\r".
    /// </summary>
    public static string ConfirmationPrompt(uint price)
        => "The cost is " + price + " gold\rDo you accept?\r";

    /// <summary>Merchant shopping prompt plus the verified fixed-time service text.</summary>
    public static string ConfirmationPrompt(
        ArenaCommerceTransactionKindV01 kind,
        uint price,
        ushort durationDays)
    {
        // durationDays is ignored for every kind except Repair.
        if (kind != ArenaCommerceTransactionKindV01.Repair)
            return ConfirmationPrompt(price);

        // Only exactly 1 is singular, so 0 gives "0 days". For example, 3 days at 40 gold reads
        // "Repairs will take 3 days\rand cost 40 gold.\rDo you accept?\r".
        string days = durationDays == 1 ? "day" : "days";
        return "Repairs will take " + durationDays + " " + days + "\r"
            + "and cost " + price + " gold.\rDo you accept?\r";
    }

    /// <summary>
    /// Both the kind and an exact, case-sensitive code must match. Any other pair returns the raw
    /// code, so Repair with "INVENTORY_FULL" returns "INVENTORY_FULL". The spell gold message
    /// breaks its line with '\n', not '\r'.
    /// </summary>
    public static string PlayerVisibleFailure(
        ArenaCommerceTransactionKindV01 kind,
        string resultCode)
        => kind switch
        {
            ArenaCommerceTransactionKindV01.Shopping when resultCode == "INSUFFICIENT_GOLD"
                => "You don't have enough money.",
            ArenaCommerceTransactionKindV01.Shopping when resultCode == "INVENTORY_FULL"
                => "Your inventory is full.",
            ArenaCommerceTransactionKindV01.Infrastructure when resultCode == "INSUFFICIENT_GOLD"
                => "You don't have enough money.",
            ArenaCommerceTransactionKindV01.SpellShopping when resultCode == "INSUFFICIENT_GOLD"
                => "You do not have enough money\nto purchase this spell",
            ArenaCommerceTransactionKindV01.SpellShopping
                when resultCode == "INVENTORY_FULL"
                => "Not enough room to store spell.",
            ArenaCommerceTransactionKindV01.Repair
                when resultCode == "INSUFFICIENT_GOLD"
                => "You cannot afford the repair.",
            ArenaCommerceTransactionKindV01.Identification
                when resultCode == "INSUFFICIENT_GOLD"
                => "You do not have enough money to identify that item.",
            _ => resultCode,
        };
}
