namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One settlement's palace as the palace registry derives it: the settlement, the palace MIF
/// family and variant, the palace map and location, the exterior, gate and interior profiles, the
/// ruler (seed, sex, title and roles), the daytime access policy with its opening minutes, the
/// population and quest profiles and the authority the values rest on.
/// </summary>
public sealed record ArenaPalaceDefinitionV01(
    string LocationId,
    string LocationName,
    string ProvinceId,
    int ProvinceIndex,
    int SourceSlot,
    ArenaWorldLocationClassV02 SettlementClass,
    int PackedLocationSelector,
    string PalaceFamily,
    int PalaceVariant,
    string SourceMifName,
    string SettlementMapId,
    string PalaceMapId,
    string PalaceLocationId,
    string ExteriorProfile,
    string GateProfile,
    string InteriorProfile,
    string RulerRoleId,
    string MainQuestRoleId,
    uint RulerSeed,
    bool RulerIsMale,
    int RulerTitleIndex,
    string RulerTitle,
    string AccessPolicyId,
    int OpeningMinuteOfDay,
    int ClosingMinuteOfDay,
    string PopulationProfile,
    string QuestProfile,
    string Authority);
