using System;
using System.Globalization;
using System.IO;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Character-creation rules: a new draft, the candidate roll, the name rule (1 to 25 letters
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
    /// Rolls a new candidate for the draft's race, class and sex and makes it the draft's
    /// candidate, with a fresh bonus pool to distribute. The first roll of a draft starts from its
    /// generation seed and a reroll continues the previous candidate's stream, so the same seed
    /// gives the same sequence of candidates; the candidate keeps the stream as its RPG stream.
    /// Each attribute is the race baseline for the sex (set 1 is female, as the race screens read
    /// it) plus a draw; the pool is drawn after the attributes.
    /// </summary>
    public static ArenaGlobalRpgStateV01 GenerateCandidate(ArenaGlobalRpgRegistryV01 registry, ArenaCharacterCreationDraftV01 draft)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        var race = registry.Race(draft.Choice.RaceId);
        var arenaClass = registry.Class(draft.Choice.ClassId);
        var baselines = race.VariantBaselines[draft.Choice.SexVariant ? 1 : 0];
        var previous = draft.CandidateRpgState;
        var rng = previous == null
            ? new ArenaRpgRngV01(draft.Choice.GenerationSeed)
            : new ArenaRpgRngV01(previous.RngState) { ConsumptionCount = previous.RngConsumptionCount };
        var candidate = new ArenaGlobalRpgStateV01
        {
            RaceId = race.OriginalId,
            ClassId = arenaClass.OriginalId,
            StoredLevel = 0,
            DisplayLevel = 1,
            ElementalFullDamageChance = Array.Empty<byte>(),
        };
        int headroom = 0;
        foreach (string attribute in registry.Attributes)
        {
            if (!baselines.TryGetValue(attribute, out byte baseline))
                throw new InvalidDataException("CHARACTER_CREATION_RACE_BASELINE_MISSING:" + attribute);
            // Plain choice (the code base holds no spread): the baseline, encoded like the original's attribute bytes, plus 0 to 20 percent, at most 100.
            int percent = Math.Min(100, ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(baseline) + rng.NextBelow(21));
            byte encoded = (byte)Math.Min(255, ArenaGlobalRpgMathV01.PercentToEncodedUnsigned(percent));
            candidate.AttributesEncoded[attribute] = encoded;
            candidate.AttributeRecoveryCeilingsEncoded[attribute] = encoded;
            headroom += 100 - ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(encoded);
        }

        // Plain choice (no pool size in the code base): 10 to 20 points from the same stream, never more than the attributes can still take below 100.
        int pool = Math.Min(headroom, rng.NextOriginalRangeExclusive(10, 21));
        Derive(candidate, arenaClass);
        candidate.RngState = rng.State;
        candidate.RngConsumptionCount = rng.ConsumptionCount;
        draft.CandidateRpgState = candidate;
        draft.AttributePool = pool;
        return candidate;
    }

    /// <summary>
    /// The candidate's maximums from its rolled attributes, and full vitals. Plain choices (the
    /// code base holds no derivation rule): health is endurance, magicka is intelligence for a
    /// spell-capable class and 0 otherwise, stored fatigue is endurance on the stored scale
    /// (16384 for 100), encumbrance is strength, and the strength damage addend is one point per
    /// full ten percent above or below 50, as the character screens show a bonus.
    /// </summary>
    internal static void Derive(ArenaGlobalRpgStateV01 candidate, ArenaClassDefinitionV01 arenaClass)
    {
        int Percent(ArenaAttributeIdV01 id) => ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(candidate.AttributesEncoded[id.ToString()]);
        int strength = Percent(ArenaAttributeIdV01.Strength), endurance = Percent(ArenaAttributeIdV01.Endurance);
        candidate.Derived = new ArenaGlobalRpgDerivedStatsV01
        {
            MaximumHealth = endurance,
            MaximumMagicka = arenaClass.SpellCapable ? Percent(ArenaAttributeIdV01.Intelligence) : 0,
            MaximumFatigueStored = endurance * 16384 / 100,
            Encumbrance = (byte)strength,
            StrengthDamageAddend = (strength - 50) / 10,
        };
        candidate.Health = candidate.Derived.MaximumHealth;
        candidate.Magicka = candidate.Derived.MaximumMagicka;
        candidate.FatigueStored = candidate.Derived.MaximumFatigueStored;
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
