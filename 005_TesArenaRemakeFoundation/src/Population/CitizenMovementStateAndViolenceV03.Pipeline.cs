/*
 * Names citizen disposition, gender, generation mode, time band and violence outcome as byte enums
 * with mostly explicit values.
 */
namespace TesArenaRemake.Foundation.Population;

public enum ArenaCitizenDispositionV01 : byte
{
    Alive = 0,
    Fleeing = 1,
    Corpse = 2,
}

public enum ArenaCitizenGenderV01 : byte
{
    Male = 0,
    Female = 1,
}

/// <summary>
/// Unavailable and DeclaredEmpty equal Suppressed (0), and WorldMapSettlement equals Settlement
/// (1), so zero-initialized state reads as Suppressed.
/// </summary>
public enum ArenaCitizenGenerationModeV01 : byte
{
    Suppressed = 0,
    Settlement = 1,
    WildernessStaticBranch = 2,
    // The dungeon controller (001) names these so too.
    WorldMapSettlement = Settlement,
    Unavailable = Suppressed,
    DeclaredEmpty = Suppressed,
}

public enum ArenaCitizenTimeBandV01 : byte
{
    SuppressedNight = 0,
    DaytimeStreet = 1,
    VillageContinuous = 2,
    WildernessContinuous = 3,
    NotApplicable = 4,
    /// <summary>
    /// Noon takes 5, the next value after NotApplicable.
    /// </summary>
    Noon,
}

public enum ArenaCitizenViolenceOutcomeV01 : byte
{
    None = 0,
    NonlethalHit = 1,
    LethalHit = 2,
    /// <summary>
    /// Lethal and LethalHit are both 2 and cannot both be switch labels.
    /// </summary>
    Lethal = LethalHit,
}
