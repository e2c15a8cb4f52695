using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Checks that a world location registry has the shape CITYDATA.65 gives it: nine province blocks
/// (indices 0-8) of 48 slots each (1228 bytes: a 28-byte header and 25-byte slots), each slot held
/// by at most one active location, settlements (slots 0-31) being city-states, towns or villages
/// with a name, and every location's province known to the registry.
/// </summary>
public static class ArenaCityData65DecoderV01
{
    public const int ProvinceCount = 9;
    public const int SlotsPerProvince = 48;
    public const int SettlementSlotCount = 32;

    public static void Validate(ArenaWorldLocationRegistryV02 world)
    {
        if (world is null) throw new ArgumentNullException(nameof(world));
        var taken = new HashSet<(int Province, int Slot)>();
        foreach (var location in world.Locations.Where(value => value.Active && !value.IsBootstrapLocation))
        {
            if (location.ProvinceIndex is < 0 or >= ProvinceCount || location.SourceSlot is < 0 or >= SlotsPerProvince)
                throw new InvalidDataException("CITYDATA65_LOCATION_SLOT_INVALID:" + location.LocationId);
            if (!taken.Add((location.ProvinceIndex, location.SourceSlot)))
                throw new InvalidDataException("CITYDATA65_LOCATION_SLOT_DUPLICATE:" + location.LocationId);
            if (location.SourceSlot < SettlementSlotCount
                && (location.LocationClass is not (ArenaWorldLocationClassV02.CityState or ArenaWorldLocationClassV02.Town or ArenaWorldLocationClassV02.Village)
                    || string.IsNullOrWhiteSpace(location.SourceName)))
                throw new InvalidDataException("CITYDATA65_SETTLEMENT_INVALID:" + location.LocationId);
            world.RequireProvince(location.ProvinceId);
        }
    }
}
