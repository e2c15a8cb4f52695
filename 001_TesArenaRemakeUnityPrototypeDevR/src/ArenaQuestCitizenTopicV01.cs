namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaQuestCitizenTopicV01
    {
    }
}
