/*
 * A map transition trigger that copies one normalized transition in Bind, decides when a player
 * collider may fire it, and hands the actual transition to a bound activation sink. It supports
 * three activation policies: contact on trigger enter, explicit interaction, and forward collision
 * against a special wall; the special-wall policy also requires the entrant to stand in a source
 * approach cell. Armed and RequiresPlayerExitBeforeRearm gate every activation: an accepted
 * activation disarms the trigger, and SuppressUntilPlayerExit blocks it until a trigger exit,
 * leaving the approach cells, or a new interaction approach lifts the block. Nothing can fire
 * until BindActivationSink has supplied a sink. Building entrances also carry access evaluation
 * and a one-shot lockpick flag.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Typed source trigger. DestinationId is the exclusive activation target.
    /// </summary>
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
        public string ActivationPolicy = "CONTACT_TRIGGER_ON_ENTER";
        /// <summary>
        /// -1 means there is no approach cell; Bind maps a null value to -1.
        /// </summary>
        public int SourceApproachX = -1;
        public int SourceApproachY = -1;
        public string SourceApproachDirection = "";
        /// <summary>
        /// Extra cells, besides SourceApproachX/Y, from which a special wall can fire; Bind rejects
        /// them for every other policy.
        /// </summary>
        ArenaSourceApproachCellV01[] additionalSourceApproaches
            = Array.Empty<ArenaSourceApproachCellV01>();
        public int HeadingDelta512;
        public string ReciprocityPolicy = "";
        /// <summary>
        /// Cleared after an accepted activation; TryActivate refuses while it is false.
        /// </summary>
        public bool Armed = true;
        /// <summary>
        /// While true, activation is blocked even when Armed is set, until an exit or a new
        /// approach selection clears it.
        /// </summary>
        public bool RequiresPlayerExitBeforeRearm;
        /// <summary>
        /// Counts only the attempts that passed TryActivate's gate and reached the sink;
        /// AcceptedActivationCount counts those the sink accepted.
        /// </summary>
        public int ActivationAttemptCount;
        public int AcceptedActivationCount;
        /// <summary>
        /// An optional explicit map frame for cell math; when null, the grandparent transform is
        /// used.
        /// </summary>
        public Transform CoordinateMapRoot;
        [NonSerialized] public ArenaBuildingAccessBindingV01 BuildingAccess;
        /// <summary>
        /// These fields hold the approach picked through SelectInteractionApproach; -1 and empty
        /// strings mean none is selected.
        /// </summary>
        int selectedInteractionApproachX = -1;
        int selectedInteractionApproachY = -1;
        string selectedInteractionApproachDirection = "";
        string selectedInteractionApproachCellId = "";
        bool buildingLockpickAuthorization;
        IArenaMapTransitionActivationSinkV01 activationSink;

        /// <summary>
        /// Copies the transition, validates the metadata for its policy, then resets arming,
        /// lockpick and selected-approach state so a reused component starts clean. When it throws,
        /// the copied fields keep their new values but the reset at the end does not run.
        /// </summary>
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
            // ToArray takes a separate array, so later changes to the source collection do not
            // reach this trigger; null becomes empty.
            additionalSourceApproaches = transition.AdditionalSourceApproaches?.ToArray()
                ?? Array.Empty<ArenaSourceApproachCellV01>();
            HeadingDelta512 = transition.HeadingDelta512;
            ReciprocityPolicy = transition.ReciprocityPolicy;
            BuildingAccess = transition.BuildingAccess;
            if (ActivationPolicy != "CONTACT_TRIGGER_ON_ENTER" &&
                ActivationPolicy != "CONTACT_INTERACT" &&
                ActivationPolicy != "FORWARD_COLLISION_SPECIAL_WALL")
            {
                throw new InvalidOperationException(
                    "MAP_TRANSITION_ACTIVATION_POLICY_UNSUPPORTED:" + ActivationPolicy);
            }
            if (string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal))
            {
                // The approach cell must be an orthogonal neighbour of the source, and its side
                // gives the direction. With source (5,5), approach (5,4) gives "N" and (6,5) gives
                // "E"; a diagonal such as (6,4) gives "" and Bind throws.
                string expectedDirection =
                    SourceApproachX == SourceX && SourceApproachY == SourceY - 1 ? "N" :
                    SourceApproachX == SourceX + 1 && SourceApproachY == SourceY ? "E" :
                    SourceApproachX == SourceX && SourceApproachY == SourceY + 1 ? "S" :
                    SourceApproachX == SourceX - 1 && SourceApproachY == SourceY ? "W" :
                    "";
                // Rejects a wall if no direction can be derived, if the additional cells fail
                // their own check, if the stored direction disagrees, if the heading delta isn't
                // 256, or if the reciprocity policy is outside the two accepted values.
                if (expectedDirection.Length == 0 ||
                    !ArenaSourceApproachCellV01.AreValidAdditionalApproaches(
                        SourceX, SourceY, SourceApproachX, SourceApproachY,
                        additionalSourceApproaches) ||
                    !string.Equals(SourceApproachDirection, expectedDirection.ToString(),
                        StringComparison.Ordinal) ||
                    HeadingDelta512 != 256 ||
                    (ReciprocityPolicy != "RECIPROCAL_MARKER_REQUIRED" &&
                     ReciprocityPolicy != "SOURCE_VALID_ONE_WAY"))
                {
                    throw new InvalidOperationException(
                        "MAP_TRANSITION_SOURCE_WALL_METADATA_INVALID:" + TransitionId);
                }
            }
            else if (additionalSourceApproaches.Length != 0)
            {
                throw new InvalidOperationException(
                    "MAP_TRANSITION_SOURCE_WALL_METADATA_INVALID:" + TransitionId);
            }
            if (BuildingAccess != null)
            {
                BuildingAccess.Validate();
                // Building access is valid only on an INTERIOR_ENTER transition whose destination
                // starts with the building instance id followed by ":arrival:"; for example, an
                // instance "house1" needs a destination like "house1:arrival:…".
                if (!string.Equals(Kind, "INTERIOR_ENTER", StringComparison.Ordinal) ||
                    !DestinationId.StartsWith(BuildingAccess.BuildingInstanceId + ":arrival:",
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "MAP_TRANSITION_BUILDING_ACCESS_OWNER_INVALID:" + TransitionId);
                }
            }
            Armed = true;
            RequiresPlayerExitBeforeRearm = false;
            buildingLockpickAuthorization = false;
            selectedInteractionApproachX = -1;
            selectedInteractionApproachY = -1;
            selectedInteractionApproachDirection = "";
            selectedInteractionApproachCellId = "";
        }

        /// <summary>
        /// Records which entrance proxy was used after checking that it belongs to this transition
        /// and level, has a compass direction, and has a cell id. ApproachX/Y are not checked here;
        /// a negative value makes TryResolveSelectedReciprocalReturn return false later.
        /// </summary>
        public void SelectInteractionApproach(ArenaBuildingEntranceInteractionProxyV01 proxy)
        {
            if (proxy == null || proxy.TransitionId != TransitionId ||
                proxy.LevelId != LevelId ||
                (proxy.Direction != "N" && proxy.Direction != "E" && proxy.Direction != "S" &&
                 proxy.Direction != "W") ||
                string.IsNullOrWhiteSpace(proxy.ApproachCellId))
            {
                throw new InvalidOperationException(
                    "BUILDING_INTERACTION_APPROACH_IDENTITY_INVALID:" + TransitionId);
            }
            selectedInteractionApproachX = proxy.ApproachX;
            selectedInteractionApproachY = proxy.ApproachY;
            selectedInteractionApproachDirection = proxy.Direction;
            selectedInteractionApproachCellId = proxy.ApproachCellId;
            // A suppressed interact trigger becomes usable again once a fresh approach is
            // selected.
            if (ActivationPolicy == "CONTACT_INTERACT" && RequiresPlayerExitBeforeRearm)
            {
                RequiresPlayerExitBeforeRearm = false;
                Armed = true;
            }
        }

        /// <summary>
        /// Returns false with a null placement until a complete approach has been selected;
        /// otherwise it passes the stored cell, direction and id to the resolver.
        /// </summary>
        public bool TryResolveSelectedReciprocalReturn(
            out ArenaBuildingReturnPlacementV01 placement)
        {
            if (selectedInteractionApproachX < 0 || selectedInteractionApproachY < 0 ||
                selectedInteractionApproachDirection.Length == 0 ||
                selectedInteractionApproachCellId.Length == 0)
            {
                placement = null;
                return false;
            }
            placement = ArenaBuildingEntranceApproachResolverV01.ResolveReciprocalReturnPlacement(
                selectedInteractionApproachX,
                selectedInteractionApproachY,
                selectedInteractionApproachDirection,
                selectedInteractionApproachCellId);
            return true;
        }

        /// <summary>
        /// Throws if no building access was bound; otherwise it delegates to the access policy for
        /// the given world time.
        /// </summary>
        public ArenaBuildingAccessDecisionV01 EvaluateBuildingAccess(long worldMinutes)
        {
            if (BuildingAccess == null)
            {
                throw new InvalidOperationException(
                    "MAP_TRANSITION_BUILDING_ACCESS_NOT_BOUND:" + TransitionId);
            }
            return ArenaBuildingAccessPolicyRuntimeV01.Evaluate(
                BuildingAccess, worldMinutes);
        }

        /// <summary>
        /// Sets the flag only if the policy allows a lockpick attempt at worldMinutes, which may be
        /// null. On refusal it throws and leaves any earlier authorization unchanged.
        /// </summary>
        public void ArmOneShotBuildingLockpickAuthorization(
            long? worldMinutes = null)
        {
            if (BuildingAccess == null ||
                !ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                    BuildingAccess, worldMinutes))
            {
                throw new InvalidOperationException(
                    "MAP_TRANSITION_BUILDING_LOCKPICK_AUTHORITY_INVALID:" + TransitionId);
            }
            buildingLockpickAuthorization = true;
        }

        /// <summary>
        /// Read-and-clear: it returns true at most once per arming, so a second call without
        /// rearming yields false.
        /// </summary>
        public bool ConsumeOneShotBuildingLockpickAuthorization()
        {
            bool authorized = buildingLockpickAuthorization;
            buildingLockpickAuthorization = false;
            return authorized;
        }

        public void ClearOneShotBuildingLockpickAuthorization()
        {
            buildingLockpickAuthorization = false;
        }

        public void BindActivationSink(IArenaMapTransitionActivationSinkV01 sink)
        {
            activationSink = sink;
        }

        public void SuppressUntilPlayerExit()
        {
            Armed = false;
            RequiresPlayerExitBeforeRearm = true;
        }

        /// <summary>
        /// Has an effect only when Armed was cleared while no exit requirement is pending;
        /// TryActivate itself leaves Armed unchanged when the sink rejects.
        /// </summary>
        public void RearmAfterFailedActivation()
        {
            if (!RequiresPlayerExitBeforeRearm)
                Armed = true;
        }

        /// <summary>
        /// Interaction fires CONTACT_INTERACT triggers directly. A special wall responds to
        /// interaction only when it is a DUNGEON_EXIT and the entrant is in an approach cell, and
        /// unlike forward collision there is no facing check. Every other combination returns
        /// false.
        /// </summary>
        public bool TryActivateFromInteraction(Collider entrant)
        {
            if (string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal) &&
                string.Equals(Kind, "DUNGEON_EXIT", StringComparison.Ordinal))
            {
                // If the entrant is outside the approach cells, this clears a pending suppression
                // and the cell test then fails, so firing needs a later call made from inside.
                RefreshForwardCollisionRearm(entrant);
                // Fires only while the entrant occupies a source approach cell.
                return IsInSourceApproachCell(entrant) && TryActivate(entrant);
            }
            return string.Equals(ActivationPolicy, "CONTACT_INTERACT",
                       StringComparison.Ordinal) &&
                   TryActivate(entrant);
        }

        /// <summary>
        /// Only CONTACT_TRIGGER_ON_ENTER triggers fire on plain collider contact.
        /// </summary>
        public bool TryActivateFromCollider(Collider entrant)
        {
            if (!string.Equals(ActivationPolicy, "CONTACT_TRIGGER_ON_ENTER",
                    StringComparison.Ordinal))
                return false;
            return TryActivate(entrant);
        }

        public bool TryActivateFromSpecialWallContact(Collider entrant)
        {
            if (!string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal) || entrant == null)
                return false;
            RefreshForwardCollisionRearm(entrant);
            return IsInSourceApproachCell(entrant) && TryActivate(entrant);
        }

        /// <summary>
        /// For a special wall, standing outside every approach cell counts as the exit that lifts a
        /// pending suppression; the sink must also recognise the collider as an entrant.
        /// </summary>
        public void RefreshForwardCollisionRearm(Collider entrant)
        {
            if (!string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal) ||
                !RequiresPlayerExitBeforeRearm ||
                activationSink == null || entrant == null ||
                !activationSink.IsMapTransitionEntrant(entrant) ||
                IsInSourceApproachCell(entrant))
            {
                return;
            }
            RequiresPlayerExitBeforeRearm = false;
            Armed = true;
        }

        /// <summary>
        /// Requires positive forward intent, an entrant in an approach cell, and a facing that,
        /// flattened onto the map plane, lies within 45 degrees of the direction from that cell to
        /// the source (dot ≥ cos 45° ≈ 0.7071). With the entrant at (5,4) and the source at (5,5),
        /// the desired direction is (0,0,1): a facing 30 degrees off gives a dot of about 0.866 and
        /// passes, while one 60 degrees off gives 0.5 and fails.
        /// </summary>
        public bool TryActivateFromForwardCollision(Collider entrant,
            Vector3 worldForward, float forwardIntent)
        {
            if (!string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal) ||
                forwardIntent <= 0f || entrant == null)
                return false;

            RefreshForwardCollisionRearm(entrant);
            if (!TryGetSourceApproachCell(entrant, out Vector2Int entrantCell)) return false;

            Transform frame = ResolveMapFrame();
            if (frame == null) return false;
            Vector3 mapForward = ArenaUnityCoordinateBridgeV01.UnityWorldDirectionToMapLocal(
                frame, worldForward);
            // Dropping the vertical part means looking up or down does not change the angle; a
            // nearly vertical facing is left with almost no length and is rejected.
            mapForward.y = 0f;
            if (mapForward.sqrMagnitude <= 0.000001f) return false;
            mapForward.Normalize();
            // Map X goes into Unity X and map Y into Z, pointing from the entrant's cell toward
            // the source cell.
            Vector3 desired = new Vector3(SourceX - entrantCell.x, 0f,
                SourceY - entrantCell.y).normalized;
            if (Vector3.Dot(mapForward, desired) < 0.70710677f) return false;
            return TryActivate(entrant);
        }

        /// <summary>
        /// Every policy other than the special wall goes through the contact path, which fires only
        /// for CONTACT_TRIGGER_ON_ENTER, so CONTACT_INTERACT triggers ignore entering.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (string.Equals(ActivationPolicy, "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal))
                TryActivateFromSpecialWallContact(other);
            else
                TryActivateFromCollider(other);
        }

        /// <summary>
        /// True when the entrant's transform is the root itself or any descendant of it; null on
        /// either side gives false.
        /// </summary>
        public static bool IsOwnedByCanonicalPlayerHierarchy(
            Transform canonicalPlayerRoot, Collider entrant)
        {
            return canonicalPlayerRoot != null && entrant != null &&
                (entrant.transform == canonicalPlayerRoot ||
                 entrant.transform.IsChildOf(canonicalPlayerRoot));
        }

        /// <summary>
        /// A shared gate for all policies: the trigger must be armed with no pending exit, and a
        /// bound sink must accept the collider as an entrant. Only attempts that pass are counted.
        /// A rejection leaves Armed as it was, so the next contact can retry.
        /// </summary>
        bool TryActivate(Collider entrant)
        {
            // The sink is read once, so the null check and both calls use the same instance.
            IArenaMapTransitionActivationSinkV01 sink = activationSink;
            if (!Armed || RequiresPlayerExitBeforeRearm || sink == null || entrant == null ||
                !sink.IsMapTransitionEntrant(entrant))
            {
                return false;
            }
            ActivationAttemptCount++;
            if (sink.TryActivateMapTransition(this, entrant))
            {
                Armed = false;
                AcceptedActivationCount++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when there is no explicit root and no parent, and then every approach-cell
        /// test fails.
        /// </summary>
        Transform ResolveMapFrame()
        {
            if (CoordinateMapRoot != null) return CoordinateMapRoot;
            return transform.parent == null ? null : transform.parent.parent;
        }

        bool IsInSourceApproachCell(Collider entrant)
        {
            return TryGetSourceApproachCell(entrant, out _);
        }

        /// <summary>
        /// Matches the entrant's cell against the primary approach and then each additional one;
        /// cell is filled even when nothing matches, but it is meaningful only on true.
        /// </summary>
        bool TryGetSourceApproachCell(Collider entrant, out Vector2Int cell)
        {
            cell = default;
            Transform frame = ResolveMapFrame();
            if (frame == null || entrant == null) return false;
            cell = ArenaUnityCoordinateBridgeV01.UnityWorldToCell(
                frame, entrant.transform.position);
            if (cell.x == SourceApproachX && cell.y == SourceApproachY) return true;
            foreach (ArenaSourceApproachCellV01 approach in additionalSourceApproaches)
                if (cell.x == approach.X && cell.y == approach.Y) return true;
            return false;
        }

        /// <summary>
        /// Runs on any trigger exit whatever the policy, and does nothing unless a suppression is
        /// pending, so an exit after an accepted activation leaves the trigger disarmed.
        /// </summary>
        public void RefreshContactTriggerRearmOnExit(Collider entrant)
        {
            if (!RequiresPlayerExitBeforeRearm || activationSink == null ||
                entrant == null || !activationSink.IsMapTransitionEntrant(entrant))
            {
                return;
            }
            RequiresPlayerExitBeforeRearm = false;
            Armed = true;
        }

        void OnTriggerExit(Collider other)
        {
            RefreshContactTriggerRearmOnExit(other);
        }
    }
}
