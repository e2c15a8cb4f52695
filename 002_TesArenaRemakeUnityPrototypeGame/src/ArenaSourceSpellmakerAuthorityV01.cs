/*
 * Supports the spellmaker screen used to create custom spells. It provides a fixed set of message
 * and label strings, an empty draft to start editing from, and a mapping from result codes to the
 * message shown to the player. Codes it does not handle itself go to the shared shop service
 * table.
 */
using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Physical SpellmakerWindow providers for the MAGES.txt custom-spell path.
/// </summary>
public static class ArenaSourceSpellmakerAuthorityV01
{
    public const int EntryPhysical = 180557;
    public const int ModalRunnerPhysical = 162212;
    public const int ResetDraftPhysical = 164794;
    public const int DoneCallbackPhysical = 165143;
    public const int SuccessMessagePhysical = 332830;
    public const int InsufficientGoldMessagePhysical = 332879;
    public const int CapacityMessagePhysical = 332938;
    public const int NameRequiredMessagePhysical = 332971;
    public const int EffectRequiredMessagePhysical = 332998;
    /// <summary>
    /// This matches the shared shop table's text for CUSTOM_SPELL_CREATED, so both paths show the
    /// same success line.
    /// </summary>
    public const string SuccessMessage =
        "The spell has been inscribed\rin your spellbook.\r";
    public const string InsufficientGoldMessage =
        "You do not have enough money\rto purchase this spell\r";
    public const string CapacityMessage =
        "Not enough room to store spell.\r";
    public const string NameRequiredMessage =
        "You must name this spell!\r";
    public const string EffectRequiredMessage =
        "You must choose an effect first!\r";
    public const string DoneLabel = "DONE";

    /// <summary>
    /// A new draft has an empty name, targets Self and uses the Air element; other members keep
    /// their type's defaults.
    /// </summary>
    public static ArenaCustomSpellSpecificationV01 CreateBlankDraft() =>
        new()
        {
            Name = "",
            Target = ArenaSpellTargetV01.Self,
            Element = ArenaSpellElementV01.Air,
        };

    /// <summary>
    /// The substring checks run before the exact switch, so any code containing NAME_REQUIRED shows
    /// the naming message, and that check wins if a code holds both substrings. Two capacity codes
    /// share one message. Fallback calls pass no names, so they get the generic wording.
    /// </summary>
    public static string PlayerVisibleStatus(string resultCode) =>
        resultCode.Contains("NAME_REQUIRED", StringComparison.Ordinal)
            ? NameRequiredMessage
            : resultCode.Contains("EFFECT_COUNT_OUT_OF_RANGE", StringComparison.Ordinal)
                ? EffectRequiredMessage
                : resultCode switch
                {
                    "CUSTOM_SPELL_CREATED" => SuccessMessage,
                    "INSUFFICIENT_GOLD" => InsufficientGoldMessage,
                    "CUSTOM_SPELL_CAPACITY_REACHED" or "CUSTOM_SPELL_CAPACITY_EXCEEDED" => CapacityMessage,
                    _ => ArenaSourceShopPurchaseFlowV01.PlayerVisibleServiceResult(resultCode),
                };
}
