using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The user's changes to the default bindings: overrides set one (profile, intent, slot) to a
/// binding, clears empty one. The live bindings of a profile are its defaults
/// (ArenaInputIntentRuntimeV01.DefaultBindings) with the clears, then the overrides, applied.
/// Default bindings fill the slots of their intent in order: mouse bindings go to the Mouse slot,
/// the others to Primary, then Secondary.
/// </summary>
public sealed class ArenaRebindingSchemaV01
{
    public const string CurrentSchemaId = "ARENA_REBINDING_SCHEMA_V01";

    public string SchemaId { get; set; } = CurrentSchemaId;
    public List<ArenaControlBindingOverrideV01> Overrides { get; set; } = new();
    public List<ArenaControlBindingClearV01> ClearedBindings { get; set; } = new();

    /// <summary>
    /// Throws InvalidDataException for another schema id, a blank override, an override the
    /// profile does not allow, or two entries for the same profile, intent and slot.
    /// </summary>
    public void Validate()
    {
        if (SchemaId != CurrentSchemaId) throw new InvalidDataException("Rebinding schema is incompatible.");
        if (Overrides is null || ClearedBindings is null) throw new InvalidDataException("Rebinding lists are missing.");
        var keys = new HashSet<(ArenaControlProfileV01, ArenaInputIntentV01, ArenaInputBindingSlotV01)>();
        foreach (var value in Overrides)
        {
            if (value is null || string.IsNullOrWhiteSpace(value.Binding)) throw new InvalidDataException("Rebinding override is blank.");
            if (!ArenaInputIntentRuntimeV01.BindingAllowedForProfile(value.Profile, value.Binding))
                throw new InvalidDataException("Rebinding override is not allowed for its profile: " + value.Binding);
            if (!keys.Add((value.Profile, value.Intent, value.Slot))) throw new InvalidDataException("Rebinding slot is listed twice.");
        }
        foreach (var value in ClearedBindings)
        {
            if (value is null || !keys.Add((value.Profile, value.Intent, value.Slot))) throw new InvalidDataException("Rebinding slot is listed twice.");
        }
    }

    /// <summary>
    /// Live bindings of one intent, keyed by slot.
    /// </summary>
    public IReadOnlyDictionary<ArenaInputBindingSlotV01, string> BindingsFor(
        ArenaControlProfileV01 profile,
        ArenaInputIntentV01 intent)
        => ResolveSlots(profile)
            .Where(value => value.Key.Intent == intent)
            .ToDictionary(value => value.Key.Slot, value => value.Value);

