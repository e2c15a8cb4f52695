using System;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Builds the world-clock projection the map runtime shows from the product state: the
    /// date and time of the world clock, the day phase, and the weather of the weather band the
    /// current location lies in (WeatherByBand holds one weather byte per band).
    /// </summary>
    public static class ArenaWorldClockProductProjectionV02
    {
        public static ArenaWorldClockProjectionV02 Project(ArenaUniversalEngineStateV01 engines,
            ArenaWorldMapRuntimeStateV01 world, ArenaWorldLocationRegistryV02 locations,
            ArenaOriginalTravelTerrainV01 terrain)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            var time = ArenaOriginalWorldClockRuntimeV01.ProjectDateTime(world.WorldMinutes);
            var location = locations?.Locations.FirstOrDefault(value =>
                string.Equals(value.LocationId, world.CurrentLocationId, StringComparison.Ordinal));
            var province = location == null ? null : locations.Provinces.FirstOrDefault(value =>
                string.Equals(value.ProvinceId, location.ProvinceId, StringComparison.Ordinal));
            int band = -1;
            if (province != null)
            {
                var (x, y) = ArenaOriginalTravelRuntimeV03.Continental(province, location);
                band = ArenaOriginalTravelRuntimeV03.WeatherBand(locations, x, y);
            }
            // Weather bytes follow the visual enum's order after None (0 = Clear, 1 = Overcast …).
            int weather = band >= 0 && world.WeatherByBand != null && band < world.WeatherByBand.Count
                ? world.WeatherByBand[band] : 0;
            var visual = Enum.IsDefined(typeof(ArenaOriginalWeatherVisualV01), weather + 1)
                ? (ArenaOriginalWeatherVisualV01)(weather + 1) : ArenaOriginalWeatherVisualV01.Clear;
            return new ArenaWorldClockProjectionV02
            {
                WorldMinutes = world.WorldMinutes,
                DayIndex = (int)(time.AbsoluteDayIndex % ArenaOriginalWorldClockRuntimeV01.DaysPerYear),
                Hour = time.Hour,
                Minute = time.Minute,
                DayPhase = PhaseFor(time.Hour),
                ProvinceId = location?.ProvinceId ?? "",
                WeatherHookId = band < 0 ? "WEATHER:UNBANDED" : "WEATHER:BAND-" + band,
                WeatherPresentation = new ArenaOriginalWeatherPresentationV01
                {
                    Visual = visual,
                    DisplayCode = weather,
                },
            };
        }

        private static ArenaDayPhaseV02 PhaseFor(int hour) => hour switch
        {
            5 => ArenaDayPhaseV02.Dawn,
            >= 6 and < 18 => ArenaDayPhaseV02.Day,
            18 => ArenaDayPhaseV02.Dusk,
            _ => ArenaDayPhaseV02.Night,
        };
    }
}
