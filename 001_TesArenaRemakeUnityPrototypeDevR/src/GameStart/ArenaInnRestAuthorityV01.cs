using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Resting in a city: it is allowed only in a room the player has paid for at the inn of the
/// current map. A service belongs to the current map when its stable id names that map: the
/// controller's OpenService keys a service "SERVICE:map:level:instance".
/// </summary>
public static class ArenaInnRestAuthorityV01
{
    public static bool IsCityRestContext(string mapFamily)
    {
        return !string.IsNullOrEmpty(mapFamily) && mapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal);
    }

    public static bool HasActiveRoomInCurrentInn(ArenaCommerceStateV01 commerce, string mapId, uint worldMinutes)
    {
        if (commerce?.Services == null || string.IsNullOrEmpty(mapId)) return false;
        foreach (var service in commerce.Services.Values)
        {
            if (service != null
                && (service.Family == ArenaServiceFamilyV01.Inn || service.Family == ArenaServiceFamilyV01.Innkeeper || service.Family == ArenaServiceFamilyV01.Tavern)
                && service.ServiceStableId.StartsWith("SERVICE:" + mapId + ":", StringComparison.Ordinal)
                && service.RoomPaidUntil > worldMinutes)
                return true;
        }
        return false;
    }

    public static bool InCityWithoutActiveRoom(ArenaCommerceStateV01 commerce, string mapId, string mapFamily, uint worldMinutes)
    {
        return IsCityRestContext(mapFamily) && !HasActiveRoomInCurrentInn(commerce, mapId, worldMinutes);
    }
}
