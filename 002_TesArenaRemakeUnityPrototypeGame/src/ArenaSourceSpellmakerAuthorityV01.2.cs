/*
 * Holds fixed spellmaker constants: numeric physical values, message texts and the DONE label. It
 * builds an empty custom-spell draft and maps spellmaker result codes to those messages. The
 * messages use '\r' as a line break and end with it.
 */
using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Source-sealed DARKSIDE MAGE 51/50 spellmaker shells and fixed records.</summary>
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
    public const string SuccessMessage =
        "The spell has been inscribed\rin your spellbook.\r";
    public const string InsufficientGoldMessage =
        "You do not have enough money\rto purchase this spell\r";
    public const string CapacityMessage = "Not enough room to store spell.\r";
    public const string NameRequiredMessage = "You must name this spell!\r";
    public const string EffectRequiredMessage =
        "You must choose an effect first!\r";
    public const string DoneLabel = "DONE";

    /// <summary>The entry reset is label's ENVIRON settings, not DIMSPELL.</summary>
    public static ArenaCustomSpellSpecificationV01 CreateBlankDraft() => new()
    {
        Name = "",
        Target = ArenaSpellTargetV01.Individual,
        Element = ArenaSpellElementV01.None,
    };

    /// <summary>Names check before the 30-effect range, matching modal Button2.</summary>
    public static string PlayerVisibleStatus(string resultCode)
    {
        // Matching here is by substring, and it is checked first. A code that contains both
        // NAME_REQUIRED and EFFECT_COUNT_OUT_OF_RANGE therefore gives the name message. A null
        // resultCode throws here.
        if (resultCode.Contains(
            "NAME_REQUIRED",
            StringComparison.Ordinal))
            return NameRequiredMessage;
        // An out-of-range effect count is shown as the "choose an effect" message, whatever the
        // count was.
        if (resultCode.Contains(
            "EFFECT_COUNT_OUT_OF_RANGE",
            StringComparison.Ordinal))
            return EffectRequiredMessage;
        // The remaining codes must match exactly, and an unknown code such as "FOO" is returned
        // unchanged.
        return resultCode switch
        {
            "CUSTOM_SPELL_CREATED" => SuccessMessage,
            "INSUFFICIENT_GOLD" => InsufficientGoldMessage,
            "CUSTOM_SPELL_CAPACITY_REACHED" => CapacityMessage,
            _ => resultCode,
        };
    }
}
