namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaGeneratedHumanoidItemV01
    {
    }
}
