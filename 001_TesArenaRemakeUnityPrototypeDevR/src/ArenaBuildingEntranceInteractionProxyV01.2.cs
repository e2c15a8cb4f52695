/*
 * Copies one building-entrance transition and its approach geometry into serialized fields on a
 * scene object, after checking that the two describe the same entrance. Bind is the only entry
 * point. It either copies every field or throws before changing any of them, so a rejected pair
 * leaves the earlier values intact.
 */
using System;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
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
            if (transition == null)
            {
                throw new ArgumentNullException(nameof(transition));
            }
            if (approach == null)
            {
                throw new ArgumentNullException(nameof(approach));
            }
            // Rejects the pair unless both share transition and level IDs, the kind is an interior
            // enter or exit, activation is contact-interact, the direction is one of four compass
            // letters, and the delta is one cell along a single axis; for example (1,0) passes,
            // while (1,1) sums to 2 and (0,0) to 0 and both throw.
            if (transition.TransitionId != approach.TransitionId ||
                transition.LevelId != approach.LevelId ||
                (transition.Kind != "INTERIOR_ENTER" && transition.Kind != "INTERIOR_EXIT") ||
                transition.ActivationPolicy != "CONTACT_INTERACT" ||
                (approach.Direction != "N" && approach.Direction != "E" &&
                 approach.Direction != "S" && approach.Direction != "W") ||
                Math.Abs(approach.DeltaX) + Math.Abs(approach.DeltaY) != 1)
            {
                throw new InvalidOperationException("BUILDING_ENTRANCE_INTERACTION_PROXY_BINDING_INVALID");
            }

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
}
