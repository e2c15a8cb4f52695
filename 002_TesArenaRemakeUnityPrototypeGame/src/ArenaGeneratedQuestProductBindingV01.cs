/*
 * Links validated quest dialogue requests to the choices the player can pick. AdmissionFor accepts
 * only two quest families and throws for every other family. ChoiceAt and BackChoice read the
 * request's ChoiceValues, which must line up one-to-one with its Choices. ContextIndexFor turns a
 * location identity into a stable slot from 0 to 2 using a case-insensitive hash.
 */
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Production-shell bridge from typed validated public Quest requests to the
/// reconstructed original DIALOG.MIF runtime. It admits only executable
/// structures and passes the general provider the player's original choices.
/// </summary>
public static class ArenaGeneratedQuestProductBindingV01
{
    /// <summary>
    /// Any other family throws rather than returning a non-admissible value, so callers cannot
    /// quietly continue with it.
    /// </summary>
    public static ArenaGeneratedQuestAdmissionV01 AdmissionFor(ArenaQuestFamilyV01 family) =>
        family is ArenaQuestFamilyV01.SourceInternalVariant or ArenaQuestFamilyV01.SourceUnclassified
            ? ArenaGeneratedQuestAdmissionV01.Admissible
            : throw new ArgumentOutOfRangeException(nameof(family));

    public static ArenaQuestDialogueChoiceV01 ChoiceAt(
        ArenaQuestDialogueRequestV01 request,
        int index)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        // The unsigned cast also rejects negative indexes, because -1 becomes 4294967295, which is
        // never below the count.
        if ((uint)index >= (uint)request.Choices.Count)
            throw new ArgumentOutOfRangeException(nameof(index));
        // ChoiceValues is a parallel list to Choices; if the counts differ, the binding cannot be
        // trusted and reading it fails.
        if (request.ChoiceValues.Count != request.Choices.Count)
            throw new InvalidDataException("QUEST_DIALOGUE_CHOICE_BINDING_COUNT_MISMATCH");
        return request.ChoiceValues[index];
    }

    public static ArenaQuestDialogueChoiceV01 BackChoice(ArenaQuestDialogueRequestV01 request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));
        if (request.ChoiceValues.Count != request.Choices.Count)
            throw new InvalidDataException("QUEST_DIALOGUE_CHOICE_BINDING_COUNT_MISMATCH");
        // Prefers Back, then Exit, then End, and returns None when the request offers none of
        // them.
        return request.ChoiceValues.Contains(ArenaQuestDialogueChoiceV01.Back) ? ArenaQuestDialogueChoiceV01.Back
            : request.ChoiceValues.Contains(ArenaQuestDialogueChoiceV01.Exit) ? ArenaQuestDialogueChoiceV01.Exit
            : request.ChoiceValues.Contains(ArenaQuestDialogueChoiceV01.End) ? ArenaQuestDialogueChoiceV01.End
            : ArenaQuestDialogueChoiceV01.None;
    }

    /// <summary>
    /// Null, empty or whitespace-only identities throw; any other string maps to 0, 1 or 2.
    /// </summary>
    public static int ContextIndexFor(string stableLocationId)
    {
        if (!string.IsNullOrWhiteSpace(stableLocationId))
            return StableSourceSlot(stableLocationId, 3);
        throw new ArgumentException("Stable location identity is required.", nameof(stableLocationId));
    }

    /// <summary>
    /// Uses 32-bit FNV-1a with its standard offset basis and prime, upper-casing each char so
    /// letter case does not change the slot. For example, "A" hashes to 0xC40BF6CC (3289118412),
    /// and 3289118412 % 3 gives slot 0, the same as "a". Overflow in the multiply wraps because of
    /// the unchecked block.
    /// </summary>
    private static int StableSourceSlot(string value, int denominator)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (var character in value)
            {
                hash ^= char.ToUpperInvariant(character);
                hash *= 16777619u;
            }
            return (int)(hash % (uint)denominator);
        }
    }
}
