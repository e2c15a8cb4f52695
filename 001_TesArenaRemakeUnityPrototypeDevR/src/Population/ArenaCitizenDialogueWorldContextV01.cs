using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Everything a street line may name: the player, the citizen speaking, the city and its
/// province, its named buildings and ruler, the speaker's role and source entity, the city seed,
/// the quarter and the weather of every quarter, and the PIT tick the conversation began on.
/// The five named slots after the temple are left empty by the street context; quest and service
/// speakers fill them with their own names.
/// </summary>
public sealed record ArenaCitizenDialogueWorldContextV01(
    string PlayerFullName,
    ArenaCitizenDialogueGenderV01 PlayerGender,
    string PlayerRaceName,
    string CitizenName,
    ArenaCitizenDialogueGenderV01 CitizenGender,
    string CityName,
    string CityType,
    string ProvinceName,
    string HomeCityName,
    string EquipmentShopName,
    string RulerTitle,
    string RulerName,
    string TempleName,
    string MagesGuildName,
    string QuestGiverName,
    string QuestTargetName,
    string QuestItemName,
    string QuestLocationName,
    string SemanticRole,
    int? OriginalEntityIndex,
    uint CitySeed,
    byte CityQuarter,
    IReadOnlyList<byte> WeatherByQuarter,
    int ProvinceIndex,
    int? TransientCitizenPoolOrdinal,
    ushort SourcePitTickCounter,
    string TavernName);
