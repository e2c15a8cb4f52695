using System;
using System.Collections.Generic;
using System.IO;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The world's weather: one byte per weather band (the original player record keeps 36 of them),
/// each a weather code in the order of ArenaOriginalWeatherVisualV01 after None (0 clear,
/// 1 overcast … 6 light snow). The bands are drawn from the character's RPG random stream once per
/// game day; WeatherGenerationDay records the day the current bands belong to and
/// WeatherGenerationSequence counts the generations.
/// </summary>
public static class ArenaOriginalWeatherRuntimeV01
{
    public const int BandCount = 36;
    public const int WeatherCodeCount = 7;

    /// <summary>
    /// Generates the bands for the current day when the world has none yet (a new game or a save
    /// from before weather existed); an initialized world is left unchanged.
    /// </summary>
    public static void Initialize(ArenaWorldMapRuntimeStateV01 world, ArenaGlobalRpgStateV01 rpg)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        if (world.WeatherInitialized && world.WeatherByBand != null && world.WeatherByBand.Count == BandCount)
            return;
        Generate(world, rpg, Day(world.WorldMinutes));
        world.WeatherInitialized = true;
    }

    /// <summary>
    /// Draws new bands once when the span from startingWorldMinutes to endingWorldMinutes ends on
    /// a later day than the current bands; several days passed at once still draw once.
    /// </summary>
    public static void AdvanceAcrossTime(
        ArenaWorldMapRuntimeStateV01 world,
        ArenaGlobalRpgStateV01 rpg,
        long startingWorldMinutes,
        long endingWorldMinutes)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        if (startingWorldMinutes < 0 || endingWorldMinutes < startingWorldMinutes)
            throw new ArgumentOutOfRangeException(nameof(endingWorldMinutes));
        if (!world.WeatherInitialized)
        {
            Initialize(world, rpg);
            return;
        }
        long endingDay = Day(endingWorldMinutes);
        if (endingDay > world.WeatherGenerationDay)
            Generate(world, rpg, endingDay);
    }

    public static void Validate(ArenaWorldMapRuntimeStateV01 world)
    {
        if (world == null) throw new ArgumentNullException(nameof(world));
        if (!world.WeatherInitialized)
            return;
        if (world.WeatherByBand == null || world.WeatherByBand.Count != BandCount)
            throw new InvalidDataException("WORLD_WEATHER_BANDS_INVALID");
        foreach (byte value in world.WeatherByBand)
        {
            if (value >= WeatherCodeCount)
                throw new InvalidDataException("WORLD_WEATHER_CODE_INVALID");
        }
        if (world.WeatherGenerationDay < 0 || world.WeatherGenerationSequence < 1)
            throw new InvalidDataException("WORLD_WEATHER_GENERATION_INVALID");
    }

    private static long Day(long worldMinutes) => worldMinutes / ArenaOriginalWorldClockRuntimeV01.MinutesPerDay;

    private static void Generate(ArenaWorldMapRuntimeStateV01 world, ArenaGlobalRpgStateV01 rpg, long day)
    {
        var rng = new ArenaRpgRngV01(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
        var bands = new List<byte>(BandCount);
        for (int band = 0; band < BandCount; band++)
            bands.Add((byte)rng.NextBelow(WeatherCodeCount));
        rpg.RngState = rng.State;
        rpg.RngConsumptionCount = rng.ConsumptionCount;
        world.WeatherByBand = bands;
        world.WeatherGenerationDay = day;
        world.WeatherGenerationSequence++;
    }
}
