using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Builds citizen, ruler and quest names from the NAMECHNK.DAT chunk lists of the citizen dialogue
/// catalog. A name depends only on its seed (the quest generator, state * 7143469, high 16 bits
/// per draw), so the same seed always gives the same name. Chunk lists used: forename fragments
/// race * 4 + gender * 2 and the next list, the surname from list 50 + race, and the invented
/// creature names from lists 47 and 49 (the fragment lists the dungeon names use).
/// </summary>
public static class ArenaCitizenNameRuntimeV01
{
    private const int SurnameBase = 50;

    public static string GenerateHumanName(int raceId, ArenaCitizenDialogueGenderV01 gender, uint seed,
        IReadOnlyList<List<string>> chunks)
    {
        if (raceId is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(raceId));
        int forenameBase = raceId * 4 + (gender == ArenaCitizenDialogueGenderV01.Female ? 2 : 0);
        RequireChunks(chunks, SurnameBase + raceId);
        var random = new ArenaQuestRngV01(seed);
        string forename = Pick(random, chunks[forenameBase]) + Pick(random, chunks[forenameBase + 1]);
        string surname = Pick(random, chunks[SurnameBase + raceId]);
        return forename + " " + surname;
    }

    /// <summary>
    /// A one-word name for a quest creature: two fragments drawn with the seed identity plus the
    /// creature index, so each creature of one quest gets its own name.
    /// </summary>
    public static string GenerateQuestCreatureName(int creatureIndex, uint identity, IReadOnlyList<List<string>> chunks)
    {
        if (creatureIndex < 0) throw new ArgumentOutOfRangeException(nameof(creatureIndex));
        RequireChunks(chunks, 49);
        var random = new ArenaQuestRngV01(unchecked(identity + (uint)creatureIndex));
        return Pick(random, chunks[47]) + Pick(random, chunks[49]);
    }

    /// <summary>
    /// A fixed placement's name seed: FNV-1a over its instance id and source record id, so the
    /// same placed citizen keeps its name.
    /// </summary>
    public static uint StableFixedPlacementSeed(string stableInstanceId, string sourceRecordId)
    {
        return Fnv1a((stableInstanceId ?? string.Empty) + "|" + (sourceRecordId ?? string.Empty));
    }

    /// <summary>
    /// A fixed placement's gender from its source record id: the low bit of its FNV-1a hash,
    /// even Male, odd Female.
    /// </summary>
    public static ArenaCitizenDialogueGenderV01 FixedPresentationGender(string sourceRecordId)
    {
        return (Fnv1a(sourceRecordId ?? string.Empty) & 1u) == 0u
            ? ArenaCitizenDialogueGenderV01.Male
            : ArenaCitizenDialogueGenderV01.Female;
    }

    private static string Pick(ArenaQuestRngV01 random, List<string> values)
    {
        return values[random.NextOriginalRangeExclusive(0, values.Count)];
    }

    private static void RequireChunks(IReadOnlyList<List<string>> chunks, int highestIndex)
    {
        if (chunks == null || chunks.Count <= highestIndex)
            throw new ArgumentException("Original name chunks are required.", nameof(chunks));
        for (int i = 0; i <= highestIndex; i++)
        {
            if (chunks[i] == null) throw new ArgumentException("Original name chunks are required.", nameof(chunks));
        }
    }

    private static uint Fnv1a(string text)
    {
        uint hash = 2166136261u;
        foreach (char c in text)
        {
            hash = unchecked((hash ^ c) * 16777619u);
        }

        return hash;
    }
}
