/*
 * Holds the fixed titles, choice labels and integer constants for the equipment store, mages guild
 * and inn menus and for the counter-offer prompt of the negotiation footer. Nothing here is
 * computed; callers read the values directly.
 */
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Exact VocabHelper vocabulary for the later service menus and negotiation
/// footer.
/// </summary>
public static class ArenaSourceServiceMenuAuthorityV01
{
    public const int MagesGuildMenuPhysical = 338094;
    public const int MagesGuildPickItemPhysical = 338381;
    public const int InnMenuPhysical = 339004;
    public const int InnRoomNamesPhysical = 320146;
    public const int EquipmentMenuPhysical = 345204;
    public const int EquipmentBuyMenuPhysical = 345301;
    public const int CounterOfferPromptPhysical = 335818;
    /// <summary>
    /// The double spaces inside the titles are part of the text, and any string compared against
    /// them must contain them too.
    /// </summary>
    public const string MenuTitle = "MENU  OPTIONS";
    public const string BuyTitle = "BUY  OPTIONS";
    public const string PickItemTitle = "PICK  ITEM";
    public const string CounterOfferPrompt = "Enter counter offer :";
    public static readonly IReadOnlyList<string> EquipmentRootChoices =
        ["Buy", "Sell", "Repair", "Steal", "Exit"];
    public static readonly IReadOnlyList<string> EquipmentBuyChoices =
        ["Weapon", "Armor", "Exit"];
    public static readonly IReadOnlyList<string> MagesGuildRootChoices =
        ["Buy", "Detect Magic", "Spellmaker", "Steal", "Exit"];
    public static readonly IReadOnlyList<string> MagesGuildBuyChoices =
        ["Potions", "Magic items", "Spells", "Exit"];
    public static readonly IReadOnlyList<string> InnRootChoices =
        ["Buy Drinks", "Get a Room", "Sneak into a Room", "Rumors", "Exit"];
    /// <summary>
    /// When the player already occupies a room, this shorter inn list leaves out both room options.
    /// </summary>
    public static readonly IReadOnlyList<string> InnOccupiedRootChoices =
        ["Buy Drinks", "Rumors", "Exit"];
    /// <summary>
    /// Five room names, from Single up to Emperor's Suite.
    /// </summary>
    public static readonly IReadOnlyList<string> InnRoomNames =
        ["Single", "Double", "Suite", "King's Suite", "Emperor's Suite"];
    /// <summary>
    /// Negotiation choices are written in upper case, unlike the menu choice labels above.
    /// </summary>
    public static readonly IReadOnlyList<string> NegotiationChoices =
        ["ACCEPT", "COUNTER", "REJECT"];
}
