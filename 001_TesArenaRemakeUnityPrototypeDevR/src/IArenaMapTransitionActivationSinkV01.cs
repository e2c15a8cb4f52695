/*
 * Contract for a receiver that decides which colliders count as map transition entrants and tries
 * to activate a given transition.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public interface IArenaMapTransitionActivationSinkV01
    {
        bool IsMapTransitionEntrant(Collider entrant);

        bool TryActivateMapTransition(ArenaMapTransitionRuntimeV01 transition, Collider entrant);
    }
}
