namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaOriginalWeatherPresentationV01
    {
    }
}
