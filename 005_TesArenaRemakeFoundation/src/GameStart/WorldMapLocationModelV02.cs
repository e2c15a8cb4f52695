/*
 * Names world location classes, location dispositions and world map states as int enums without
 * aliases.
 */
namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// City (4) and CityState (0), and Dungeon (5) and DungeonOrSpecial (3), are different values.
/// </summary>
public enum ArenaWorldLocationClassV02 { CityState, Town, Village, DungeonOrSpecial, City, Dungeon, Wilderness }

public enum ArenaWorldLocationDispositionV02
{
    SourceActiveRequired,
    SourceUnusedWithAuthority,
}

/// <summary>
/// Closed is zero and the default; Inactive (15) is a separate state. Traveling (29) and Travelling
/// (30) are distinct as well, so a check on one does not match the other.
/// </summary>
public enum ArenaWorldMapStateV01
{
    Closed,
    ContinentalMap,
    ProvinceSelection,
    ProvinceMap,
    LocationSelection,
    LocationInformation,
    TravelConfirmation,
    TravelExecution,
    Arrival,
    LocationSearch,
    ArrivalInformation,
    ConfirmingTravel,
    Details,
    GeographicOverview,
    InOverworld,
    Inactive,
    LocationMap,
    LocationResults,
    NearGeneratedDungeon,
    Open,
    OpenMap,
    Options,
    Search,
    Searching,
    Tamriel,
    TamrielProvinceSelected,
    TravelInformation,
    TravelPromptOpen,
    TravelSummary,
    Traveling,
    Travelling,
}
