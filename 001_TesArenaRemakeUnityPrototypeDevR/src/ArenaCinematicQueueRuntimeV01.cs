using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Queues a cinematic event once per event, session and character: the queued entry is kept in
    /// the engine's route table under "CINEMATIC:event:session:character" with its trigger and
    /// post action.
    /// </summary>
    public static class ArenaCinematicQueueRuntimeV01
    {
        public static bool Enqueue(
            TesArenaRemake.Foundation.GameStart.ArenaUniversalEngineStateV01 engines,
            TesArenaRemake.Foundation.GameStart.ArenaCinematicQueueEntryV01 entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            if (string.IsNullOrWhiteSpace(entry.EventId)) return false;
            string key = "CINEMATIC:" + entry.EventId + ":" + entry.GameSessionGenerationId + ":" + entry.CharacterGenerationId;
            return ArenaProductRouteStateStoreV01.Require(engines).TryAdd(key, entry.TriggerId + "|" + entry.PostAction);
        }
    }
}
