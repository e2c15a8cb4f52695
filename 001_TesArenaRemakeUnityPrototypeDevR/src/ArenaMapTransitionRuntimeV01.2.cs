/*
 * A component that carries one map transition's data and decides whether contact or input may fire
 * it. Bind copies a normalized transition into the fields, checks its metadata and resets all
 * runtime state. The entry points (trigger enter, interaction, special-wall contact and forward
 * collision) each filter on ActivationPolicy, and those that pass reach the private TryActivate.
 * TryActivate needs a bound activation sink: the sink decides whether the collider counts as the
 * entrant and whether the transition is accepted. Armed and RequiresPlayerExitBeforeRearm together
 * gate activation; suppression stays in place until an exit path clears it. For building
 * entrances, the component also keeps the selected approach cell for return placement and a
 * one-shot lockpick authorization.
 */
using System;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaMapTransitionRuntimeV01 : MonoBehaviour
    {
        public string TransitionId = "";
        public string LevelId = "";
        public int SourceX;
        public int SourceY;
        public string Kind = "";
        public string DestinationId = "";
        public string SourceAssetId = "";
        public string Authority = "";
        /// <summary>
        /// Bind overwrites this default and throws for anything other than the three policies it
        /// recognises.
        /// </summary>
        public string ActivationPolicy = "CONTACT_TRIGGER_ON_ENTER";
        /// <summary>
        /// -1 means no approach cell; Bind maps a null source approach coordinate to -1.
        /// </summary>
        public int SourceApproachX = -1;
        public int SourceApproachY = -1;
        public string SourceApproachDirection = "";
        public int HeadingDelta512;
        public string ReciprocityPolicy = "";
        public Transform CoordinateMapRoot;
        /// <summary>
        /// TryActivate fires only when Armed is true and RequiresPlayerExitBeforeRearm is false.
        /// </summary>
        public bool Armed = true;
        public bool RequiresPlayerExitBeforeRearm;
        /// <summary>
        /// Counted only after the arming, sink and entrant checks pass; AcceptedActivationCount
        /// grows only when the sink also accepts.
        /// </summary>
        public int ActivationAttemptCount;
        public int AcceptedActivationCount;
        private IArenaMapTransitionActivationSinkV01 activationSink;
        [NonSerialized] public ArenaBuildingAccessBindingV01 BuildingAccess;
        /// <summary>
        /// The selected approach counts as unset while either coordinate is -1 or either string is
        /// empty; TryResolveSelectedReciprocalReturn then returns false.
        /// </summary>
        private int selectedInteractionApproachX = -1;
        private int selectedInteractionApproachY = -1;
        private string selectedInteractionApproachDirection = "";
        private string selectedInteractionApproachCellId = "";
        private bool buildingLockpickAuthorization;

        public void Bind(ArenaNormalizedTransition transition)
        {
            TransitionId = transition.TransitionId;
            LevelId = transition.LevelId;
            SourceX = transition.X;
            SourceY = transition.Y;
            Kind = transition.Kind;
            DestinationId = transition.DestinationId;
            SourceAssetId = transition.SourceAssetId;
            Authority = transition.Authority;
            ActivationPolicy = transition.ActivationPolicy;
            SourceApproachX = transition.SourceApproachX ?? -1;
            SourceApproachY = transition.SourceApproachY ?? -1;
            SourceApproachDirection = transition.SourceApproachDirection;
            HeadingDelta512 = transition.HeadingDelta512;
            ReciprocityPolicy = transition.ReciprocityPolicy;
            BuildingAccess = transition.BuildingAccess;
            if (ActivationPolicy != "CONTACT_TRIGGER_ON_ENTER"
                && ActivationPolicy != "CONTACT_INTERACT"
                && ActivationPolicy != "FORWARD_COLLISION_SPECIAL_WALL")
                throw new InvalidOperationException("MAP_TRANSITION_ACTIVATION_POLICY_UNSUPPORTED:"
                    + ActivationPolicy);
            if (string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal))
            {
                // The approach cell must be orthogonally adjacent to the source cell. Example:
                // source (5,5) with approach (5,4) gives offset (0,-1), which is "N"; approach
                // (6,5) gives "E". A diagonal or distant approach, including the -1 default, gives
                // "" and fails the check below.
                var expectedApproachDirection = SourceApproachX - SourceX == 0 && SourceApproachY - SourceY == -1 ? "N"
                    : SourceApproachX - SourceX == 1 && SourceApproachY - SourceY == 0 ? "E"
                    : SourceApproachX - SourceX == 0 && SourceApproachY - SourceY == 1 ? "S"
                    : SourceApproachX - SourceX == -1 && SourceApproachY - SourceY == 0 ? "W" : "";
                // A special wall needs a recognised adjacent approach, a stored direction equal to
                // the one derived from the coordinates, HeadingDelta512 of exactly 256, and one of
                // the two reciprocity policies.
                if (expectedApproachDirection.Length == 0
                    || !string.Equals(SourceApproachDirection, expectedApproachDirection, StringComparison.Ordinal)
                    || HeadingDelta512 != 256
                    || (ReciprocityPolicy != "RECIPROCAL_MARKER_REQUIRED"
                        && ReciprocityPolicy != "SOURCE_VALID_ONE_WAY"))
                    throw new InvalidOperationException("MAP_TRANSITION_SOURCE_WALL_METADATA_INVALID:" + TransitionId);
            }
            if (BuildingAccess != null)
            {
                BuildingAccess.Validate();
                // Building access is allowed only on INTERIOR_ENTER transitions whose destination
                // starts with "<BuildingInstanceId>:arrival:"; for example, building "b1" needs a
                // destination such as "b1:arrival:main".
                if (!string.Equals(Kind, "INTERIOR_ENTER", StringComparison.Ordinal)
                    || !DestinationId.StartsWith(BuildingAccess.BuildingInstanceId + ":arrival:",
                        StringComparison.Ordinal))
                    throw new InvalidOperationException("MAP_TRANSITION_BUILDING_ACCESS_OWNER_INVALID:" + TransitionId);
            }
            // Resets arming, the lockpick flag and the selected approach, so the component starts
            // fresh each time Bind runs.
            Armed = true; RequiresPlayerExitBeforeRearm = false; buildingLockpickAuthorization = false;
            selectedInteractionApproachX = -1; selectedInteractionApproachY = -1;
            selectedInteractionApproachDirection = "";
            selectedInteractionApproachCellId = "";
        }

        public void SelectInteractionApproach(ArenaBuildingEntranceInteractionProxyV01 proxy)
        {
            // The proxy must name this transition and level, a cardinal direction and a non-blank
            // cell id; anything else throws before any state changes.
            if (proxy == null || proxy.TransitionId != TransitionId || proxy.LevelId != LevelId
                || proxy.Direction is not ("N" or "E" or "S" or "W")
                || string.IsNullOrWhiteSpace(proxy.ApproachCellId))
                throw new InvalidOperationException("BUILDING_INTERACTION_APPROACH_IDENTITY_INVALID:" + TransitionId);
            selectedInteractionApproachX = proxy.ApproachX;
            selectedInteractionApproachY = proxy.ApproachY;
            selectedInteractionApproachDirection = proxy.Direction;
            selectedInteractionApproachCellId = proxy.ApproachCellId;
            // For CONTACT_INTERACT, selecting an approach also clears a pending exit requirement
            // and rearms. Other policies keep their suppression.
            if (ActivationPolicy == "CONTACT_INTERACT"
                && RequiresPlayerExitBeforeRearm)
            {
                RequiresPlayerExitBeforeRearm = false;
                Armed = true;
            }
        }

        public bool TryResolveSelectedReciprocalReturn(out ArenaBuildingReturnPlacementV01 placement)
        {
            if (selectedInteractionApproachX < 0 || selectedInteractionApproachY < 0
                || selectedInteractionApproachDirection.Length == 0
                || selectedInteractionApproachCellId.Length == 0)
            {
                placement = null;
                return false;
            }
            // Succeeds only once an approach has been selected since the last Bind.
            placement = ArenaBuildingEntranceApproachResolverV01.ResolveReciprocalReturnPlacement(
                selectedInteractionApproachX, selectedInteractionApproachY,
                selectedInteractionApproachDirection, selectedInteractionApproachCellId);
            return true;
        }

        public ArenaBuildingAccessDecisionV01 EvaluateBuildingAccess(long worldMinutes)
        {
            if (BuildingAccess == null)
                throw new InvalidOperationException("MAP_TRANSITION_BUILDING_ACCESS_NOT_BOUND:" + TransitionId);
            // Needs BuildingAccess from Bind; without it this throws instead of returning a
            // decision.
            return ArenaBuildingAccessPolicyRuntimeV01.Evaluate(BuildingAccess, worldMinutes);
        }

        public void ArmOneShotBuildingLockpickAuthorization(long? worldMinutes = null)
        {
            // Throws unless access is bound and the policy runtime allows a lockpick attempt;
            // worldMinutes is passed through unchanged, including null.
            if (BuildingAccess == null || !ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                    BuildingAccess, worldMinutes))
            {
                throw new InvalidOperationException(
                    "MAP_TRANSITION_BUILDING_LOCKPICK_AUTHORITY_INVALID:" + TransitionId);
            }
            buildingLockpickAuthorization = true;
        }

        /// <summary>
        /// Reading the flag also clears it, so one authorization can be consumed at most once.
        /// </summary>
        public bool ConsumeOneShotBuildingLockpickAuthorization()
        {
            var authorized = buildingLockpickAuthorization;
            buildingLockpickAuthorization = false;
            return authorized;
        }

        public void ClearOneShotBuildingLockpickAuthorization() => buildingLockpickAuthorization = false;

        public void BindActivationSink(IArenaMapTransitionActivationSinkV01 sink) => activationSink = sink;

        /// <summary>
        /// Leaves the transition disarmed until RefreshContactTriggerRearmOnExit or
        /// RefreshForwardCollisionRearm clears the exit requirement.
        /// </summary>
        public void SuppressUntilPlayerExit()
        {
            Armed = false;
            RequiresPlayerExitBeforeRearm = true;
        }

        /// <summary>
        /// Does nothing while an exit is still required, so a suppression outlasts a failed
        /// activation.
        /// </summary>
        public void RearmAfterFailedActivation()
        {
            if (!RequiresPlayerExitBeforeRearm)
                Armed = true;
        }

        public bool TryActivateFromInteraction(Collider entrant)
        {
            // A DUNGEON_EXIT special wall can also be used by interaction, but the entrant must
            // still stand in the source approach cell.
            if (string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL", StringComparison.Ordinal)
                && string.Equals(Kind, "DUNGEON_EXIT", StringComparison.Ordinal))
            {
                RefreshForwardCollisionRearm(entrant);
                if (!IsInSourceApproachCell(entrant))
                    return false;
                return TryActivate(entrant);
            }
            if (!string.Equals(ActivationPolicy, "CONTACT_INTERACT", StringComparison.Ordinal))
                return false;
            return TryActivate(entrant);
        }

        public bool TryActivateFromCollider(Collider entrant)
        {
            if (!string.Equals(ActivationPolicy, "CONTACT_TRIGGER_ON_ENTER", StringComparison.Ordinal))
                return false;
            return TryActivate(entrant);
        }

        public bool TryActivateFromSpecialWallContact(Collider entrant)
        {
            if (!string.Equals(ActivationPolicy,
                    "FORWARD_COLLISION_SPECIAL_WALL", StringComparison.Ordinal)
                || entrant == null)
                return false;
            // Rearming is refreshed first, so an entrant that has left the approach cell and come
            // back can fire again on the same contact.
            RefreshForwardCollisionRearm(entrant);
            if (!IsInSourceApproachCell(entrant))
                return false;
            return TryActivate(entrant);
        }

        /// <summary>
        /// For special walls only: clears the exit requirement once the recognised entrant is
        /// outside the source approach cell. While the entrant stays in the cell, or when no sink
        /// is bound, suppression remains.
        /// </summary>
        public void RefreshForwardCollisionRearm(Collider entrant)
        {
            if (!string.Equals(ActivationPolicy,
                    "FORWARD_COLLISION_SPECIAL_WALL", StringComparison.Ordinal)
                || !RequiresPlayerExitBeforeRearm
                || activationSink == null
                || entrant == null
                || !activationSink.IsMapTransitionEntrant(entrant)
                || IsInSourceApproachCell(entrant))
                return;
            RequiresPlayerExitBeforeRearm = false;
            Armed = true;
        }

        public bool TryActivateFromForwardCollision(Collider entrant, Vector3 worldForward, float forwardIntent)
        {
            // Only positive forward intent counts, so standing still or backing into the wall
            // never activates it.
            if (!string.Equals(ActivationPolicy,
                    "FORWARD_COLLISION_SPECIAL_WALL", StringComparison.Ordinal)
                || forwardIntent <= 0f || entrant == null)
                return false;
            RefreshForwardCollisionRearm(entrant);
            if (!IsInSourceApproachCell(entrant))
                return false;
            var map = ResolveMapFrame();
            if (map == null)
                return false;
            var mapLocalForward = ArenaUnityCoordinateBridgeV01.UnityWorldDirectionToMapLocal(map, worldForward);
            // The vertical component is dropped so that looking up or down does not change the
            // heading test; a purely vertical forward becomes near zero and is rejected.
            mapLocalForward.y = 0;
            if (mapLocalForward.sqrMagnitude <= 0.000001f)
                return false;
            mapLocalForward.Normalize();
            // Map x maps to Unity x and map y maps to z. Example: approach (5,4) and source (5,5)
            // give (0,0,1), pointing from the approach cell into the wall.
            var sourceDirection = new Vector3(SourceX - SourceApproachX, 0f,
                SourceY - SourceApproachY);
            sourceDirection.Normalize();
            // 0.70710677 is cos 45°, so the flattened forward must be within 45° of the direction
            // into the wall.
            if (Vector3.Dot(mapLocalForward, sourceDirection) < 0.70710677f)
                return false;
            return TryActivate(entrant);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Special walls route trigger contact through the approach-cell check; every other
            // policy uses plain trigger activation, which only CONTACT_TRIGGER_ON_ENTER accepts.
            if (string.Equals(ActivationPolicy,
                    "FORWARD_COLLISION_SPECIAL_WALL", StringComparison.Ordinal))
                TryActivateFromSpecialWallContact(other);
            else
                TryActivateFromCollider(other);
        }

        public static bool IsOwnedByCanonicalPlayerHierarchy(Transform canonicalPlayerRoot,
            Collider entrant)
        {
            // Contact belongs to the whole character, not incidental child colliders.
            return canonicalPlayerRoot != null && entrant != null
                && (entrant.transform == canonicalPlayerRoot
                    || entrant.transform.IsChildOf(canonicalPlayerRoot));
        }

        private bool TryActivate(Collider entrant)
        {
            // Copied once so the same sink answers both the entrant check and the activation.
            var sink = activationSink;
            if (!Armed || RequiresPlayerExitBeforeRearm || sink == null
                || entrant == null || !sink.IsMapTransitionEntrant(entrant))
                return false;
            ActivationAttemptCount++;
            if (sink.TryActivateMapTransition(this, entrant))
            {
                // Acceptance disarms without setting RequiresPlayerExitBeforeRearm, so the exit
                // paths cannot rearm it; Bind, RearmAfterFailedActivation or an exit after
                // SuppressUntilPlayerExit can.
                Armed = false;
                AcceptedActivationCount++;
                return true;
            }
            return false;
        }

        private Transform ResolveMapFrame()
        {
            if (CoordinateMapRoot != null)
                return CoordinateMapRoot;
            // Without an explicit CoordinateMapRoot, the map frame is the grandparent transform.
            // With no parent, the result is null, and callers treat that as not in the cell or as
            // no activation.
            return transform.parent == null ? null : transform.parent.parent;
        }

        private bool IsInSourceApproachCell(Collider entrant)
        {
            var map = ResolveMapFrame();
            if (map == null)
                return false;
            var cell = ArenaUnityCoordinateBridgeV01.UnityWorldToCell(map, entrant.transform.position);
            // The entrant's transform position is turned into a cell and must equal the approach
            // cell exactly.
            return cell.x == SourceApproachX && cell.y == SourceApproachY;
        }

        public void RefreshContactTriggerRearmOnExit(Collider entrant)
        {
            // This check ignores ActivationPolicy, so leaving the trigger clears the exit
            // requirement for any policy once the sink recognises the collider.
            if (!RequiresPlayerExitBeforeRearm || activationSink == null
                || entrant == null || !activationSink.IsMapTransitionEntrant(entrant))
                return;
            RequiresPlayerExitBeforeRearm = false;
            Armed = true;
        }

        private void OnTriggerExit(Collider other) => RefreshContactTriggerRearmOnExit(other);
    }
}
