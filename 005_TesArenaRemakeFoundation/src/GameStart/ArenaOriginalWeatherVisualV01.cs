/*
 * Lists weather visuals; None is zero, so an unset value reads as no weather.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaOriginalWeatherVisualV01
{
    None,
    Clear,
    Overcast,
    Rain,
    Snow,
    SnowCoveredOvercast,
    HeavySnow,
    LightSnow,
    DriftingSnow,
    BlizzardSnow,
}
