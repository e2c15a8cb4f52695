/*
 * Holds one generated quest candidate as settable data: where it sends the player (destination
 * location and map, target map, local dungeon), the source row, slot, pool and province it came
 * from, its reward band and route days, its target actor, building, item and speaker, and dialogue
 * values with their genders. Validate checks only some of these; the target ids and names, the
 * local dungeon variant and the building record identity pass unchecked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaGeneratedQuestCandidateV01
{
    public string AssignedLocalDungeonName { get; set; } = "";
    public string DestinationLocationId { get; set; } = "";
    public string DestinationMapId { get; set; } = "";
    /// <summary>
    /// Both dialogue dictionaries use the default case-sensitive string comparison, so keys that
    /// differ only in case are separate entries.
    /// </summary>
    public Dictionary<string, ArenaCitizenDialogueGenderV01> DialogueGenders { get; set; } = new();
    public Dictionary<string, string> DialogueValues { get; set; } = new();
    public int LocalDungeonVariant { get; set; }
    public int RewardBandIndex { get; set; }
    public int RouteDays { get; set; }
    /// <summary>
    /// Null is allowed and passes Validate.
    /// </summary>
    public uint? SourceBuildingRecordIdentity { get; set; }
    public int SourceDestinationSlot { get; set; }
    public int SourcePoolIndex { get; set; }
    public int SourceProvinceIndex { get; set; }
    public int SourceTargetRowIndex { get; set; }
    public int SourceTargetTypeId { get; set; }
    public string TargetActorId { get; set; } = "";
    public string TargetBuildingInstanceId { get; set; } = "";
    public string TargetItemId { get; set; } = "";
    public string TargetMapId { get; set; } = "";
    public string TargetSpeakerName { get; set; } = "";
    /// <summary>
    /// A candidate needs a destination and a target map, non-negative source indices and route
    /// days, and dialogue values and genders with non-blank keys.
    /// </summary>
    public void Validate()
    {
        // DestinationMapId is not part of this test, so a candidate with an empty destination map
        // still passes.
        if (string.IsNullOrWhiteSpace(DestinationLocationId) || string.IsNullOrWhiteSpace(TargetMapId))
            throw new InvalidDataException("GENERATED_QUEST_CANDIDATE_DESTINATION_MISSING");
        // Zero passes for each index: RouteDays 0 is valid, but RouteDays -1 is not.
        if (SourcePoolIndex < 0 || SourceTargetRowIndex < 0 || SourceTargetTypeId < 0 || SourceDestinationSlot < 0 || SourceProvinceIndex < 0 || RouteDays < 0 || RewardBandIndex < 0)
            throw new InvalidDataException("GENERATED_QUEST_CANDIDATE_INDEX_INVALID");
        // The null tests come first, so the short-circuiting || never reads Keys of a null
        // dictionary.
        if (DialogueValues == null || DialogueGenders == null || DialogueValues.Keys.Any(string.IsNullOrWhiteSpace) || DialogueGenders.Keys.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("GENERATED_QUEST_CANDIDATE_DIALOGUE_INVALID");
    }
}
