/*
 * Contract for a receiver that decides which colliders count as wilderness gate entrants and tries
 * to activate a given gate.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public interface IArenaWildernessGateActivationSinkV01
    {
        bool IsWildernessGateEntrant(Collider entrant);

        bool TryActivateWildernessGate(ArenaWildernessGateRuntimeV01 gate, Collider entrant);
    }
}
