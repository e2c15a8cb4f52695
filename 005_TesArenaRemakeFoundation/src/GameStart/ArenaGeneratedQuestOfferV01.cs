/*
 * Holds one generated quest offer as settable properties and checks it against a quest registry at
 * a given world minute. Validate reads only the identity, definition, gold, deadline and dialogue
 * fields, in that order, and throws InvalidDataException with a code naming the first check that
 * fails; the dialogue context's own Validate runs last.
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

public sealed class ArenaGeneratedQuestOfferV01
{
    public int ArtifactDungeonAllocationVersion { get; set; }
    public string ArtifactMapItemId { get; set; } = "";
    public byte ArtifactSecondProvinceIndex { get; set; }
    /// <summary>
    /// Null means the offer has no deadline: Validate's lifted comparison is false for null, so
    /// such an offer never fails the deadline check.
    /// </summary>
    public long? DeadlineWorldMinutes { get; set; }
    public string DefinitionId { get; set; } = "";
    public string DestinationLocationId { get; set; } = "";
    /// <summary>
    /// Starts as a fresh snapshot, but a setter can assign null, which Validate refuses before it
    /// calls the snapshot's own Validate.
    /// </summary>
    public ArenaQuestDialogueContextSnapshotV01 DialogueContext { get; set; } = new();
    public ArenaQuestFamilyV01 Family { get; set; }
    public string GiverRoleId { get; set; } = "";
    public ArenaGeneratedQuestObjectiveKindV01 ObjectiveKind { get; set; }
    public int OfferPriceGold { get; set; }
    public string OriginLocationId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public byte OriginalGenderFlag { get; set; }
    public uint OriginalGeneratedIdentityCode { get; set; }
    public uint? OriginalGiverBuildingIdentity { get; set; }
    public int OriginalRelationCode { get; set; }
    public bool OriginalStockManaged { get; set; }
    public string QuestInstanceId { get; set; } = "";
    public uint QuestRngState { get; set; }
    public int RewardGold { get; set; }
    public string RumorSpeakerName { get; set; } = "";
    public int SourceCandidatePoolIndex { get; set; }
    public int SourceDestinationSlot { get; set; }
    public int SourceProvinceIndex { get; set; }
    public int SourceTargetRowIndex { get; set; }
    public byte SourceTargetTypeId { get; set; }
    public int SourceTypeIndex { get; set; }
    public string SpeakerName { get; set; } = "";
    public string TargetActorId { get; set; } = "";
    public string TargetBuildingInstanceId { get; set; } = "";
    public string TargetItemId { get; set; } = "";
    public string TargetMapId { get; set; } = "";
    public string TargetSpeakerName { get; set; } = "";
    public string UniqueRewardId { get; set; } = "";
    /// <summary>
    /// Checks the offer against the registry at the given world minute: identities present, the
    /// definition known for its family (artifact quests by quest id, other families by family
    /// id), no negative price or reward, a deadline after now, and a valid dialogue context.
    /// </summary>
    public void Validate(ArenaQuestRegistryV01 registry, long currentWorldMinutes)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        // The string defaults are "", so an offer whose ids were never set fails here;
        // whitespace-only ids count as missing too.
        if (string.IsNullOrWhiteSpace(QuestInstanceId) || string.IsNullOrWhiteSpace(DefinitionId) || string.IsNullOrWhiteSpace(OriginLocationId))
            throw new InvalidDataException("GENERATED_QUEST_OFFER_IDENTITY_MISSING");
        // The family picks the table: an Artifact offer with DefinitionId "X" needs an artifact
        // quest whose QuestId is exactly "X", while any other family needs a generated family
        // whose FamilyId is "X"; the match is ordinal, so case differences fail.
        bool known = Family == ArenaQuestFamilyV01.Artifact
            ? registry.ArtifactQuests.Any(value => string.Equals(value.QuestId, DefinitionId, StringComparison.Ordinal))
            : registry.GeneratedFamilies.Any(value => string.Equals(value.FamilyId, DefinitionId, StringComparison.Ordinal));
        if (!known) throw new InvalidDataException("GENERATED_QUEST_OFFER_DEFINITION_UNKNOWN:" + DefinitionId);
        if (OfferPriceGold < 0 || RewardGold < 0) throw new InvalidDataException("GENERATED_QUEST_OFFER_GOLD_INVALID");
        // A deadline equal to the current minute counts as passed, e.g. a deadline of 1440 checked
        // at minute 1440 throws.
        if (DeadlineWorldMinutes <= currentWorldMinutes) throw new InvalidDataException("GENERATED_QUEST_OFFER_DEADLINE_PASSED");
        if (DialogueContext == null) throw new InvalidDataException("GENERATED_QUEST_OFFER_DIALOGUE_MISSING");
        DialogueContext.Validate();
    }
}
