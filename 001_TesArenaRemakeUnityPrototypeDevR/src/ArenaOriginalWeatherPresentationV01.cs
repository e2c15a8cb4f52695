using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// How the current weather is shown: its visual, the original display code (bit 7 and the
    /// low bits, 2 being a storm), and the number and palette colour of precipitation particles.
    /// </summary>
    public sealed class ArenaOriginalWeatherPresentationV01
    {
        public ArenaOriginalWeatherVisualV01 Visual { get; init; }
        public int DisplayCode { get; init; }
        public int PrecipitationCount { get; init; }
        public int PrecipitationPaletteIndex { get; init; }
        /// <summary>The palette the weather tints the scene with; empty for the map's own.</summary>
        public string PaletteResourceId { get; init; } = "";
        public bool UsesDrearyPalette { get; init; }
        public bool HasPrecipitation => PrecipitationCount > 0;
    }
}
