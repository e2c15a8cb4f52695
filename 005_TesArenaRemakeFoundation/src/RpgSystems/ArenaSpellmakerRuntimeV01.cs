using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// The spellmaker's registry lookups and the character's custom spell list. Custom spells are
/// addressed by id 0x80 | index into ArenaGlobalRpgStateV01.CustomSpellRecordsBase64; original
/// spells by their registry id, which must be in the spellbook.
/// A custom spell is stored as one 85-byte record (SpellRecordSize; the original SPELLS file holds
/// 32 of them):
///   0-35   the six parameters P0-P5 of each of the three slots, unsigned 16-bit little-endian,
///          slot by slot
///   36     target kind      37 element      38 behaviour flags low      39 behaviour flags high
///   40-42  effect id of each slot (0xFF: slot unused)
///   43-45  subtype of each slot             46-48 auxiliary selector of each slot
///   49-50  stored point cost, unsigned 16-bit little-endian
///   51-84  the name, ASCII, padded with NUL bytes (at most 33 characters)
/// </summary>
public static class ArenaSpellmakerRuntimeV01
{
    public const byte CustomSpellIdFlag = 0x80;
    public const int MaximumEffectCount = 3;
    public const int NameOffset = 51;
    public const int NameLength = ArenaGlobalRpgAuthorityV01.SpellRecordSize - NameOffset;
    private const byte UnusedEffectId = 0xFF;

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
    /// The parameter rules of a formula. The repository holds no per-formula table, so every
    /// formula offers the six parameters P0 to P5 and the ordered pairs P0 ≤ P1 (minimum, maximum)
    /// and P2 ≤ P3 (bonus minimum, bonus maximum) the spellmaker's labels name. A numeric formula
    /// id is kept as the profile's id; a blank one throws.
    /// </summary>
    public static ArenaSpellmakerFormulaProfileV01 FormulaProfile(string formulaId)
    {
        if (string.IsNullOrWhiteSpace(formulaId)) throw new InvalidDataException("SPELLMAKER_FORMULA_ID_MISSING");
        byte id = byte.TryParse(formulaId.Trim(), out byte parsed) ? parsed : (byte)0;
        // Plain choice: each parameter runs 0 to 100 in steps of 1; no formula offers behaviour flags.
        var rules = Enumerable.Range(0, 6).Select(index => new ArenaSpellmakerParameterRuleV01(index, 0, 100, 1)).ToArray();
        return new ArenaSpellmakerFormulaProfileV01(id, rules, EnforceP0AtMostP1: true, EnforceP2AtMostP3: true);
    }

