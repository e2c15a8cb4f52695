/*
 * Drives one frame of the starting-dungeon session: Update syncs the player's position and heading
 * into the shared state, reads keys when input isn't external, and moves weapon readiness forward
 * through the viewmodel's completion signals. It then resolves an active melee or ranged swing
 * against creatures, citizens, doors and chests. Citizens run on a fixed-step loop with their own
 * generator, which is seeded from the shared `rng` and written back afterwards. Each citizen step
 * works out a preview move, probes the cell ahead for collisions, then commits the final move.
 * Out-of-range citizens may be swapped for new transient ones, kept in stable-id order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Deterministic current-level startup generation, stable monster identities, weapon readiness, and player contact.
    /// </summary>
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        void Update()
        {
            // Until `state` is built, Update does nothing at all, including spell light and input.
            if (state == null)
                return;
            // This runs before any frozen check, so spell light still follows the player while the
            // simulation is frozen.
            ArenaMapEnvironmentRuntimeV01.ActiveOwner?.ApplyPlayerSpellLight(productRpgState);
            state.Player.Position = PlayerPoint();
            state.Player.FacingHeading = CameraHeading();
            // Creature slots are refreshed around the position written just above, so they use
            // this frame's point and not last frame's.
            if (UsesDungeonCreatureSlots && !SimulationFrozen)
                RefreshDungeonCreatureSlots(state.Player.Position);
            // When another source supplies input, none of these keys are read, and attacks,
            // readiness and interaction must be started elsewhere.
            if (!ExternalProductInput)
            {
                if (Input.GetKeyDown(KeyCode.Alpha1)) SelectedAttackFamily = ArenaAttackFamilyV02.OneHandedSlash;
                if (Input.GetKeyDown(KeyCode.Alpha2)) SelectedAttackFamily = ArenaAttackFamilyV02.TwoHandedSmash;
                if (Input.GetKeyDown(KeyCode.Alpha3)) SelectedAttackFamily = ArenaAttackFamilyV02.Thrust;
                if (Input.GetKeyDown(KeyCode.Alpha4)) SelectedAttackFamily = ArenaAttackFamilyV02.Chop;
                if (Input.GetKeyDown(KeyCode.Alpha5)) SelectedAttackFamily = ArenaAttackFamilyV02.FullReleaseBash;
                if (Input.GetKeyDown(KeyCode.Alpha6)) SelectedAttackFamily = ArenaAttackFamilyV02.Ranged;
                if (Input.GetKeyDown(KeyCode.Q)) ToggleReady();
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.X)) ToggleReviewWeaponEquipment();
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.I)) InventoryVisible = !InventoryVisible;
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.F11)) CombatTelemetryVisible = !CombatTelemetryVisible;
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.F2)) SaveReviewState();
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.F3)) LoadReviewState(true);
                if (Input.GetKeyDown(KeyCode.E)) TryInteract();
                if (Input.GetMouseButtonDown(1)) BeginAttack();
            }
            // A completion is consumed only while the weapon is Drawn. Without a viewmodel, Drawn
            // never becomes Ready here.
            if (Viewmodel != null && state.Player.WeaponState == ArenaWeaponState.Drawn
                && Viewmodel.ConsumeReadyCompletion())
            {
                state.Player.WeaponState = ArenaWeaponState.Ready;
                Status = string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId)
                    ? "UNARMED HANDS READY" : "WEAPON READY";
            }
            if (Viewmodel != null && state.Player.WeaponState == ArenaWeaponState.Sheathing
                && Viewmodel.ConsumeSheathCompletion())
            {
                state.Player.WeaponState = ArenaWeaponState.Sheathed;
                Status = "WEAPON SHEATHED";
            }
            if (!SimulationFrozen && productRpgState != null)
                ArenaVisibilityRuntimeV01.AdvanceExposureSeconds(productRpgState, Time.deltaTime);
            AdvanceCitizenRuntime(Time.deltaTime);
            if (playerAttack.State == ArenaWeaponState.Attacking || playerAttack.State == ArenaWeaponState.Striking)
            {
                // This is captured before TickMany, so the block below runs only on the one tick
                // where the impact first becomes committed, which is once per swing.
                bool wasCommitted = playerAttack.ImpactCommitted;
                // Ranged attacks gather no melee recipients of either kind, so both lists are
                // empty and the door and chest bash never applies to them.
                IReadOnlyList<ArenaCitizenRuntimeV01> meleeCitizenRecipients = activeAttackIsRanged
                    ? Array.Empty<ArenaCitizenRuntimeV01>()
                    : AcquireMeleeCitizenRecipients(playerAttack.MaximumRangeStored);
                IReadOnlyList<ArenaActorRuntimeStateV01> recipients = activeAttackIsRanged
                    ? Array.Empty<ArenaActorRuntimeStateV01>()
                    : AcquireMeleeStrikeRecipients(playerAttack.MaximumRangeStored);
                // The same `rng` is passed on every tick, and its state is copied into `state` at
                // the end of Update.
                var impacts = playerAttack.TickMany(state.Player, recipients, Time.deltaTime, new ArenaOpenCollision(), rng);
                if (!activeAttackIsRanged && !wasCommitted && playerAttack.ImpactCommitted)
                {
                    // A swing that reaches no creature and no citizen tries the locked door first,
                    // and it tries the chest only if the door bash did not succeed.
                    if (!activeAttackIsRanged && recipients.Count == 0
                        && meleeCitizenRecipients.Count == 0
                        && !TryBashSourceLockedDoorAtImpact())
                        TryBashClosedSourceChestAtImpact();
                    ApplyLethalCitizenHits(
                        meleeCitizenRecipients);
                    // Creature ids are added first and citizen ids after them. The list is rebuilt
                    // only on commit ticks, so it keeps the ids from the last committed swing.
                    lastPlayerStrikeRecipientIds.Clear();
                    lastPlayerStrikeRecipientIds.AddRange(impacts.Select(value => value.Target.StableInstanceId));
                    lastPlayerStrikeRecipientIds.AddRange(meleeCitizenRecipients.Select(value =>
                        value.StableCitizenId));
                    LastPlayerStrikeRecipientCount = impacts.Count + meleeCitizenRecipients.Count;
                    // Citizen recipients always count as hits, while creature impacts count only
                    // when the roll passed and no material blocked them. For example, impacts of
                    // (passed, unblocked), (passed, blocked) and (failed) plus 2 citizens give 1 +
                    // 2 = 3.
                    LastPlayerStrikeHitCount = impacts.Count(value => value.HitRollPassed
                        && !value.PhysicalMaterialBlocked)
                        + meleeCitizenRecipients.Count;
                    if (LastPlayerStrikeHitCount > 0 && productRpgState != null)
                        ArenaVisibilityRuntimeV01.RecordSuccessfulPhysicalHit(productRpgState);
                    LastPlayerCriticalStrikeCount = impacts.Count(value => value.CriticalStrike);
                    LastPlayerImpactWasRanged = activeAttackIsRanged
                        && impacts.Any(value => value.HitRollPassed && !value.PhysicalMaterialBlocked);
                    PresentCombatBlood(impacts);
                    ApplyVolendrungSecondaryConsequences(impacts);
                }
                // This is summed on every attacking tick, not only on the commit tick, so the
                // block below can run on any tick that yields damage or a landed hit.
                int damage = impacts.Sum(value => value.Damage);
                if (damage > 0 || impacts.Any(value => value.HitRollPassed && !value.PhysicalMaterialBlocked))
                {
                    LastPlayerImpactUsesWeaponOrArmorSound = !string.IsNullOrWhiteSpace(
                        state.Player.EquippedWeaponId) && impacts.Any(value =>
                            value.Damage > 0 && ActorHasWeaponOrArmor(value.Target.StableInstanceId));
                    // Impacts whose wear is already committed are skipped, and a negative wear
                    // value falls back to the damage. For example, (wear -1, damage 7) and (wear
                    // 2, damage 5) give 7 + 2 = 9.
                    int condition = impacts.Where(value => !value.WeaponWearCommitted)
                        .Sum(value => value.WeaponWearDamage < 0 ? value.Damage : value.WeaponWearDamage);
                    CommitEquippedWeaponConditionLoss(condition);
                    // The ranged sound wins first, then the weapon-or-armor sound, which needs an
                    // equipped weapon and a damaged target carrying gear, then the plain hit.
                    CombatAudioEventHandler?.Invoke(LastPlayerImpactWasRanged
                        ? "ARROW_IMPACT"
                        : LastPlayerImpactUsesWeaponOrArmorSound ? "WEAPON_OR_ARMOR_IMPACT" : "ENEMY_HIT");
                    // A critical strike overrides the count text, and a single impact names its
                    // target's id instead of giving counts.
                    Status = LastPlayerCriticalStrikeCount > 0
                        ? "Critical strike..."
                        : impacts.Count == 1
                            ? string.Format("PLAYER IMPACT — {0} DAMAGE — {1}", damage, impacts[0].Target.StableInstanceId)
                            : string.Format("PLAYER IMPACT — {0} OF {1} TARGETS — {2} DAMAGE",
                                LastPlayerStrikeHitCount, impacts.Count, damage);
                }
                // Distinct targets make sure that several impacts on one actor sync health and
                // award experience once. Health syncs only if one of those impacts landed
                // unblocked.
                foreach (ArenaActorRuntimeStateV01 target in impacts.Select(value => value.Target).Distinct())
                {
                    if (impacts.Any(value => value.Target == target && value.HitRollPassed
                            && !value.PhysicalMaterialBlocked))
                        SynchronizePhysicalRecipientHealth(target);
                    // Defeat experience goes to a target that took no damage, or to one whose
                    // quest capture failed, so a captured quest actor earns none.
                    if (!impacts.Any(value => value.Target == target && value.Damage > 0)
                        || !TryCaptureQuestActorAfterDamage(target))
                    {
                        if (impacts.Any(value => value.Target == target && value.TargetDefeated))
                            AwardDefeatExperience(target);
                    }
                }
                // Ranged targets are dropped once they are dead, so the next shot doesn't aim at a
                // corpse or a dead citizen.
                if (activeAttackIsRanged && attackTarget != null
                    && attackTarget.State == ArenaAiState.Dead)
                    attackTarget = null;
                if (activeAttackIsRanged && attackCitizenTarget != null
                    && !attackCitizenTarget.IsAlive)
                    attackCitizenTarget = null;
            }
            state.RngState = rng.State;
            state.RngConsumptionCount = rng.ConsumptionCount;
        }

        /// <summary>
        /// Uses a fixed timestep. With tick length T and 2.5T accumulated, two steps run and 0.5T
        /// carries over. Every step uses one citizen generator, whose final state replaces `rng`
        /// and is stored in both `state` and the persistent map state.
        /// </summary>
        void AdvanceCitizenRuntime(float deltaTime)
        {
            // Skips when frozen or when no package is loaded, and also when there are no citizens,
            // no pending guard updates and no guard response holding the street.
            if (SimulationFrozen || MapGenerator?.LoadedPackage == null
                || (citizenRuntimes.Length == 0 && guardQueue.UpdatesRemaining == 0
                    && !guardResponseOwnsStreetPopulation))
                return;
            // A negative delta is clamped to zero, so it can never wind the accumulator back.
            citizenSimulationAccumulator += Math.Max(0f, deltaTime);
            if (citizenSimulationAccumulator < CitizenSimulationTickSeconds)
                return;
            var package = MapGenerator.LoadedPackage;
            var citizenRng = new ArenaCitizenRngV01(rng.State, rng.ConsumptionCount);
            // The player point is sampled once, so every catch-up step in this frame sees the same
            // position.
            var player = PlayerPoint();
            while (citizenSimulationAccumulator >= CitizenSimulationTickSeconds)
            {
                citizenSimulationAccumulator -= CitizenSimulationTickSeconds;
                // Restoring the street comes before rematerializing, and rematerializing is
                // skipped while the guard response owns the population.
                RestoreStreetPopulationAfterGuardBatchIfComplete(package, player, citizenRng);
                if (!guardResponseOwnsStreetPopulation)
                    RematerializeOutOfRangeCitizens(package, player, citizenRng);
                foreach (var citizen in citizenRuntimes)
                {
                    if (citizen == null || !citizen.isActiveAndEnabled || !citizen.IsAlive)
                        continue;
                    // The weapon flag is true in every state except Sheathed, so a drawn, ready or
                    // sheathing weapon all count as visible to citizens.
                    ArenaCitizenControlV01 control = new ArenaCitizenControlV01(
                        true, 0, false,
                        state.Player.WeaponState != ArenaWeaponState.Sheathed,
                        ArenaVisibilityRuntimeV01.IsInvisible(productRpgState));
                    // The preview is worked out as if unblocked. Outside the turn window, its
                    // destination is exactly the point that gets probed.
                    ArenaCitizenMovementDecisionV01 preview = ArenaCitizenAuthorityV01.Move(
                        citizen.State, player.X, player.Y, control, false, 0);
                    bool collisionProbeActive = CitizenCollisionTurnWindow(citizen.State);
                    var probe = collisionProbeActive
                        ? CitizenForwardCollisionProbe(citizen.State, preview)
                        : (preview.X, preview.Y);
                    bool blocked = CitizenDestinationBlocked(package, citizen, probe.Item1, probe.Item2);
                    // The generator advances only while a destination probe
                    // inside the turn window is actually blocked.
                    ushort obstacleRandom = blocked && collisionProbeActive
                        ? citizenRng.NextUInt16() : (ushort)0;
                    ArenaCitizenMovementDecisionV01 decision = ArenaCitizenAuthorityV01.Move(
                        citizen.State, player.X, player.Y, control, blocked, obstacleRandom);
                    // A blocked destination outside the turn window holds the
                    // citizen in place with its current frame rather than idling.
                    if (blocked && !collisionProbeActive && !decision.IsIdling && !decision.TurnedForObstacle)
                    {
                        decision = decision with { X = citizen.State.X, Y = citizen.State.Y, Frame = citizen.State.Frame };
                    }
                    // The walking frame advances only on a real change of position. A citizen held
                    // in place above keeps its frame, because its position doesn't change.
                    if (!decision.IsIdling && !decision.TurnedForObstacle
                        && (decision.X != citizen.State.X || decision.Y != citizen.State.Y))
                        decision = decision with
                        {
                            Frame = ArenaCitizenAuthorityV01.AdvanceWalkingFrame(decision.Frame)
                        };
                    int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(decision.X);
                    int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(decision.Y);
                    // Elevation is taken at the destination cell, not at the cell the citizen
                    // leaves.
                    citizen.ApplyMovement(decision, EncounterSurfaceElevation(package, cellX, cellY));
                }
                // The guard response advances once per step, after all citizens, and draws from
                // the same generator.
                AdvanceGuardResponse(package, citizenRng);
            }
            // The consumption count is carried over as well, so the shared generator's count stays
            // in step with the draws made for citizens.
            rng = new ArenaRuntimeRng(citizenRng.State)
            {
                ConsumptionCount = citizenRng.ConsumptionCount
            };
            state.RngState = citizenRng.State;
            state.RngConsumptionCount = citizenRng.ConsumptionCount;
            if (activePersistentMapState != null)
            {
                activePersistentMapState.RngState = citizenRng.State;
                activePersistentMapState.RngConsumptionCount = citizenRng.ConsumptionCount;
            }
        }

        void RematerializeOutOfRangeCitizens(ArenaNormalizedMapPackage package,
            ArenaPoint2 player, ArenaCitizenRngV01 citizenRng)
        {
            if (citizenRuntimes.Length == 0 || activePopulationCompiler == null || activePersistentMapState == null)
                return;
            // In a time band declared empty, no citizens are replenished.
            var projection = ArenaCitizenAuthorityV01.ProjectTimeBand(package.Identity.MapFamily, canonicalWorldMinutes);
            if (projection.GenerationMode == ArenaCitizenGenerationModeV01.DeclaredEmpty)
                return;
            // Single throws unless exactly one level matches `activeLevelId`.
            var level = package.Levels.Single(value => string.Equals(
                value.LevelId, activeLevelId, StringComparison.Ordinal));
            // The scratch list is reused and is cleared both before and after the call, so no
            // states stay behind between steps.
            citizenStateScratch.Clear();
            foreach (var runtime in citizenRuntimes)
                if (runtime != null)
                    citizenStateScratch.Add(runtime.State);
            var replenishment = ArenaCitizenAuthorityV01.RematerializeOutOfRange(new ArenaCitizenPoolRequestV01(
                activeMapId, level.LevelIndex, projection.GenerationMode, player.X, player.Y,
                level.Width, level.Height,
                package.Identity.DistantLandProfile?.ClimateFamily ?? "TEMPERATE",
                currentCitizenWeatherDisplayCode,
                (x, y) => CitizenCellAcceptsActor(package, x, y),
                (x, y) => EncounterSurfaceElevation(package, x, y)), citizenStateScratch, citizenRng);
            citizenStateScratch.Clear();
            if (replenishment.Replacements.Count == 0)
                return;
            // ToDictionary throws if two existing runtimes share a stable id. A replacement whose
            // id already exists overwrites that runtime.
            Dictionary<string, ArenaCitizenRuntimeV01> retained = citizenRuntimes
                .Where(value => value != null).ToDictionary(value => value.StableCitizenId, StringComparer.Ordinal);
            for (int i = 0; i < replenishment.Replacements.Count; i++)
            {
                var transient = activePopulationCompiler.ReplaceTransientCitizen(
                    replenishment.Replacements[i], replenishment.Elevations[i]);
                // New transients take on the current frozen flag, so a freeze stays in force for
                // them.
                transient.SetFrozen(SimulationFrozen);
                retained[transient.StableCitizenId] = transient;
            }
            // Ordinal id order keeps the citizen loop, and so the order of generator draws,
            // independent of dictionary order.
            citizenRuntimes = retained.Values.OrderBy(value => value.StableCitizenId,
                StringComparer.Ordinal).ToArray();
            // The sequence is bumped only when at least one citizen was replaced.
            activePersistentMapState.MutationSequence++;
        }

        static bool CitizenCollisionTurnWindow(ArenaCitizenStateV01 citizen)
        {
            // Headings 0 and 256 clear bit 128 and use Y, while 128 and 384 use X, in both cases
            // the low 7 bits. For example, Y = 1078 gives 54, which is inside the 50–78 window,
            // and Y = 1073 gives 49, which is outside it.
            int phase = ((citizen.Angle & 128) == 0 ? citizen.Y : citizen.X) & 127;
            return phase >= 50 && phase <= 78;
        }

        /// <summary>
        /// Probes one 128-unit step ahead of the cell-centred position along the heading, and takes
        /// the other axis from the preview.
        /// </summary>
        static (int X, int Y) CitizenForwardCollisionProbe(ArenaCitizenStateV01 citizen,
            ArenaCitizenMovementDecisionV01 preview)
        {
            int x = ArenaCitizenAuthorityV01.CenterOnCell(citizen.X);
            int y = ArenaCitizenAuthorityV01.CenterOnCell(citizen.Y);
            switch (citizen.Angle)
            {
                case 0: return (preview.X, y + 128);
                case 128: return (x + 128, preview.Y);
                case 256: return (preview.X, y - 128);
                case 384: return (x - 128, preview.Y);
                // Only the four headings 0, 128, 256 and 384 are accepted. Any other angle throws.
                default: throw new InvalidOperationException("CITIZEN_CARDINAL_HEADING_REQUIRED");
            }
        }

        /// <summary>
        /// A destination is blocked if its cell rejects actors, or if the citizen cannot traverse
        /// from the cell it stands in to that cell.
        /// </summary>
        bool CitizenDestinationBlocked(ArenaNormalizedMapPackage package,
            ArenaCitizenRuntimeV01 requester, int arenaX, int arenaY)
        {
            ArenaCoordinateBridgeCellV01 target = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(arenaX, arenaY);
            if (!CitizenCellAcceptsActor(package, target.X, target.Y))
                return true;
            var origin = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(
                requester.State.X, requester.State.Y);
            return !CitizenCanTraverse(package, origin, target);
        }
    }
}
