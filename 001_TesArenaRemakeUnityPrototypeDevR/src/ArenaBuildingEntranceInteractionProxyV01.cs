/*
 * Stores, on a generated entrance object, one interior transition together with the cells beside
 * its facade. Bind checks that the transition and the approach belong together and describe a
 * contact-triggered interior enter or exit one cardinal step away, and only then copies their
 * values into the public fields.
 */
using System;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

// Generated marker for one building entrance. It records the bound interior
// transition and its approach cells.
[DisallowMultipleComponent]
public sealed class ArenaBuildingEntranceInteractionProxyV01 : MonoBehaviour
{
    public const string RuntimeId = "ARENA_BUILDING_ENTRANCE_INTERACTION_PROXY_V01";
    public string TransitionId = "";
    public string TransitionKind = "";
    public string LevelId = "";
    public string Direction = "";
    public int SourceX;
    public int SourceY;
    public int FacadeX;
    public int FacadeY;
    public int ApproachX;
    public int ApproachY;
    public int SourceToApproachDistance;
    public string FacadeCellId = "";
    public string ApproachCellId = "";
    public string Authority = "";

    public void Bind(ArenaNormalizedTransition transition, ArenaBuildingEntranceApproachV01 approach)
    {
        if (transition == null) throw new ArgumentNullException(nameof(transition));
        if (approach == null) throw new ArgumentNullException(nameof(approach));
        // The delta test demands a single cardinal step: (1,0) or (0,-1) sum to 1 and pass, while
        // a diagonal (1,1) sums to 2 and a zero delta sums to 0, so both throw. Every check runs
        // before any field is written, so a failed Bind leaves earlier values intact.
        if (transition.TransitionId != approach.TransitionId ||
            transition.LevelId != approach.LevelId ||
            transition.Kind is not ("INTERIOR_ENTER" or "INTERIOR_EXIT") ||
            transition.ActivationPolicy != "CONTACT_INTERACT" ||
            approach.Direction is not ("N" or "E" or "S" or "W") ||
            Math.Abs(approach.DeltaX) + Math.Abs(approach.DeltaY) != 1)
            throw new InvalidOperationException(
                "BUILDING_ENTRANCE_INTERACTION_PROXY_BINDING_INVALID");
        // Only the id, kind and level come from the transition; every other value is copied from
        // the approach.
        TransitionId = transition.TransitionId;
        TransitionKind = transition.Kind;
        LevelId = transition.LevelId;
        Direction = approach.Direction;
        SourceX = approach.SourceX;
        SourceY = approach.SourceY;
        FacadeX = approach.FacadeX;
        FacadeY = approach.FacadeY;
        ApproachX = approach.ApproachX;
        ApproachY = approach.ApproachY;
        SourceToApproachDistance = approach.SourceToApproachDistance;
        FacadeCellId = approach.FacadeCellId;
        ApproachCellId = approach.ApproachCellId;
        Authority = approach.Authority;
    }
}
