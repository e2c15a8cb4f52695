namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaQuestTransitionResultV01
    {
    }
}
