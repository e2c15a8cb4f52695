/*
 * Moves a quest's state in the shared route table under the key "QUEST:" plus its id, so a quest
 * with no entry yet accepts any expected state. A blank id, a blank destination or a state
 * mismatch yields an uncommitted result with a code.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Quest states moved by product routes, kept in the engine's route table.</summary>
    public static class ArenaQuestStateRuntimeV01
    {
        public static ArenaQuestTransitionResultV01 Transition(
            TesArenaRemake.Foundation.GameStart.ArenaUniversalEngineStateV01 engines,
            string questId,
            string expectedState,
            string destinationState)
        {
            if (string.IsNullOrWhiteSpace(questId)) return new ArenaQuestTransitionResultV01(false, "QUEST AUTHORITY REQUIRED");
            return ArenaProductRouteStateStoreV01.Transition(engines, "QUEST:" + questId, expectedState, destinationState)
                ? new ArenaQuestTransitionResultV01(true, destinationState)
                : new ArenaQuestTransitionResultV01(false, "QUEST STATE UNCHANGED");
        }
    }
}
