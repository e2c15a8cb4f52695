/*
 * Turns generated-quest data into input-side answers, through separate static methods that share
 * no state. It checks which quest families may be admitted and picks a dialogue choice by index or
 * as a "back" action. It also derives a stable context index from a location id. ChoiceAt and
 * BackChoice both need a request whose Choices and ChoiceValues lists have equal counts, because
 * ChoiceValues is read as the parallel value list for Choices.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Thin Unity-input adapter over the retained pure generated-quest state.</summary>
public static class ArenaGeneratedQuestProductBindingV01
{
    public static ArenaGeneratedQuestAdmissionV01 AdmissionFor(ArenaQuestFamilyV01 family)
    {
        // Only Fetch and Boss get past this check, and both get the same admission value; any
        // other family throws.
        if (family != ArenaQuestFamilyV01.Fetch &&
            family != ArenaQuestFamilyV01.Boss)
            throw new ArgumentOutOfRangeException(nameof(family));
        return ArenaGeneratedQuestAdmissionV01.SourceAuthoredButNotAdmitted;
    }

    public static ArenaQuestDialogueChoiceV01 ChoiceAt(
        ArenaQuestDialogueRequestV01 request,
        int index)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        // The unsigned cast also rejects negative indexes, since -1 becomes 4294967295; with three
        // choices, only 0 to 2 pass.
        if ((uint)index >= (uint)request.Choices.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        if (request.ChoiceValues.Count != request.Choices.Count)
            throw new System.IO.InvalidDataException("QUEST_DIALOGUE_CHOICE_BINDING_COUNT_MISMATCH");
        // The index was checked against Choices, so it is safe here only because the count check
        // above made both lists the same length.
        return request.ChoiceValues[index];
    }

    public static ArenaQuestDialogueChoiceV01 BackChoice(ArenaQuestDialogueRequestV01 request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        if (request.ChoiceValues.Count != request.Choices.Count)
            throw new System.IO.InvalidDataException("QUEST_DIALOGUE_CHOICE_BINDING_COUNT_MISMATCH");
        // Picks by fixed priority: Leave first, then ReturnQuestTurnIn, then ReturnQuestRead.
        if (request.ChoiceValues.Contains(ArenaQuestDialogueChoiceV01.Leave))
            return ArenaQuestDialogueChoiceV01.Leave;
        if (request.ChoiceValues.Contains(ArenaQuestDialogueChoiceV01.ReturnQuestTurnIn))
            return ArenaQuestDialogueChoiceV01.ReturnQuestTurnIn;
        if (request.ChoiceValues.Contains(ArenaQuestDialogueChoiceV01.ReturnQuestRead))
            return ArenaQuestDialogueChoiceV01.ReturnQuestRead;
        // AcceptOrWager is returned when none of the three is present, including for an empty
        // request.
        return ArenaQuestDialogueChoiceV01.AcceptOrWager;
    }

    /// <summary>
    /// Deterministic presentation-pool key for generated-quest return context.
    /// It is not a source context-script record and must not enter the sealed
    /// local conversation three-record overlay contract.
    /// </summary>
    public static int ContextIndexFor(string stableLocationId)
    {
        if (string.IsNullOrWhiteSpace(stableLocationId))
            throw new ArgumentException("Stable location identity is required.", nameof(stableLocationId));
        return StableSourceSlot(stableLocationId, 3);
    }

    private static int StableSourceSlot(string value, int denominator)
    {
        // This is 32-bit FNV-1a, using the standard offset basis and prime, and the multiply wraps
        // modulo 2^32.
        uint hash = 2166136261u;
        foreach (char raw in value)
        {
            // Each char is upper-cased before mixing, so "cave" and "CAVE" fall in the same slot.
            hash ^= char.ToUpperInvariant(raw);
            hash *= 16777619u;
        }
        // The remainder keeps the result in 0 to denominator-1, which is 0 to 2 for
        // ContextIndexFor.
        return (int)(hash % (uint)denominator);
    }
}
