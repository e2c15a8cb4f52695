/*
 * Names world map access results; Allowed is zero, every other member a denial.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaWorldMapAccessCodeV02
{
    Allowed,
    DeniedFromHere,
    DeniedHostileNearby,
    DeniedInWater,
    DeniedOnBoat,
}
