namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaHumanoidPresentationBundleV01
    {
    }
}
