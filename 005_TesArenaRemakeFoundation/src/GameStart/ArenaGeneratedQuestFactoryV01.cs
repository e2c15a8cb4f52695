/*
 * Holds the serializable state of one generated quest: its origin, quest RNG counters, deadline,
 * reward and, for quests built from a DOS record, the hash and remote binding of that record.
 * Validate checks these fields in a fixed order: DOS provenance, remote binding presence, remote
 * city, special target, then general ranges. It throws InvalidDataException with a distinct code
 * at the first failing group, and only then validates the selected candidate.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaGeneratedQuestFactoryV01
{
    public string SchemaId { get; set; } = "ARENA_GENERATED_QUEST_FACTORY_V01";
    public string QuestInstanceId { get; set; } = "";
    public string DefinitionId { get; set; } = "";
    public string OriginLocationId { get; set; } = "";
    public string OriginMapId { get; set; } = "";
    public ArenaQuestFamilyV01 Family { get; set; }
    public int SourceTypeIndex { get; set; }
    public int OriginProvinceIndex { get; set; }
    public int OriginSourceSlot { get; set; }
    public long WorldMinutes { get; set; }
    public int DisplayLevel { get; set; }
    /// <summary>
    /// These Original fields default to -1, and Validate never checks them.
    /// </summary>
    public int OriginalGenderFlag { get; set; } = -1;
    public int OriginalRelationCode { get; set; } = -1;
    public int OriginalContextCoefficient { get; set; } = -1;
    public int OriginalConstructorBandIndex { get; set; } = -1;
    public int OriginalRewardBandIndex { get; set; } = -1;
    public int OriginalClassCode { get; set; } = -1;
    public int OriginalOpponentCode { get; set; } = -1;
    public int OriginalTargetEntityId { get; set; } = -1;
    public int OriginalLocalSubtype { get; set; } = -1;
    public int LocalDungeonVariant { get; set; } = -1;
    public ArenaGeneratedQuestCandidateV01? SelectedCandidate { get; set; }
    public uint QuestRngPrestate { get; set; }
    public uint QuestRngState { get; set; }
    /// <summary>
    /// Validate requires the constructor count to be at least the selector count, and both must be
    /// zero for a DOS record.
    /// </summary>
    public ulong SelectorRngConsumptionCount { get; set; }
    public ulong ConstructorRngConsumptionCount { get; set; }
    public int SourceCandidatePoolIndex { get; set; }
    public long DeadlineWorldMinutes { get; set; }
    public int RewardGold { get; set; }
    public int AuxiliaryRoll { get; set; }

    /// <summary>
    /// With System.Text.Json, these nullable properties are left out of the output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalDosRecordSha256 { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OriginalRemoteDestinationCode { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? OriginalRemoteTargetDword { get; set; }
    public uint OriginalGeneratedIdentityCode { get; set; }
    public bool OriginalDestinationEligibilityFlag { get; set; }

    public void Validate()
    {
        // A non-empty hash marks a DOS record; dosPalace narrows that to source types 0, 1 or 3
        // drawn from pools 0–3 or 6.
        var dosRecord = !string.IsNullOrEmpty(OriginalDosRecordSha256);
        var dosPalace = dosRecord
            && SourceTypeIndex is 0 or 1 or 3
            && SourceCandidatePoolIndex is 0 or 1 or 2 or 3 or 6;
        // A DOS record must be Palace family and either dosPalace or source type 4–6 from pool 7.
        // It also needs the instance-id prefix, exactly 64 hex characters of hash, and no RNG
        // consumption.
        if (dosRecord
            && (Family != ArenaQuestFamilyV01.Palace
                || !dosPalace && (SourceTypeIndex is not (4 or 5 or 6) || SourceCandidatePoolIndex != 7)
                || string.IsNullOrWhiteSpace(QuestInstanceId)
                || !QuestInstanceId.StartsWith("ARENA-DOS-PALACE-STOCK-", StringComparison.Ordinal)
                || OriginalDosRecordSha256!.Length != 64
                || OriginalDosRecordSha256.Any(c => !Uri.IsHexDigit(c))
                || SelectorRngConsumptionCount != 0
                || ConstructorRngConsumptionCount != 0))
            throw new InvalidDataException("DOS_PALACE_FACTORY_PROVENANCE_INVALID");
        // Outside dosPalace both remote fields must be null. Inside it, the destination code must
        // lie in 0–255 and the target dword must be present.
        if (dosPalace is false
                ? OriginalRemoteDestinationCode is not null || OriginalRemoteTargetDword is not null
                : OriginalRemoteDestinationCode is null or < 0 or > 255 || OriginalRemoteTargetDword is null)
            throw new InvalidDataException("DOS_PALACE_FACTORY_REMOTE_BINDING_INVALID");
        // The destination code packs the province into the bits above 5 and the slot into the low
        // 5 bits. For example, 70 gives province 2, slot 6. The province must equal the origin
        // province, while the slot must differ from the origin slot.
        if (dosPalace
            && (OriginalRemoteDestinationCode!.Value >> 5 != OriginProvinceIndex
                || (OriginalRemoteDestinationCode.Value & 31) == OriginSourceSlot))
            throw new InvalidDataException("DOS_PALACE_FACTORY_REMOTE_CITY_INVALID");
        // For pools 2 and 6 the target dword's low 16 bits must be 1, and its high 16 bits must
        // match the identity code's. For example, 0x00030001 passes against 0x0003ABCD.
        if (dosPalace
            && SourceCandidatePoolIndex is 2 or 6
            && ((OriginalRemoteTargetDword!.Value & 0xffff) != 1
                || (OriginalRemoteTargetDword.Value & 0xffff0000) != (OriginalGeneratedIdentityCode & 0xffff0000)))
            throw new InvalidDataException("DOS_PALACE_FACTORY_SPECIAL_TARGET_INVALID");
        if (SchemaId is not "ARENA_GENERATED_QUEST_FACTORY_V01"
            || string.IsNullOrWhiteSpace(QuestInstanceId)
            || string.IsNullOrWhiteSpace(DefinitionId)
            || string.IsNullOrWhiteSpace(OriginLocationId)
            || string.IsNullOrWhiteSpace(OriginMapId)
            || Family is not (ArenaQuestFamilyV01.Palace or ArenaQuestFamilyV01.TavernWork)
            || SourceTypeIndex is not (0 or 1 or 3 or 4 or 5 or 6)
            || Family == ArenaQuestFamilyV01.TavernWork && SourceTypeIndex > 3
            || OriginProvinceIndex is < 0 or > 8
            || OriginSourceSlot is < 0 or > 31
            || WorldMinutes < 0
            || DisplayLevel < 1
            || RewardGold < 0
            || DeadlineWorldMinutes < 0
            || SourceCandidatePoolIndex is < 0 or > 7
            || !dosRecord && SelectorRngConsumptionCount == 0
            || ConstructorRngConsumptionCount < SelectorRngConsumptionCount
            || SelectedCandidate is null != (dosPalace
                || Family == ArenaQuestFamilyV01.Palace && SourceCandidatePoolIndex == 7))
            throw new InvalidDataException("GENERATED_QUEST_FACTORY_INVALID");
        // The candidate's own rules run only after every factory-level check has passed.
        SelectedCandidate?.Validate();
    }
}
