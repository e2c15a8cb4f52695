using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The artifact quest's lookups shared by the offer and the DOS save import: the dungeon a quest
/// stage points at, and the name of the tavern informant who tells of it.
/// </summary>
public static class ArenaArtifactQuestOfferGeneratorV01
{
    /// <summary>
    /// The artifacts the player's class may be offered. Neither registry holds the original
    /// per-class artifact rule, so no artifact is eligible (the set is empty) once the class is
    /// confirmed to exist.
    /// </summary>
    public static IReadOnlyCollection<string> OriginalClassEligibleArtifacts(ArenaQuestRegistryV01 quests,
        RpgSystems.ArenaGlobalRpgRegistryV01 rpg, int classId)
    {
        if (quests == null) throw new ArgumentNullException(nameof(quests));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        rpg.Class(classId);
        return Array.Empty<string>();
    }

    /// <summary>
    /// The one active, non-bootstrap location of the province at the world dungeon slot (34-47);
    /// none or more than one throws InvalidDataException.
    /// </summary>
    public static ArenaWorldLocationDefinitionV02 RequireArtifactDungeon(ArenaWorldLocationRegistryV02 locations, int provinceIndex, int sourceSlot)
    {
        if (locations == null) throw new ArgumentNullException(nameof(locations));
        if (sourceSlot is < 34 or > 47) throw new InvalidDataException("ARTIFACT_QUEST_DUNGEON_SLOT_INVALID");
        var matches = locations.Locations
            .Where(location => location.Active && !location.IsBootstrapLocation
                && location.ProvinceIndex == provinceIndex && location.SourceSlot == sourceSlot)
            .ToList();
        if (matches.Count != 1)
            throw new InvalidDataException(matches.Count == 0 ? "ARTIFACT_QUEST_DUNGEON_UNAVAILABLE" : "ARTIFACT_QUEST_DUNGEON_AMBIGUOUS");
        return matches[0];
    }

    /// <summary>
    /// The informant's name comes from the tavern's source building record identity: it is the
    /// name seed, and its low bit picks the gender (even Male, odd Female), as for the other
    /// building owners. Provinces above 7 use race 7.
    /// </summary>
    public static string SourceInformantName(int provinceIndex, uint sourceIdentity, IReadOnlyList<List<string>> nameChunks)
    {
        var gender = (sourceIdentity & 1u) == 0u ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female;
        return ArenaCitizenNameRuntimeV01.GenerateHumanName(Math.Clamp(provinceIndex, 0, 7), gender, sourceIdentity, nameChunks);
    }
}
