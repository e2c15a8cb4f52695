/*
 * Holds fixed constants for the service menus: numeric physical values, title and prompt texts,
 * and the choice lists for the equipment, mages guild and negotiation menus.
 */
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>DARKPAL CHOICE/COUNTER shells and the sold EQUIP/BOW root/category list.</summary>
public static class ArenaSourceServiceMenuAuthorityV01
{
    public const int MagesGuildMenuPhysical = 338094;
    public const int MagesGuildPickItemPhysical = 338381;
    public const int EquipmentMenuPhysical = 345204;
    public const int EquipmentBuyMenuPhysical = 345301;
    public const int CounterOfferPromptPhysical = 335818;
    /// <summary>
    /// The titles keep two spaces between their words, so code that compares against them must
    /// match exactly.
    /// </summary>
    public const string MenuTitle = "MENU  OPTIONS";
    public const string BuyTitle = "BUY  OPTIONS";
    public const string PickItemTitle = "PICK  ITEM";
    public const string CounterOfferPrompt = "Enter counter offer :";
    /// <summary>
    /// Each root and buy list ends with "Exit", but NegotiationChoices has no exit entry.
    /// </summary>
    public static readonly IReadOnlyList<string> EquipmentRootChoices =
    [
        "Buy", "Sell", "Repair", "Steal", "Exit",
    ];
    public static readonly IReadOnlyList<string> EquipmentBuyChoices =
        ["Weapon", "Armor", "Exit"];
    public static readonly IReadOnlyList<string> MagesGuildRootChoices =
    [
        "Buy", "Detect Magic", "Spellmaker", "Steal", "Exit",
    ];
    public static readonly IReadOnlyList<string> MagesGuildBuyChoices =
        ["Potions", "Magic items", "Spells", "Exit"];
    /// <summary>
    /// All three entries are upper-case, unlike the mixed-case menu lists above.
    /// </summary>
    public static readonly IReadOnlyList<string> NegotiationChoices =
        ["ACCEPT", "COUNTER", "REJECT"];
}