    /// <summary>
    /// A new slot for the effect at the given slot number: the requested subtype (by default the
    /// effect's lowest subtype id) with every parameter at its rule's minimum. An effect without
    /// subtypes cannot be chosen and throws.
    /// </summary>
    public static ArenaSpellEffectSlotV01 CreateDefaultEffectSlot(
        ArenaGlobalRpgRegistryV01 registry,
        int slot,
        int effectId,
        byte? subtype = null)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (slot is < 0 or >= MaximumEffectCount) throw new ArgumentOutOfRangeException(nameof(slot));
        ArenaEffectDefinitionV01 effect = registry.Effect(effectId);
        if (effect.Subtypes.Count == 0) throw new InvalidDataException("SPELLMAKER_EFFECT_NOT_SELECTABLE:" + effectId);
        byte chosen = subtype ?? effect.Subtypes.Min(value => value.OriginalId);
        ArenaSpellmakerSubtypeDefinitionV01 definition = Subtype(registry, effectId, chosen);
        var values = new ushort[6];
        foreach (var rule in FormulaProfile(definition.FormulaId).Parameters)
            values[rule.ParameterIndex] = checked((ushort)rule.Minimum);
        return new ArenaSpellEffectSlotV01(slot, effect.OriginalId, chosen, 0,
            values[0], values[1], values[2], values[3], values[4], values[5]);
    }

    /// <summary>
    /// The form of a specification that is serialised and quoted: the name trimmed (required, at
    /// most 33 characters), one to three effects of known subtypes that are pairwise compatible,
    /// slots numbered by position, parameters clamped into their rules and ordered pairs, flags cut
    /// to what the effects' formulas offer, the element kept only when an effect asks for one, and
    /// the stored point cost computed. The class must be able to cast spells.
    /// </summary>
    public static ArenaCustomSpellSpecificationV01 CreateCanonicalCustomSpell(
        ArenaGlobalRpgRegistryV01 registry,
        int classId,
        ArenaCustomSpellSpecificationV01 specification)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (specification == null) throw new ArgumentNullException(nameof(specification));
        if (!registry.Class(classId).SpellCapable) throw new InvalidOperationException("CUSTOM_SPELL_CLASS_CANNOT_CAST");
        string name = (specification.Name ?? "").Trim();
        if (name.Length == 0) throw new InvalidDataException("CUSTOM_SPELL_NAME_REQUIRED");
        if (name.Length > NameLength - 1 || name.Any(value => value is < ' ' or > '~'))
            throw new InvalidDataException("CUSTOM_SPELL_NAME_INVALID");
        var effects = specification.Effects ?? new List<ArenaSpellEffectSlotV01>();
        if (effects.Count is < 1 or > MaximumEffectCount) throw new InvalidDataException("CUSTOM_SPELL_EFFECT_COUNT_OUT_OF_RANGE");
        if (effects.Select(value => value.EffectId).Distinct().Count() != effects.Count)
            throw new InvalidDataException("CUSTOM_SPELL_EFFECT_DUPLICATE");
        foreach (var first in effects)
        {
            foreach (var second in effects.Where(value => value.EffectId != first.EffectId))
            {
                if (!registry.EffectCompatibility.TryGetValue(first.EffectId, out var compatible) || !compatible.Contains(second.EffectId))
                    throw new InvalidDataException("CUSTOM_SPELL_EFFECTS_INCOMPATIBLE:" + first.EffectId + ":" + second.EffectId);
            }
        }

        var canonical = new List<ArenaSpellEffectSlotV01>();
        byte lowMask = 0, highMask = 0;
        bool elementRequired = false;
        for (int index = 0; index < effects.Count; index++)
        {
            var slot = effects[index];
            ArenaSpellmakerSubtypeDefinitionV01 subtype = Subtype(registry, slot.EffectId, slot.Subtype);
            ArenaSpellmakerFormulaProfileV01 profile = FormulaProfile(subtype.FormulaId);
            elementRequired |= registry.Effect(slot.EffectId).ElementSelectorRequired;
            lowMask |= profile.BehaviorFlagsLowMask;
            highMask |= profile.BehaviorFlagsHighMask;
            ushort[] values = { slot.P0, slot.P1, slot.P2, slot.P3, slot.P4, slot.P5 };
            var clamped = new ushort[6];
            foreach (var rule in profile.Parameters)
                clamped[rule.ParameterIndex] = checked((ushort)Math.Clamp(values[rule.ParameterIndex], rule.Minimum, rule.Maximum));
            if (profile.EnforceP0AtMostP1 && clamped[0] > clamped[1]) clamped[1] = clamped[0];
            if (profile.EnforceP2AtMostP3 && clamped[2] > clamped[3]) clamped[3] = clamped[2];
            canonical.Add(new ArenaSpellEffectSlotV01(index, slot.EffectId, slot.Subtype, slot.AuxiliarySelector & 0xFF,
                clamped[0], clamped[1], clamped[2], clamped[3], clamped[4], clamped[5]));
        }

        var result = new ArenaCustomSpellSpecificationV01
        {
            Name = name,
            Target = specification.Target,
            Element = elementRequired ? specification.Element : ArenaSpellElementV01.NotApplicable,
            BehaviorFlagsLow = (byte)(specification.BehaviorFlagsLow & lowMask),
            BehaviorFlagsHigh = (byte)(specification.BehaviorFlagsHigh & highMask),
            Effects = canonical
        };
        result.StoredPointCost = StoredPointCost(result);
        return result;
    }

    /// <summary>
    /// The stored point cost of a specification. The repository holds no cost formula; the plain
    /// rule used is the sum of every effect's six parameters, at least 1 and at most 65535.
    /// </summary>
    public static int StoredPointCost(ArenaCustomSpellSpecificationV01 specification)
    {
        if (specification == null) throw new ArgumentNullException(nameof(specification));
        long total = specification.Effects.Sum(value => (long)value.P0 + value.P1 + value.P2 + value.P3 + value.P4 + value.P5);
        return (int)Math.Clamp(total, 1, ushort.MaxValue);
    }

    /// <summary>The magicka one cast of the spell costs the caster at the given stored level.</summary>
    public static int CalculateCustomSpellMagickaCost(ArenaCustomSpellSpecificationV01 specification, int storedLevel)
    {
        if (specification == null) throw new ArgumentNullException(nameof(specification));
        return ArenaGlobalRpgMathV01.CastingCost(specification.StoredPointCost, storedLevel);
    }

    /// <summary>
    /// The gold the Mages Guild asks for the spell, derived from its stored point cost alone: the
    /// Mages Guild spell base price (town service rules).
    /// </summary>
    public static uint CalculateCustomSpellServiceCost(ArenaCustomSpellSpecificationV01 specification)
    {
        if (specification == null) throw new ArgumentNullException(nameof(specification));
        if (specification.StoredPointCost < 0) throw new InvalidDataException("CUSTOM_SPELL_COST_INVALID");
        return TownServices.ArenaTownServiceAuthorityV01.ComputeMagesGuildSpellBasePrice(checked((ushort)specification.StoredPointCost));
    }

    /// <summary>
    /// Writes the specification as one 85-byte record (layout above). Every effect must exist in
    /// the registry with its subtype; more than three effects, a name that does not fit, or values
    /// outside a byte or 16 bits throw.
    /// </summary>
    public static byte[] SerializeCustomSpell(ArenaGlobalRpgRegistryV01 registry, ArenaCustomSpellSpecificationV01 specification)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (specification == null) throw new ArgumentNullException(nameof(specification));
        var effects = specification.Effects ?? new List<ArenaSpellEffectSlotV01>();
        if (effects.Count > MaximumEffectCount) throw new InvalidDataException("CUSTOM_SPELL_EFFECT_COUNT_OUT_OF_RANGE");
        string name = specification.Name ?? "";
        if (name.Length > NameLength - 1 || name.Any(value => value > '~'))
            throw new InvalidDataException("CUSTOM_SPELL_NAME_INVALID");
        var record = new byte[ArenaGlobalRpgAuthorityV01.SpellRecordSize];
        for (int slot = 0; slot < MaximumEffectCount; slot++)
        {
            record[40 + slot] = UnusedEffectId;
            if (slot >= effects.Count) continue;
            var effect = effects[slot];
            Subtype(registry, effect.EffectId, effect.Subtype);
            ushort[] values = { effect.P0, effect.P1, effect.P2, effect.P3, effect.P4, effect.P5 };
            for (int parameter = 0; parameter < 6; parameter++)
                BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(slot * 12 + parameter * 2, 2), values[parameter]);
            record[40 + slot] = effect.EffectId;
            record[43 + slot] = effect.Subtype;
            record[46 + slot] = checked((byte)effect.AuxiliarySelector);
        }
        record[36] = (byte)specification.Target;
        record[37] = (byte)specification.Element;
        record[38] = specification.BehaviorFlagsLow;
        record[39] = specification.BehaviorFlagsHigh;
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(49, 2), checked((ushort)specification.StoredPointCost));
        Encoding.ASCII.GetBytes(name, record.AsSpan(NameOffset, NameLength));
        return record;
    }

    /// <summary>
    /// Reads one 85-byte record back. A record of another length, without a name terminator, or
    /// with an effect or subtype the registry does not know throws.
    /// </summary>
    public static ArenaCustomSpellSpecificationV01 DeserializeCustomSpell(ArenaGlobalRpgRegistryV01 registry, byte[] record)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (record == null) throw new ArgumentNullException(nameof(record));
        if (record.Length != ArenaGlobalRpgAuthorityV01.SpellRecordSize) throw new InvalidDataException("CUSTOM_SPELL_RECORD_SIZE_INVALID");
        var nameBytes = record.AsSpan(NameOffset, NameLength);
        int terminator = nameBytes.IndexOf((byte)0);
        if (terminator < 0) throw new InvalidDataException("CUSTOM_SPELL_NAME_INVALID");
        var effects = new List<ArenaSpellEffectSlotV01>();
        for (int slot = 0; slot < MaximumEffectCount; slot++)
        {
            byte effectId = record[40 + slot];
            if (effectId == UnusedEffectId) continue;
            Subtype(registry, effectId, record[43 + slot]);
            var values = new ushort[6];
            for (int parameter = 0; parameter < 6; parameter++)
                values[parameter] = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(slot * 12 + parameter * 2, 2));
            effects.Add(new ArenaSpellEffectSlotV01(effects.Count, effectId, record[43 + slot], record[46 + slot],
                values[0], values[1], values[2], values[3], values[4], values[5]));
        }
        return new ArenaCustomSpellSpecificationV01
        {
            Name = Encoding.ASCII.GetString(nameBytes[..terminator]),
            Target = (ArenaSpellTargetV01)record[36],
            Element = (ArenaSpellElementV01)record[37],
            BehaviorFlagsLow = record[38],
            BehaviorFlagsHigh = record[39],
            StoredPointCost = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(49, 2)),
            Effects = effects
        };
    }

    /// <summary>
    /// The spells the character can cast: the spellbook's original spells in spellbook order, then
    /// the custom spells in record order with ids 0x80, 0x81 and so on.
    /// </summary>
    public static IReadOnlyList<ArenaSpellDefinitionV01> KnownSpells(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        var spells = new List<ArenaSpellDefinitionV01>();
        foreach (byte id in state.Spellbook)
            spells.Add(registry.Spell(id));
        for (int index = 0; index < state.CustomSpellRecordsBase64.Count; index++)
            spells.Add(CustomSpell(registry, state, index));
        return spells;
    }

    /// <summary>
    /// The known spell with the given id; a spell the character does not know throws
    /// InvalidOperationException.
    /// </summary>
    public static ArenaSpellDefinitionV01 ResolveKnownSpell(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state, byte spellId)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        if ((spellId & CustomSpellIdFlag) != 0)
        {
            int index = spellId & 0x7f;
            if (index >= state.CustomSpellRecordsBase64.Count) throw new InvalidOperationException("SPELL_NOT_KNOWN:" + spellId);
            return CustomSpell(registry, state, index);
        }
        if (!state.Spellbook.Contains(spellId)) throw new InvalidOperationException("SPELL_NOT_KNOWN:" + spellId);
        return registry.Spell(spellId);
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

    private static ArenaSpellDefinitionV01 CustomSpell(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 state, int index)
    {
        byte[] record;
        try
        {
            record = Convert.FromBase64String(state.CustomSpellRecordsBase64[index] ?? "");
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("CUSTOM_SPELL_RECORD_BASE64_INVALID:" + index, exception);
        }
        var specification = DeserializeCustomSpell(registry, record);
        return new ArenaSpellDefinitionV01
        {
            OriginalId = (byte)(CustomSpellIdFlag | index),
            OriginalName = specification.Name,
            Target = specification.Target,
            Element = specification.Element,
            StoredPointCost = specification.StoredPointCost,
            BehaviorFlagsLow = specification.BehaviorFlagsLow,
            BehaviorFlagsHigh = specification.BehaviorFlagsHigh,
            Effects = specification.Effects
        };
    }
}
