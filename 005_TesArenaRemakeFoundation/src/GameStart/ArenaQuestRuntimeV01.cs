using System;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The quest runtime's presentation queue: a quest event queues text and audio requests on the
/// runtime state, and the presentation completes each one once, by its event id.
/// </summary>
public static class ArenaQuestRuntimeV01
{
    /// <summary>
    /// Removes the pending text request of eventId and records the event as presented. False when
    /// no such request is pending, so a request is never completed twice.
    /// </summary>
    public static bool CompleteText(ArenaQuestRuntimeStateV01 state, string eventId)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var pending = state.PendingTextRequests.FirstOrDefault(value =>
            string.Equals(value.EventId, eventId, StringComparison.Ordinal));
        if (pending == null)
            return false;
        state.PendingTextRequests.Remove(pending);
        if (!state.PresentedTextEventIds.Contains(eventId, StringComparer.Ordinal))
            state.PresentedTextEventIds.Add(eventId);
        return true;
    }

    /// <summary>
    /// The provinces whose artifact quest the runtime already holds, one bit per province index
    /// (bit 0 province 0 … bit 8 the Imperial Province). Instances outside 0 to 8 add nothing.
    /// </summary>
    public static ushort ArtifactSelectionHistory(ArenaQuestRegistryV01 registry, ArenaQuestRuntimeStateV01 state)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (state == null) throw new ArgumentNullException(nameof(state));
        int mask = 0;
        foreach (ArenaQuestInstanceRuntimeStateV01 instance in state.QuestInstances.Values)
        {
            bool artifact = instance.Family is ArenaQuestFamilyV01.Artifact or ArenaQuestFamilyV01.ArtifactQuest
                or ArenaQuestFamilyV01.ArtifactFetch or ArenaQuestFamilyV01.ArtifactRetrieval;
            if (artifact && instance.SourceProvinceIndex is >= 0 and < 9)
                mask |= 1 << instance.SourceProvinceIndex;
        }
        return (ushort)mask;
    }

    /// <summary>Removes the pending audio request of eventId; false when none is pending.</summary>
    public static bool CompleteAudio(ArenaQuestRuntimeStateV01 state, string eventId)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var pending = state.PendingAudioRequests.FirstOrDefault(value =>
            string.Equals(value.EventId, eventId, StringComparison.Ordinal));
        if (pending == null)
            return false;
        state.PendingAudioRequests.Remove(pending);
        return true;
    }
}
