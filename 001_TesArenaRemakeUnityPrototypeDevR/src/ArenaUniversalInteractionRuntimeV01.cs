namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// World interactions (levers, shrines, switches) as state transitions in the engine's route
    /// table, one entry per interaction and map generation.
    /// </summary>
    public static class ArenaUniversalInteractionRuntimeV01
    {
        public static bool Transition(
            TesArenaRemake.Foundation.GameStart.ArenaUniversalEngineStateV01 engines,
            string stableId,
            TesArenaRemake.Foundation.GameStart.ArenaUniversalInteractionKindV01 interactionKind,
            long mapGenerationId,
            string expectedState,
            string destinationState)
        {
            string key = "INTERACTION:" + interactionKind + ":" + mapGenerationId + ":" + stableId;
            return ArenaProductRouteStateStoreV01.Transition(engines, key, expectedState, destinationState);
        }
    }
}
