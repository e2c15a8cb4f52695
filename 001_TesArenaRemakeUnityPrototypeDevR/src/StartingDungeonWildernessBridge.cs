/*
 * Declares the contracts that transition and wilderness gate runtimes use to hand a contacting
 * collider to a sink. Each sink first decides whether the collider counts as an entrant, then
 * attempts the activation and reports success as a bool.
 */
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public interface IArenaMapTransitionActivationSinkV01
    {
        bool IsMapTransitionEntrant(Collider entrant);
        bool TryActivateMapTransition(ArenaMapTransitionRuntimeV01 transition, Collider entrant);
    }

    /// <summary>
    /// Direction of travel through a wilderness gate, either out of a settlement or back into one.
    /// </summary>
    public enum ArenaWildernessGateDirectionV01
    {
        SettlementToWilderness,
        WildernessToSettlement,
    }

    public interface IArenaWildernessGateActivationSinkV01
    {
        bool IsWildernessGateEntrant(Collider entrant);
        bool TryActivateWildernessGate(ArenaWildernessGateRuntimeV01 gate, Collider entrant);
    }
}
