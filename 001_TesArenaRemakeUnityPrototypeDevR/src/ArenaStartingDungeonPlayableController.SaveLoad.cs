/*
 * Selects citizens a melee strike can reach, tests camera line of sight to actors or citizens with
 * raycasts, and spawns blood effects for damaging impacts. It also writes and reads a review save
 * file and restores the player transform, doors, items, containers and actors from the loaded
 * state. It can reset the whole playable runtime and records loot-generation provenance. A review
 * overlay is drawn through IMGUI. These paths share `state`, `rng` and the attack fields.
 * `LoadReviewState` and `ResetPlayableRuntime` both replace `state` first and then rebuild `rng`
 * from it, so later random draws follow the new state. `EnableBoundGameplayRuntime` only succeeds
 * on a disabled component, as left by `ResetPlayableRuntimeWithoutMapProjection`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {

        /// <summary>
        /// Range is measured with `ArenaCitizenAuthorityV01.ApproximateDistance` on the citizen's
        /// foundation X/Y, but the viewport and ray tests use the Unity-space `TargetPoint`.
        /// Candidates are ordered by that metric, and ties are broken by ordinal `StableCitizenId`
        /// so the order is deterministic. For example, with the default 170, citizens "b" at 120,
        /// "a" at 120 and "c" at 171 come back as a, b, and c is dropped.
        /// </summary>
        public IReadOnlyList<ArenaCitizenRuntimeV01> AcquireMeleeCitizenRecipients(int maximumRangeStored = 170)
        {
            // Nothing is tested when there is no camera, the range is zero or negative, or there
            // are no citizens. The viewport and line helpers would reject every candidate without
            // a camera anyway.
            if (playerCamera == null || maximumRangeStored <= 0 || citizenRuntimes.Length == 0)
            {
                return Array.Empty<ArenaCitizenRuntimeV01>();
            }
            var playerPoint = PlayerPoint();
            return citizenRuntimes
                .Where(citizen => citizen != null && citizen.isActiveAndEnabled && citizen.IsAlive)
                .Select(citizen =>
                {
                    var point = citizen.TargetPoint;
                    var metric = Foundation.Population.ArenaCitizenAuthorityV01.ApproximateDistance(playerPoint.X, playerPoint.Y, citizen.State.X, citizen.State.Y);
                    return (Citizen: citizen, Point: point, Metric: metric);
                })
                .Where(candidate => candidate.Metric <= maximumRangeStored
                    && IsInsideMeleeViewport(candidate.Point)
                    && HasClearMeleeLine(candidate.Citizen, candidate.Point))
                .OrderBy(candidate => candidate.Metric)
                .ThenBy(candidate => candidate.Citizen.StableCitizenId, StringComparer.Ordinal)
                .Select(candidate => candidate.Citizen)
                .ToArray();
        }


        /// <summary>
        /// Prefers the bounds centre of the first child renderer, including inactive ones. Without
        /// a renderer it falls back to the actor's X/Z at `CollisionProbeWorldY`, so blood still
        /// appears at roughly body height.
        /// </summary>
        Vector3 MeleeTargetPoint(ArenaPopulationActorRuntime actor)
        {
            var renderer = actor.GetComponentInChildren<Renderer>(true);
            return renderer != null ? renderer.bounds.center : new Vector3(actor.transform.position.x, actor.CollisionProbeWorldY, actor.transform.position.z);
        }

        bool IsInsideMeleeViewport(Vector3 targetPoint)
        {
            if (playerCamera == null)
            {
                return false;
            }
            var viewport = playerCamera.WorldToViewportPoint(targetPoint);
            // z > 0 keeps points in front of the camera. X and y must lie in the inclusive 0..1
            // range, so a point at viewport (0.5, 1.2, 3) is rejected as above the screen.
            return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
        }

        /// <summary>
        /// Walks every hit from the camera toward the target point, nearest first. The player's own
        /// colliders, other actors and citizens are all passed through. The first hit on the target
        /// actor counts as clear, and any other collider blocks. If nothing blocks, the result is
        /// true even when the ray never touches the target.
        /// </summary>
        bool HasClearMeleeLine(ArenaPopulationActorRuntime target, Vector3 targetPoint)
        {
            if (playerCamera == null)
            {
                return false;
            }
            var origin = playerCamera.transform.position;
            var delta = targetPoint - origin;
            // A squared length of 0.000001 is a distance of 0.001. Treating that as clear avoids
            // normalising a zero vector.
            if (delta.sqrMagnitude <= 0.000001f)
            {
                return true;
            }
            var playerCollisionRoot = PlayerCollisionRoot();
            // The extra 0.01 lets a collider surface lying exactly at the target point still be
            // hit. Trigger colliders are ignored. `RaycastAll` does not promise any hit order,
            // hence the sort by distance.
            var hits = Physics.RaycastAll(origin, delta.normalized, delta.magnitude + 0.01f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance);
            foreach (var hit in hits)
            {
                // `IsChildOf` also matches the root itself, so every collider under the player's
                // collision root is skipped.
                if (hit.collider.transform.IsChildOf(playerCollisionRoot))
                {
                    continue;
                }
                var actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
                if (actor != null)
                {
                    if (actor == target)
                    {
                        return true;
                    }
                    continue;
                }

                // Citizen colliders are transparent to the actor's line test;
                // any other geometry between the camera and the target blocks
                // targeting rather than allowing a hidden actor through a wall.
                if (hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null)
                {
                    continue;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same walk as the actor overload with the roles swapped. Here the target citizen ends the
        /// search as clear, and other citizens and any actor colliders are passed through.
        /// </summary>
        bool HasClearMeleeLine(ArenaCitizenRuntimeV01 target, Vector3 targetPoint)
        {
            if (playerCamera == null)
            {
                return false;
            }
            var origin = playerCamera.transform.position;
            var delta = targetPoint - origin;
            if (delta.sqrMagnitude <= 0.000001f)
            {
                return true;
            }
            var playerCollisionRoot = PlayerCollisionRoot();
            var hits = Physics.RaycastAll(origin, delta.normalized, delta.magnitude + 0.01f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance);
            foreach (var hit in hits)
            {
                if (hit.collider.transform.IsChildOf(playerCollisionRoot))
                {
                    continue;
                }
                var citizen = hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>();
                if (citizen != null)
                {
                    if (citizen == target)
                    {
                        return true;
                    }
                    continue;
                }

                // Actor-side presentation wrappers are not citizen targets. Keep
                // them transparent to the citizen's own line test, but any other
                // concrete geometry still blocks the shot.
                if (hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>() != null)
                {
                    continue;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears the per-strike recipient list, counters and impact flags. Load and reset both
        /// call this so telemetry from before the switch is not reported.
        /// </summary>
        void ResetPlayerStrikeTelemetry()
        {
            lastPlayerStrikeRecipientIds.Clear();
            LastPlayerStrikeRecipientCount = 0;
            LastPlayerStrikeHitCount = 0;
            LastPlayerCriticalStrikeCount = 0;
            LastPlayerImpactWasRanged = false;
            LastPlayerImpactUsesWeaponOrArmorSound = false;
        }

        /// <summary>
        /// Nothing is shown while the simulation is frozen or when there is no VFX component.
        /// Impacts with no damage, or whose target id matches no entry in `actorRuntimes`, are
        /// skipped. The blood frames are loaded at most once per call, and only if some impact
        /// matches.
        /// </summary>
        void PresentCombatBlood(IReadOnlyList<ArenaPlayerAttackImpactV01> impacts)
        {
            if (SimulationFrozen || SpellVfx == null)
            {
                return;
            }
            Texture2D[] frames = null;
            foreach (var impact in impacts.Where(value => value.Damage > 0))
            {
                var target = actorRuntimes.FirstOrDefault(value => value != null && string.Equals(value.StableInstanceId, impact.Target.StableInstanceId, StringComparison.Ordinal));
                if (target == null)
                {
                    continue;
                }
                frames ??= ArenaHydratedPlayerPresentationAssetsV01.LoadCombatBloodFrames();
                SpellVfx.PlayCombatBlood(frames, MeleeTargetPoint(target));
            }
        }

        /// <summary>
        /// True when any actor with exactly this id, compared ordinally, carries a matching item.
        /// An unknown id yields false.
        /// </summary>
        bool ActorHasWeaponOrArmor(string stableInstanceId)
        {
            return actorRuntimes.Any(value => value != null
                                              && string.Equals(value.StableInstanceId, stableInstanceId, StringComparison.Ordinal)
                                              && ActorHasWeaponOrArmor(value));
        }

        /// <summary>
        /// Checks `ItemId` substrings case-insensitively, so an id such as "Steel_Longsword" counts
        /// through "sword". A null actor or an empty equipment list gives false.
        /// </summary>
        static bool ActorHasWeaponOrArmor(ArenaPopulationActorRuntime actor)
        {
            return actor != null && actor.SourceGeneratedEquipment.Any(item => item.ItemId.Contains("dagger", StringComparison.OrdinalIgnoreCase)
                                                                              || item.ItemId.Contains("sword", StringComparison.OrdinalIgnoreCase)
                                                                              || item.ItemId.Contains("axe", StringComparison.OrdinalIgnoreCase)
                                                                              || item.ItemId.Contains("mace", StringComparison.OrdinalIgnoreCase)
                                                                              || item.ItemId.Contains("armor", StringComparison.OrdinalIgnoreCase)
                                                                              || item.ItemId.Contains("shield", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A non-blank equipped weapon id is enough on its own. Otherwise only the presence of a
        /// key for one of the listed slots is checked, not the item stored under it.
        /// </summary>
        bool PlayerHasWeaponOrArmorEquipped()
        {
            if (!string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId))
            {
                return true;
            }
            return state.ItemRuntime.Equipment.EquippedInstanceBySlot.Keys.Any(slot =>
                slot is Foundation.ItemRuntime.ArenaEquipmentSlotV01.Head
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.Chest
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.Legs
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.Feet
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.LeftHand
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.RightHand
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.Neck
                    or Foundation.ItemRuntime.ArenaEquipmentSlotV01.Ring);
        }

        public void SaveReviewState()
        {
            // Saving mid-swing, mid-sheath or mid-cast is refused with only a status message.
            // Nothing is written and `LastSave` is unchanged.
            if (state.Player.WeaponState is ArenaWeaponState.Attacking or ArenaWeaponState.Recovery or ArenaWeaponState.Sheathing or ArenaWeaponState.Spellcasting)
            {
                Status = "SAVE BLOCKED — WAIT FOR ATTACK RECOVERY";
                return;
            }
            // The serialized text is kept in `LastSave` as well, which `LoadReviewState` can fall
            // back on when the file is gone. `WriteAllText` overwrites any earlier save.
            LastSave = ArenaStartingDungeonPersistenceV01.Save(state, false);
            System.IO.File.WriteAllText(ReviewSavePath, LastSave);
            Status = "REVIEW SAVE WRITTEN — " + ReviewSavePath;
        }

        public void LoadReviewState(bool restoreActiveMapPresentation = true)
        {
            // The file wins when it exists. Without it, the text from the last save or load in
            // this session is used.
            if (System.IO.File.Exists(ReviewSavePath))
            {
                LastSave = System.IO.File.ReadAllText(ReviewSavePath);
            }
            // With no save text at all, the current state is left untouched.
            if (string.IsNullOrEmpty(LastSave))
            {
                Status = "NO REVIEW SAVE";
                return;
            }
            state = ArenaStartingDungeonPersistenceV01.Load(LastSave);
            // Seeding from the saved state and consumption count makes later draws continue the
            // saved sequence rather than restart it.
            rng = new ArenaRuntimeRng(state.RngState)
            {
                ConsumptionCount = state.RngConsumptionCount,
            };
            // With false, only the foundation state is hydrated, and no scene objects or the
            // player transform are touched.
            if (restoreActiveMapPresentation)
            {
                RestorePlayerTransform(state.Player.Position, state.Player.FacingHeading);
                if (MapGenerator != null)
                {
                    for (var i = 0; i < MapGenerator.DoorIds.Length; i++)
                    {
                        // `First` throws if a generated door id has no entry in `state.Doors`, so
                        // every door must be present in the loaded state.
                        MapGenerator.SetDoorOpen(i, state.Doors.First(value => value.StableDoorId == MapGenerator.DoorIds[i]).Open);
                    }
                }
                var interactions = ActivePopulationComponents<ArenaPopulationInteractionRuntime>();
                for (var i = 0; i < interactions.Length; i++)
                {
                    var interaction = interactions[i];
                    if (interaction.Kind == ArenaPopulationInteractionKind.FixedItem)
                    {
                        // A fixed item is hidden once picked up. The same `First` rule applies to
                        // `state.WorldItems`.
                        interaction.gameObject.SetActive(!state.WorldItems.First(value => value.StableInstanceId == interaction.StableInstanceId).PickedUp);
                    }
                    else if (interaction.Kind == ArenaPopulationInteractionKind.Container)
                    {
                        var persisted = state.Containers.First(value => value.StableInstanceId == interaction.StableInstanceId);
                        var canonical = state.ItemRuntime.Containers.FirstOrDefault(value => value.StableInstanceId == interaction.StableInstanceId);
                        // The container view is always reset, then refilled from the item
                        // runtime's container when one with this id exists.
                        interaction.ResetInteraction();
                        if (canonical != null)
                        {
                            interaction.ProjectContainer(canonical);
                        }
                    }
                }
                var actors = ActivePopulationComponents<ArenaPopulationActorRuntime>();
                for (var i = 0; i < actors.Length; i++)
                {
                    var actor = actors[i];
                    var actorState = state.Actors.FirstOrDefault(value => value.StableInstanceId == actor.StableInstanceId);
                    if (actorState != null)
                    {
                        // Dead actors are deactivated instead of restored. Actors with no saved
                        // entry keep their current scene state.
                        var removedDead = actorState.State == ArenaAiState.Dead;
                        actor.gameObject.SetActive(!removedDead);
                        if (!removedDead)
                        {
                            actor.RestoreFoundationState(actorState);
                        }
                    }
                }
                // Dropped items are rebuilt only after actors and containers are settled.
                RebuildDroppedWorldPresentation();
            }
            // The in-flight attack, target and strike telemetry are discarded whether or not the
            // map presentation was restored.
            playerAttack = new ArenaPlayerAttackRuntimeV01();
            attackTarget = null;
            activeAttackIsRanged = false;
            ResetPlayerStrikeTelemetry();
            // Only Sheathing and Spellcasting are normalised to Idle here. Attacking and Recovery
            // pass through unchanged.
            if (state.Player.WeaponState is ArenaWeaponState.Sheathing or ArenaWeaponState.Spellcasting)
            {
                state.Player.WeaponState = ArenaWeaponState.Idle;
            }
            // This runs after the normalisation so the viewmodel shows the adjusted weapon state.
            Viewmodel?.RestoreState(state.Player.EquippedWeaponId, state.Player.WeaponState);
            Status = restoreActiveMapPresentation
                ? "FRESH REVIEW LOAD RESTORED"
                : "FRESH LOAD STATE HYDRATED";
        }

        public void RestoreCanonicalPlayerTransformProjection()
        {
            RestorePlayerTransform(state.Player.Position, state.Player.FacingHeading);
        }

        void RestorePlayerTransform(ArenaPoint2 point, int heading)
        {
            if (playerCamera == null)
            {
                return;
            }
            // Moves the camera's parent when there is one, otherwise the camera itself.
            var root = playerCamera.transform.parent == null ? playerCamera.transform : playerCamera.transform.parent;
            var characterController = root.GetComponent<CharacterController>();
            if (characterController != null)
            {
                // An enabled `CharacterController` can override direct position writes, so it is
                // switched off around the teleport and re-enabled afterwards.
                characterController.enabled = false;
            }
            // Only X and Z come from the arena point. The root's current height is preserved
            // through the coordinate bridge.
            root.position = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorldPreservingMapLocalY(
                RequireCoordinateMapRoot(),
                point.X,
                point.Y,
                root.position);
            // Headings use 512 steps per full turn, so 128 maps to 90° and 256 to 180°.
            root.rotation = Quaternion.Euler(0f, heading * (360f / 512f), 0f);
            if (characterController != null)
            {
                characterController.enabled = true;
            }
        }

        public void ResetPlayableRuntime()
        {
            ResetPlayableRuntime(true);
        }

        /// <summary>
        /// Leaves the component disabled with the enable counter at zero.
        /// `EnableBoundGameplayRuntime` must be called later to resume.
        /// </summary>
        public void ResetPlayableRuntimeWithoutMapProjection()
        {
            EnsureRootIndependentRuntimeInitialized();
            enabled = false;
            GameplayEnableCountSinceUnboundReset = 0;
            ResetPlayableRuntime(false);
        }

        /// <summary>
        /// Throws if gameplay is already enabled or the map binding is incomplete. Otherwise it
        /// syncs the player transform before enabling and counts the enable since the last unbound
        /// reset.
        /// </summary>
        public void EnableBoundGameplayRuntime()
        {
            if (enabled)
            {
                throw new InvalidOperationException("PLAYABLE_RUNTIME_ALREADY_ENABLED");
            }
            if (!HasCompleteActiveMapBinding)
            {
                throw new InvalidOperationException("PLAYABLE_RUNTIME_COMPLETE_MAP_BINDING_REQUIRED");
            }
            SynchronizePlayerTransformProjection();
            enabled = true;
            GameplayEnableCountSinceUnboundReset += 1;
        }

        void ResetPlayableRuntime(bool projectInitialTransform)
        {
            // Each dropped object is deactivated before `Destroy`. `Destroy` is deferred to the
            // end of the frame, so this hides it at once.
            foreach (var droppedObject in materializedDroppedWorldItems.Values)
            {
                if (droppedObject != null)
                {
                    droppedObject.SetActive(false);
                    Destroy(droppedObject);
                }
            }
            materializedDroppedWorldItems.Clear();
            if (projectInitialTransform)
            {
                RestorePlayerTransform(initialPlayerPoint, initialPlayerHeading);
            }
            activePopulationCompiler?.ClearTransientRuntimeObjects();
            activePopulationCompiler?.ClearDynamicActors();
            dungeonCreatureSlots.Clear();
            // Bindings are refreshed after the transient objects, dynamic actors and creature
            // slots have been cleared, so they no longer point at removed actors.
            RefreshActiveActorBindings();
            citizenRuntimes = Array.Empty<ArenaCitizenRuntimeV01>();
            transientGuardIds.Clear();
            noticedTheftGuardReceipts.Clear();
            guardQueue = default;
            guardResponseCallbackKind = GuardResponseCallbackKindV01.None;
            guardEventSequence = 0;
            guardResponseOwnsStreetPopulation = false;
            theftInteractionSequence = 0;
            citizenSimulationAccumulator = 0f;
            fixedCitizenRepeatInteractions.Clear();
            CloseCitizenDialogue();
            foreach (var activeActor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
            {
                activeActor.gameObject.SetActive(true);
                activeActor.ResetActor(SimulationFrozen);
            }
            // Player-drop interactions are recognised only by the `PLAYER_DROP__` name prefix.
            foreach (var activeInteraction in ActivePopulationComponents<ArenaPopulationInteractionRuntime>())
            {
                // A dropped item's GameObject itself is the container context,
                // so player drops are not reset here.
                if (!activeInteraction.gameObject.name.StartsWith("PLAYER_DROP__", StringComparison.Ordinal))
                {
                    activeInteraction.ResetInteraction();
                }
            }
            // A fresh initial state is built only after the scene objects are reset. `rng` is
            // seeded from it with no carried consumption count.
            state = BuildInitialState();
            rng = new ArenaRuntimeRng(state.RngState);
            playerAttack = new ArenaPlayerAttackRuntimeV01();
            attackTarget = null;
            attackCitizenTarget = null;
            LastSourceEncounterDispatch = null;
            activeAttackIsRanged = false;
            ResetPlayerStrikeTelemetry();
            SelectedAttackFamily = ArenaAttackFamilyV02.ShortReach;
            spellPresentationActive = false;
            SpellCastPresentationActive = false;
            SpellVfx?.ResetPresentation();
            Viewmodel?.Hide(state.Player.EquippedWeaponId);
            ActiveContainerId = "";
            CloseActiveService();
            productRpgState = null;
            productRegistry = null;
            productEngines = null;
            commerceRuntime = null;
            theftRuntime = null;
            RandomLootGenerationEvents = 0;
            // The generated map state is reset only on the projecting path. The unbound reset
            // leaves it as it is.
            if (projectInitialTransform)
            {
                MapGenerator?.ResetGeneratedState();
            }
            Status = projectInitialTransform ? "DETERMINISTIC PLAYABLE RUNTIME RESET" : "ROOT-INDEPENDENT PLAYABLE RUNTIME RESET";
        }

        /// <summary>
        /// Appends one provenance record per generation. `prestate` must be captured by the caller
        /// before generation, while the poststate and consumption count come from the result.
        /// </summary>
        void RecordLootProvenance(
            Foundation.ItemRuntime.ArenaContainerInstanceV01 container,
            ulong prestate,
            Foundation.ItemRuntime.ArenaLootGenerationResultV01 generated)
        {
            state.LootGenerationProvenance.Add(new ArenaLootGenerationProvenanceV02
            {
                SpawnInstanceId = container.StableInstanceId,
                GeneratingTableId = container.LootTableId,
                SourceRecordId = container.SourceRecord,
                RngPrestate = prestate,
                RngPoststate = generated.FinalRngState,
                RngConsumptionCount = generated.RngConsumptionCount,
                GeneratedItemDefinitionIds = generated.Generated.Select(item => item.ItemDefinitionId).ToList(),
                GeneratedItems = generated.Generated
                    .Select((item, ordinal) => new ArenaGeneratedLootItemProvenanceV02
                    {
                        ItemInstanceId = item.ItemInstanceId,
                        ItemDefinitionId = item.ItemDefinitionId,
                        Quantity = item.Quantity,
                        CurrentCondition = item.CurrentCondition,
                        MaximumCondition = item.MaximumCondition,
                        MaterialOrQualityId = item.QualityId,
                        MagicEffectId = item.MagicEffectId,
                        CurrentCharges = item.CurrentCharges,
                        MaximumCharges = item.MaximumCharges,
                        GeneratedOrdinal = ordinal
                    })
                    .ToList(),
                AuthorityStatus = generated.FailClosedSlots.Count == 0
                    ? "SOURCE_PROVEN"
                    : "SOURCE_PROVEN_BOUNDED",
                GameSessionGenerationId = state.ItemRuntime.GameSessionGenerationId,
                MapGenerationId = state.ItemRuntime.MapGenerationId
            });
        }

        void OnGUI()
        {
            // The whole overlay, telemetry included, is hidden unless review presentation is on.
            if (!ReviewPresentationEnabled)
            {
                return;
            }
            GUI.Label(new Rect(12, 78, 1100, 22), "COMPLETE PLAYABLE COMBAT RUNTIME V01 • TEMPORARY TEST CHARACTER • SOURCE-PROVEN DETERMINISTIC LOOT");
            // Health shows 0 when no state exists yet.
            GUI.Label(
                new Rect(12, 100, 1450, 22),
                $"HP {(state?.Player.Health ?? 0)}/100 • ATTACK {SelectedAttackFamily} • Q READY/SHEATH • X EQUIP/UNEQUIP REVIEW STAFF • RMB ATTACK • 1-6 FAMILY • I INVENTORY • F2 SAVE • F3 LOAD • F11 TELEMETRY");
            GUI.Label(new Rect(12, 122, 1100, 22), Status);
            if (InventoryVisible && state != null)
            {
                GUI.Box(new Rect(20, 155, 440, 250), ReviewBanner);
                // Rows step 22 pixels from y = 185. Rows from the eleventh onward start at or
                // beyond the box's bottom edge at 405.
                var y = 185;
                foreach (var stack in state.Player.Inventory)
                {
                    GUI.Label(new Rect(35, y, 400, 20), $"{stack.ItemId} x{stack.Quantity}{(stack.ReviewOnly ? " [REVIEW ONLY]" : "")}");
                    y += 22;
                }
            }

            if (CombatTelemetryVisible && state != null)
            {
                GUI.Box(new Rect(Screen.width - 430, 20, 410, 120), $"COMBAT TELEMETRY\nRNG 0x{state.RngState:X8} / {state.RngConsumptionCount}\nRANDOM LOOT EVENTS {state.RandomLootGenerationEvents}\nPLAYER {state.Player.WeaponState}\nACTORS {ActivePopulationComponents<ArenaPopulationActorRuntime>().Length}");
            }
        }
    }
}
