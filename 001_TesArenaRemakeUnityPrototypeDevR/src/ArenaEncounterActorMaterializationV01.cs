using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The actors an encounter produced, with the state and draw count of the generator after
    /// their construction drew from it.
    /// </summary>
    public sealed class ArenaEncounterActorMaterializationV01
    {
        public IReadOnlyList<ArenaActorInstance> Actors { get; }
        public uint ConstructorFullRngPoststate { get; }
        public ulong ConstructorFullRngConsumptionCount { get; }

        public ArenaEncounterActorMaterializationV01(IReadOnlyList<ArenaActorInstance> actors,
            uint constructorFullRngPoststate, ulong constructorFullRngConsumptionCount)
        {
            Actors = actors ?? Array.Empty<ArenaActorInstance>();
            ConstructorFullRngPoststate = constructorFullRngPoststate;
            ConstructorFullRngConsumptionCount = constructorFullRngConsumptionCount;
        }
    }
}
