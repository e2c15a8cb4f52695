namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// How far the player can climb out of a chasm per step, in original vertical units. The class
/// with full class code 201 climbs with the enhanced allowance (12); everyone else has 6.
/// </summary>
public static class ArenaOriginalClimbCapabilityV01
{
    private const byte EnhancedClimberClassCode = 201;
    private const int OrdinaryAllowance = 6;
    private const int EnhancedAllowance = 12;

    public static bool HasEnhancedCapability(byte fullClassCode, int raceId) =>
        fullClassCode == EnhancedClimberClassCode;

    public static int VerticalAllowanceArenaUnits(byte fullClassCode, int raceId) =>
        HasEnhancedCapability(fullClassCode, raceId) ? EnhancedAllowance : OrdinaryAllowance;
}
