using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// What the original audio follows at a moment: the map and its family, the location and world
/// time, the weather shown, whether hostiles are fighting, and the shell panel that is open.
/// </summary>
public sealed record ArenaOriginalAudioContextV01(
    string MapId,
    string MapFamily,
    string DisplayName,
    string LocationId,
    long WorldMinutes,
    ArenaOriginalWeatherVisualV01 WeatherVisual,
    bool HostileCombat,
    string ProductPanel);
