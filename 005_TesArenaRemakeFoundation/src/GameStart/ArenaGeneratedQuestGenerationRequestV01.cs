/*
 * Holds inputs only and checks none of them. Collections, strings and the dialogue context start
 * empty rather than null, while OriginalCreatureSpeciesName and OriginalOriginNameSeed start null.
 * EligibleCandidates holds candidates that carry their own separate Validate.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// What the quest offer generator needs to build an offer: the giver's location and building, the
/// RNG state, the time and the dungeons already taken.
/// </summary>
public sealed class ArenaGeneratedQuestGenerationRequestV01
{
    public ArenaGeneratedQuestAdmissionV01 Admission { get; set; }
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; } = new();
    public int DisplayLevel { get; set; }
    public List<ArenaGeneratedQuestCandidateV01> EligibleCandidates { get; set; } = new();
    public ArenaQuestFamilyV01 Family { get; set; }
    public string GiverRoleId { get; set; } = "";
    public int LocalRescueInitialRouteDays { get; set; }
    public string OriginLocationId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public int OriginProvinceIndex { get; set; }
    public int OriginSourceSlot { get; set; }
    /// <summary>
    /// A delegate that maps an int to a species name; it stays null unless a caller sets it.
    /// </summary>
    public Func<int, string> OriginalCreatureSpeciesName { get; set; }
    /// <summary>
    /// Defaults to an empty array, so an unset value reads as no chunks rather than null.
    /// </summary>
    public IReadOnlyList<List<string>> OriginalNameChunks { get; set; } = Array.Empty<List<string>>();
    public uint? OriginalOriginNameSeed { get; set; }
    public int PlayerClassCode { get; set; }
    public bool QuestAvailable { get; set; }
    public string QuestInstanceId { get; set; } = "";
    /// <summary>
    /// Being a set, it keeps only one entry when the same index is added twice.
    /// </summary>
    public HashSet<int> ReservedLocalDungeonIndices { get; set; } = new();
    public int RewardContextIndex { get; set; }
    public string SpeakerName { get; set; } = "";
    public bool UsePreparedOriginalStock { get; set; }
    public long WorldMinutes { get; set; }
}
