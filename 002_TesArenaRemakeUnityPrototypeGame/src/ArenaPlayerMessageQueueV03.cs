using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Messages of the current session in the order they were raised. An event of another session,
/// or one whose id does not follow the last accepted one, is refused.
/// </summary>
public sealed class ArenaPlayerMessageQueueV03
{
    private readonly List<ArenaPlayerMessageEventV03> events = new();

    public IReadOnlyList<ArenaPlayerMessageEventV03> Events => events;

    public bool TryEnqueue(ArenaPlayerMessageEventV03 messageEvent, long activeSessionId)
    {
        if (messageEvent == null || messageEvent.SessionId != activeSessionId) return false;
        if (events.Count > 0 && messageEvent.EventId <= events[events.Count - 1].EventId) return false;
        events.Add(messageEvent);
        return true;
    }

    public void ResetForSession() => events.Clear();
}
