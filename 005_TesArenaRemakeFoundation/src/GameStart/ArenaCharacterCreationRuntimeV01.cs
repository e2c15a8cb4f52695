using System;
using System.Globalization;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Character-creation rules that need no registry: a new draft, the name rule (1 to 25 letters
/// and spaces, not blank) and portrait ids. A portrait id is
/// "ARENA-PORTRAIT-R{race}-{M|F}-{index}-V01", so the portrait index is its second-to-last
/// dash-separated token, as the screens read it back.
/// </summary>
public static class ArenaCharacterCreationRuntimeV01
{
    public const int MaximumNameLength = 25;
    public const int PortraitCount = 10;

    /// <summary>
    /// A new draft whose generation seed is drawn from the session stream (two draws, high word
    /// first), so each new character starts its own sequence.
    /// </summary>
    public static ArenaCharacterCreationDraftV01 New(ArenaRpgRngV01 sessionRng)
    {
        if (sessionRng == null) throw new ArgumentNullException(nameof(sessionRng));
        uint seed = ((uint)sessionRng.NextUInt16() << 16) | sessionRng.NextUInt16();
        var draft = new ArenaCharacterCreationDraftV01();
        draft.Choice.GenerationSeed = seed;
        return draft;
    }

    /// <summary>
    /// The rolled candidate for the draft's race, class and sex. The code base holds the race
    /// baselines but not the original roll that turns them into a candidate and a bonus pool, so
    /// the roll is refused with CHARACTER_CREATION_ROLL_RULE_UNAVAILABLE and the draft is left as it is.
    /// </summary>
    public static ArenaGlobalRpgStateV01 GenerateCandidate(ArenaGlobalRpgRegistryV01 registry, ArenaCharacterCreationDraftV01 draft)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        throw new InvalidOperationException("CHARACTER_CREATION_ROLL_RULE_UNAVAILABLE");
    }

    public static bool IsNameCharacter(char value) => value == ' ' || char.IsLetter(value);

    public static bool ValidateName(string name, out string message)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            message = "ENTER A NAME";
            return false;
        }

        if (name.Length > MaximumNameLength)
        {
            message = "NAME IS LONGER THAN " + MaximumNameLength.ToString(CultureInfo.InvariantCulture) + " CHARACTERS";
            return false;
        }

        foreach (char value in name)
        {
            if (!IsNameCharacter(value))
            {
                message = "NAME MAY HOLD ONLY LETTERS AND SPACES";
                return false;
            }
        }

        message = "";
        return true;
    }

    public static string PortraitId(int raceId, bool female, int portraitIndex)
    {
        if (raceId < 0) throw new ArgumentOutOfRangeException(nameof(raceId));
        if (portraitIndex is < 0 or >= PortraitCount) throw new ArgumentOutOfRangeException(nameof(portraitIndex));
        return string.Format(CultureInfo.InvariantCulture, "ARENA-PORTRAIT-R{0}-{1}-{2}-V01", raceId, female ? "F" : "M", portraitIndex);
    }
}
