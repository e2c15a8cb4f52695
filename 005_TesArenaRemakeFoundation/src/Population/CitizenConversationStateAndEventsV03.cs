/*
 * Names conversation stages and dialogue genders as byte enums.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Members after Response count on from 4: Choices is 5, Farewell 6, RumorInspection 7, Main 8,
/// Identity 9.
/// </summary>
public enum ArenaCitizenConversationStageV01 : byte
{
    None = 0,
    AskAbout = 1,
    WhereIs = 2,
    Rumors = 3,
    Response = 4,
    Choices,
    Farewell,
    RumorInspection,
    Main,
    Identity,
}

public enum ArenaCitizenDialogueGenderV01 : byte
{
    Male = 0,
    Female = 1,
    Neuter = 2,
    Unresolved,
    Unknown,
}
