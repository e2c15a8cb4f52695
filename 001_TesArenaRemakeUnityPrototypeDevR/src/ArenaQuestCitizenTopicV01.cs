namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A quest topic a citizen can be asked about: its id and the label shown in the menu.</summary>
    public sealed record ArenaQuestCitizenTopicV01(string TopicId, string Label);
}