    /// <summary>
    /// Live bindings of the profile, keyed by binding text (case-insensitive).
    /// </summary>
    public IReadOnlyDictionary<string, ArenaInputIntentV01> Resolve(ArenaControlProfileV01 profile)
    {
        var result = new Dictionary<string, ArenaInputIntentV01>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in ResolveSlots(profile)) result[value.Value] = value.Key.Intent;
        return result;
    }

    public IReadOnlyList<ArenaResolvedInputBindingV01> ResolveBindings(ArenaControlProfileV01 profile)
        => ResolveSlots(profile)
            .Select(value => new ArenaResolvedInputBindingV01(value.Key.Intent, value.Key.Slot, value.Value))
            .ToArray();

    /// <summary>
    /// Sets the slot to the binding. A binding already used by another slot of the profile is a
    /// conflict: Cancel refuses (false), Replace empties the other slot, Swap gives the other slot
    /// this slot's previous binding. A binding the profile does not allow is refused.
    /// </summary>
    public bool Rebind(
        ArenaControlProfileV01 profile,
        ArenaInputIntentV01 intent,
        ArenaInputBindingSlotV01 slot,
        string binding,
        ArenaBindingConflictDispositionV01 disposition,
        out string reason)
    {
        if (string.IsNullOrWhiteSpace(binding))
        {
            reason = "BINDING_EMPTY";
            return false;
        }
        binding = binding.Trim();
        if (!ArenaInputIntentRuntimeV01.BindingAllowedForProfile(profile, binding))
        {
            reason = "BINDING_NOT_ALLOWED_FOR_PROFILE";
            return false;
        }

        var slots = ResolveSlots(profile);
        slots.TryGetValue((intent, slot), out string previous);
        var conflict = slots.FirstOrDefault(value =>
            !(value.Key.Intent == intent && value.Key.Slot == slot) &&
            string.Equals(value.Value, binding, StringComparison.OrdinalIgnoreCase));
        if (conflict.Value != null)
        {
            if (disposition == ArenaBindingConflictDispositionV01.Cancel)
            {
                reason = "CONFLICT:" + conflict.Key.Intent + ":" + conflict.Key.Slot;
                return false;
            }
            if (disposition == ArenaBindingConflictDispositionV01.Swap && !string.IsNullOrWhiteSpace(previous))
                SetOverride(profile, conflict.Key.Intent, conflict.Key.Slot, previous);
            else
                Clear(profile, conflict.Key.Intent, conflict.Key.Slot);
            SetOverride(profile, intent, slot, binding);
            reason = (disposition == ArenaBindingConflictDispositionV01.Swap ? "SWAPPED:" : "REPLACED:") + conflict.Key.Intent + ":" + conflict.Key.Slot;
            return true;
        }

        SetOverride(profile, intent, slot, binding);
        reason = "BOUND";
        return true;
    }

    /// <summary>
    /// Empties the slot, whether its binding is a default or an override.
    /// </summary>
    public void Clear(ArenaControlProfileV01 profile, ArenaInputIntentV01 intent, ArenaInputBindingSlotV01 slot)
    {
        Overrides.RemoveAll(value => value.Profile == profile && value.Intent == intent && value.Slot == slot);
        if (!ClearedBindings.Any(value => value.Profile == profile && value.Intent == intent && value.Slot == slot))
            ClearedBindings.Add(new ArenaControlBindingClearV01 { Profile = profile, Intent = intent, Slot = slot });
    }

    /// <summary>
    /// Drops every change for the intent, so its defaults apply again.
    /// </summary>
    public void Reset(ArenaControlProfileV01 profile, ArenaInputIntentV01 intent)
    {
        Overrides.RemoveAll(value => value.Profile == profile && value.Intent == intent);
        ClearedBindings.RemoveAll(value => value.Profile == profile && value.Intent == intent);
    }

    /// <summary>
    /// Drops every change for the profile.
    /// </summary>
    public void Reset(ArenaControlProfileV01 profile)
    {
        Overrides.RemoveAll(value => value.Profile == profile);
        ClearedBindings.RemoveAll(value => value.Profile == profile);
    }

    private void SetOverride(ArenaControlProfileV01 profile, ArenaInputIntentV01 intent, ArenaInputBindingSlotV01 slot, string binding)
    {
        ClearedBindings.RemoveAll(value => value.Profile == profile && value.Intent == intent && value.Slot == slot);
        Overrides.RemoveAll(value => value.Profile == profile && value.Intent == intent && value.Slot == slot);
        Overrides.Add(new ArenaControlBindingOverrideV01 { Profile = profile, Intent = intent, Slot = slot, Binding = binding });
    }

    private Dictionary<(ArenaInputIntentV01 Intent, ArenaInputBindingSlotV01 Slot), string> ResolveSlots(ArenaControlProfileV01 profile)
    {
        var slots = new Dictionary<(ArenaInputIntentV01 Intent, ArenaInputBindingSlotV01 Slot), string>();
        foreach (var value in ArenaInputIntentRuntimeV01.DefaultBindings(profile))
        {
            if (ArenaInputIntentRuntimeV01.IsMouseBinding(value.Key))
            {
                slots.TryAdd((value.Value, ArenaInputBindingSlotV01.Mouse), value.Key);
            }
            else if (!slots.TryAdd((value.Value, ArenaInputBindingSlotV01.Primary), value.Key))
            {
                slots.TryAdd((value.Value, ArenaInputBindingSlotV01.Secondary), value.Key);
            }
        }
        foreach (var value in ClearedBindings.Where(value => value.Profile == profile))
            slots.Remove((value.Intent, value.Slot));
        foreach (var value in Overrides.Where(value => value.Profile == profile))
        {
            // An override takes its binding away from any other slot that had it by default.
            foreach (var key in slots.Where(pair => string.Equals(pair.Value, value.Binding, StringComparison.OrdinalIgnoreCase)).Select(pair => pair.Key).ToArray())
                slots.Remove(key);
            slots[(value.Intent, value.Slot)] = value.Binding;
        }
        return slots;
    }
}
