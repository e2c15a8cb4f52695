namespace TesArenaRemake.Foundation.GameStart;

/// <summary>Quest music waiting to play: the event that raised it and the quest audio event it plays.</summary>
public sealed class ArenaQuestAudioRequestV01
{
    public string EventId { get; set; } = "";
    public string AudioEventId { get; set; } = "";
}
