using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// The map environment owns the sun, RenderSettings and the shared fog globals. No original
/// files are loaded, so the classic sky stays unconfigured and daylight follows the hour.
/// </summary>
[Collection("Unity stand-in")]
public sealed class MapEnvironmentTests : IDisposable
{
    /// <summary>
    /// Hour 23 at night with clear weather, and a precipitation palette index of -1 to mean no
    /// precipitation; WorldMinutes of 23 * 60 = 1380 agrees with the hour.
    /// </summary>
    private static readonly ArenaWorldClockProjectionV02 ClearNight = new ArenaWorldClockProjectionV02
    {
        WorldMinutes = 23 * 60,
        Hour = 23,
        DayPhase = ArenaDayPhaseV02.Night,
        WeatherHookId = "WEATHER:BAND-0",
        WeatherPresentation = new ArenaOriginalWeatherPresentationV01
        {
            Visual = ArenaOriginalWeatherVisualV01.Clear,
            PrecipitationPaletteIndex = -1
        }
    };

    private readonly ArenaMapPresentationProfileV01 profile;

    public MapEnvironmentTests()
    {
        StandInPlayerLoop.Reset();
        ArenaMapEnvironmentRuntimeV01.ResetActiveOwnerForTests();
        profile = ScriptableObject.CreateInstance<ArenaMapPresentationProfileV01>();
    }

    public void Dispose()
    {
        ArenaMapEnvironmentRuntimeV01.ResetActiveOwnerForTests();
        StandInPlayerLoop.Reset();
    }

    /// <summary>
    /// Gives each map its own GameObject, configured from the contract resolved for the family
    /// string; the environment stays inactive until the test calls Activate.
    /// </summary>
    private static ArenaMapEnvironmentRuntimeV01 Environment(string mapId, string family)
    {
        var runtime = new GameObject(mapId).AddComponent<ArenaMapEnvironmentRuntimeV01>();
        runtime.Configure(mapId, ArenaMapEnvironmentContractV01.Resolve(family));
        return runtime;
    }

    [Fact]
    public void ACityActivatedAgainAtNightKeepsItsSunOff()
    {
        var city = Environment("CITY", "SETTLEMENT_CITY");
        city.Activate(profile);
        city.ApplyWorldClock(ClearNight);
        // Deactivating and activating again is the path under test; the sun is read only after the
        // second clock update.
        city.Deactivate();

        city.Activate(profile);
        city.ApplyWorldClock(ClearNight);

        Assert.False(city.ExteriorSun.enabled);
    }

    [Fact]
    public void AnInteriorEnteredFromTheNightWildernessHasNoHorizonFog()
    {
        var wilderness = Environment("WILD", "WILDERNESS_COMPOSITION_BASE");
        wilderness.Activate(profile);
        wilderness.ApplyWorldClock(ClearNight);
        // This guard confirms the wilderness really raised the fog blend, so the zero asserted
        // below shows the interior cleared it and did not merely leave it unset.
        Assert.True(Shader.GetGlobalFloat(ArenaMapEnvironmentRuntimeV01.ExteriorHorizonFogBlendShaderProperty) > 0f);

        // The wilderness is never deactivated; activating the interior alone must take over the
        // globals.
        Environment("INN", "LOCATION_OWNED_SERVICE_INTERIOR").Activate(profile);

        Assert.Equal(0f, Shader.GetGlobalFloat(ArenaMapEnvironmentRuntimeV01.ExteriorHorizonFogBlendShaderProperty));
    }
}
