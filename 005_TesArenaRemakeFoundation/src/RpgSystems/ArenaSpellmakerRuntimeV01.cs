using System;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The spellmaker's registry lookups and the character's custom spell list. Custom spells are
/// addressed by id 0x80 | index into ArenaGlobalRpgStateV01.CustomSpellRecordsBase64.
/// </summary>
public static class ArenaSpellmakerRuntimeV01
{
    public const byte CustomSpellIdFlag = 0x80;

    /// <summary>The subtype of an effect by its original subtype id; an unknown subtype throws.</summary>
    public static ArenaSpellmakerSubtypeDefinitionV01 Subtype(
        ArenaGlobalRpgRegistryV01 registry,
        int effectId,
        byte subtype)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        ArenaEffectDefinitionV01 effect = registry.Effect(effectId);
        return effect.Subtypes.FirstOrDefault(value => value.OriginalId == subtype)
            ?? throw new InvalidDataException("SPELLMAKER_SUBTYPE_UNKNOWN:" + effectId + ":" + subtype);
    }

    /// <summary>
    /// Removes the custom spell with the given id. Later custom spells move down one index, so
    /// their ids shift with them. An id without the custom flag or past the list throws.
    /// </summary>
    public static void DeleteCustomSpell(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state, byte spellId)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        int index = spellId & 0x7f;
        if ((spellId & CustomSpellIdFlag) == 0 || index >= state.CustomSpellRecordsBase64.Count)
            throw new InvalidOperationException("CUSTOM_SPELL_NOT_FOUND:" + spellId);
        state.CustomSpellRecordsBase64.RemoveAt(index);
    }
}
