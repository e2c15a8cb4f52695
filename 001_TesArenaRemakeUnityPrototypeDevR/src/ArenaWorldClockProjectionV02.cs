namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The world clock as the map runtime shows it: absolute minutes, the day of the year, the
    /// time of day, and the weather of the active province.
    /// </summary>
    public sealed class ArenaWorldClockProjectionV02
    {
        public long WorldMinutes { get; init; }
        public int DayIndex { get; init; }
        public int Hour { get; init; }
        public int Minute { get; init; }
        public TesArenaRemake.Foundation.GameStart.ArenaDayPhaseV02 DayPhase { get; init; }
        public string ProvinceId { get; init; } = "";
        public string WeatherHookId { get; init; } = "";
        public ArenaOriginalWeatherPresentationV01 WeatherPresentation { get; init; } = new ArenaOriginalWeatherPresentationV01();
    }
}
