using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// What an artifact quest offer is generated from: the quest instance and world time, the quest
/// generator state, the origin and its giver, the informants that may be named, the artifacts
/// that cannot be offered and those the player's class may receive, the origin province, and
/// whether the player already holds an artifact.
/// </summary>
public sealed class ArenaArtifactQuestGenerationRequestV01
{
    public string QuestInstanceId { get; set; } = "";
    public long WorldMinutes { get; set; }
    public uint QuestRngState { get; set; }
    public string OriginLocationId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public string GiverRoleId { get; set; } = "";
    public string SpeakerName { get; set; } = "";
    public string RumorSpeakerName { get; set; } = "";
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; }
    public IReadOnlyList<ArenaArtifactQuestInformantV01> EligibleInformants { get; set; } = Array.Empty<ArenaArtifactQuestInformantV01>();
    public IReadOnlyCollection<string> UnavailableArtifactIds { get; set; } = Array.Empty<string>();
    public IReadOnlyCollection<string> ClassEligibleArtifactIds { get; set; } = Array.Empty<string>();
    public int OriginProvinceIndex { get; set; }
    public bool HasHeldArtifact { get; set; }
}
