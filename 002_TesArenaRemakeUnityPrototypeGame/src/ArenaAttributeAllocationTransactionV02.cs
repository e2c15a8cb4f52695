using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// One step of distributing the creation bonus points: +1 moves a point from the pool into the
/// attribute (up to 100), −1 gives back a point that was put into that attribute for the current
/// candidate. A new candidate (a reroll) starts with nothing allocated. A refused step changes
/// nothing and returns false.
/// </summary>
public static class ArenaAttributeAllocationTransactionV02
{
    private const int MaximumPercent = 100;
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ArenaCharacterCreationDraftV01, Allocation> Allocations = new();

    private sealed class Allocation
    {
        public ArenaGlobalRpgStateV01 Candidate;
        public readonly Dictionary<string, int> Points = new(StringComparer.Ordinal);
    }

    public static bool Apply(ArenaGlobalRpgRegistryV01 registry, ArenaCharacterCreationDraftV01 draft,
        ArenaAttributeIdV01 attributeId, int delta)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        var state = draft.CandidateRpgState;
        string attribute = attributeId.ToString();
        if (state == null || (delta != 1 && delta != -1) || !registry.Attributes.Contains(attribute)
            || !state.AttributesEncoded.TryGetValue(attribute, out byte encoded)) return false;
        var allocation = Allocations.GetValue(draft, _ => new Allocation());
        if (!ReferenceEquals(allocation.Candidate, state))
        {
            allocation.Candidate = state;
            allocation.Points.Clear();
        }
        int percent = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(encoded);
        allocation.Points.TryGetValue(attribute, out int allocated);
        if (delta > 0 && (draft.AttributePool <= 0 || percent >= MaximumPercent)) return false;
        if (delta < 0 && allocated <= 0) return false;
        // 100 percent encodes as 256, one past a byte: the stored byte stops at 255.
        state.AttributesEncoded[attribute] = (byte)Math.Min(255, ArenaGlobalRpgMathV01.PercentToEncodedUnsigned(percent + delta));
        allocation.Points[attribute] = allocated + delta;
        draft.AttributePool -= delta;
        return true;
    }
}
