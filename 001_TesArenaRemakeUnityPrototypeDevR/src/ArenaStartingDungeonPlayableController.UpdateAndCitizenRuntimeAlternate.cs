/*
 * Runs the per-frame loop of the playable dungeon controller. It syncs the player pose, polls
 * keyboard and mouse unless input comes from outside, finishes weapon raise and sheath
 * transitions, advances visibility exposure, and steps the citizen simulation on a fixed tick. It
 * then ticks the player attack, and on the frame an impact commits it kills struck citizens,
 * records strike statistics, weapon wear, audio and status, and awards experience. Citizen ticks
 * and lethal citizen hits draw from a citizen RNG seeded from the shared runtime RNG. They write
 * its state back into `rng` and the saved state, so the order of calls decides which random values
 * each step sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using UnityEngine.Rendering;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Does nothing until `state` exists. The pose is synced before input, so interaction and
        /// attack start use this frame's position and heading. The citizen step runs before the
        /// attack tick, so the attack draws from the RNG after citizens have consumed from it.
        /// </summary>
        private void Update()
        {
            if (state == null)
                return;
            // The spell light is reapplied every frame when an environment owner is active.
            ArenaMapEnvironmentRuntimeV01.ActiveOwner?.ApplyPlayerSpellLight(productRpgState);
            state.Player.Position = PlayerPoint();
            state.Player.FacingHeading = CameraHeading();
            // `ExternalProductInput` suppresses only direct device polling; viewmodel completion,
            // exposure, citizens and the attack tick still run.
            if (!ExternalProductInput)
            {
                // Each digit key picks an attack family; if several are pressed in one frame, the
                // last check (Alpha6) wins.
                if (Input.GetKeyDown(KeyCode.Alpha1))
                    SelectedAttackFamily = ArenaAttackFamilyV02.Melee;
                if (Input.GetKeyDown(KeyCode.Alpha2))
                    SelectedAttackFamily = ArenaAttackFamilyV02.Ranged;
                if (Input.GetKeyDown(KeyCode.Alpha3))
                    SelectedAttackFamily = ArenaAttackFamilyV02.MagicSpell;
                if (Input.GetKeyDown(KeyCode.Alpha4))
                    SelectedAttackFamily = ArenaAttackFamilyV02.AreaOfEffect;
                if (Input.GetKeyDown(KeyCode.Alpha5))
                    SelectedAttackFamily = ArenaAttackFamilyV02.Environmental;
                if (Input.GetKeyDown(KeyCode.Alpha6))
                    SelectedAttackFamily = ArenaAttackFamilyV02.UnarmedImplementation;
                if (Input.GetKeyDown(KeyCode.Q))
                    ToggleReady();
                // These review keys work only while `ReviewPresentationEnabled` is set.
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.X))
                    ToggleReviewWeaponEquipment();
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.I))
                    InventoryVisible = !InventoryVisible;
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.F11))
                    CombatTelemetryVisible = !CombatTelemetryVisible;
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.F2))
                    SaveReviewState();
                if (ReviewPresentationEnabled && Input.GetKeyDown(KeyCode.F3))
                    LoadReviewState(restoreWorldTransform: true);
                if (Input.GetKeyDown(KeyCode.E))
                    TryInteract();
                if (Input.GetMouseButtonDown(1))
                    BeginAttack();
            }
            // Raising becomes Ready only when a viewmodel reports ready completion; without a
            // viewmodel this method never promotes it.
            if (Viewmodel != null
                && state.Player.WeaponState == ArenaWeaponState.Raising
                && Viewmodel.ConsumeReadyCompletion())
            {
                state.Player.WeaponState = ArenaWeaponState.Ready;
                // The message distinguishes bare hands from an equipped weapon by whether a weapon
                // id is set.
                Status = string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId)
                    ? "UNARMED HANDS READY"
                    : "WEAPON READY";
            }
            if (Viewmodel != null
                && state.Player.WeaponState == ArenaWeaponState.Sheathing
                && Viewmodel.ConsumeSheathCompletion())
            {
                state.Player.WeaponState = ArenaWeaponState.Lowered;
                Status = "WEAPON SHEATHED";
            }
            // Exposure time does not accumulate while frozen or without product RPG state.
            if (!SimulationFrozen && productRpgState is not null)
                ArenaVisibilityRuntimeV01.AdvanceExposureSeconds(productRpgState, Time.deltaTime);
            AdvanceCitizenRuntime(Time.deltaTime);
            var attackState = playerAttack.State;
            if (attackState == ArenaWeaponState.Attacking || attackState == ArenaWeaponState.Recovering)
            {
                // The commit flag is captured before the tick, so the single frame where it turns
                // true can be detected and citizen kills and statistics happen once per attack.
                var wasCommitted = playerAttack.ImpactCommitted;
                // A ranged attack reuses its locked citizen target only while that target is
                // alive. A melee attack gathers citizens within the stored maximum range.
                IReadOnlyList<ArenaCitizenRuntimeV01> citizenRecipients = activeAttackIsRanged
                    ? attackCitizenTarget != null && attackCitizenTarget.IsAlive
                        ? new[] { attackCitizenTarget }
                        : Array.Empty<ArenaCitizenRuntimeV01>()
                    : AcquireMeleeCitizenRecipients(playerAttack.MaximumRangeStored);
                // Unlike the citizen target, the ranged hostile target is passed without a
                // liveness check here.
                IReadOnlyList<ArenaActorRuntimeStateV01> hostileRecipients = activeAttackIsRanged
                    ? attackTarget is null
                        ? Array.Empty<ArenaActorRuntimeStateV01>()
                        : new[] { attackTarget }
                    : AcquireMeleeStrikeRecipients(playerAttack.MaximumRangeStored);
                // Only hostile actors go through `TickMany`; citizens are resolved separately by
                // `ApplyLethalCitizenHits` on the commit frame.
                var impacts = playerAttack.TickMany(
                    state.Player,
                    hostileRecipients,
                    Time.deltaTime,
                    new ArenaOpenCollision(),
                    rng);
                // Citizens always count as hits. Example: two hostile impacts with one passed roll
                // plus one citizen gives recipient count 3 and hit count 2.
                if (!wasCommitted && playerAttack.ImpactCommitted)
                {
                    ApplyLethalCitizenHits(citizenRecipients);
                    // The list is rebuilt each commit, with hostile ids first and then citizen
                    // ids.
                    lastPlayerStrikeRecipientIds.Clear();
                    lastPlayerStrikeRecipientIds.AddRange(
                        impacts.Select(value => value.Target.StableInstanceId));
                    lastPlayerStrikeRecipientIds.AddRange(citizenRecipients.Select(value => value.StableCitizenId));
                    LastPlayerStrikeRecipientCount = impacts.Count + citizenRecipients.Count;
                    LastPlayerStrikeHitCount = impacts.Count(value => value.HitRollPassed)
                        + citizenRecipients.Count;
                    // Exposure records at most one successful hit per commit, however many targets
                    // were struck.
                    if (LastPlayerStrikeHitCount > 0 && productRpgState is not null)
                        ArenaVisibilityRuntimeV01.RecordSuccessfulPhysicalHit(productRpgState);
                    LastPlayerCriticalStrikeCount = impacts.Count(value => value.CriticalStrike);
                    // A commit counts as a ranged impact only if the attack is ranged and at least
                    // one impact dealt damage.
                    LastPlayerImpactWasRanged = activeAttackIsRanged && impacts.Any(value => value.Damage > 0);
                    PresentCombatBlood(impacts);
                }
                var totalDamage = impacts.Sum(value => value.Damage);
                if (totalDamage > 0)
                {
                    // The weapon-or-armor sound needs an equipped weapon and at least one damaging
                    // impact on an actor that has weapon or armor.
                    LastPlayerImpactUsesWeaponOrArmorSound = !string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId)
                        && impacts.Any(value => value.Damage > 0
                            && ActorHasWeaponOrArmor(value.Target.StableInstanceId));
                    // Impacts whose wear is already committed are skipped, and a negative wear
                    // value falls back to the damage dealt. Example: (damage 5, wear −1) and
                    // (damage 3, wear 2) give wear 5 + 2 = 7.
                    var equippedWear = impacts
                        .Where(value => !value.WeaponWearCommitted)
                        .Sum(value => value.WeaponWearDamage < 0 ? value.Damage : value.WeaponWearDamage);
                    CommitEquippedWeaponConditionLoss(equippedWear);
                    // The sound is chosen in order: arrow impact first, then weapon or armor, then
                    // the generic hit.
                    CombatAudioEventHandler?.Invoke(LastPlayerImpactWasRanged
                        ? "ARROW_IMPACT"
                        : LastPlayerImpactUsesWeaponOrArmorSound
                            ? "WEAPON_OR_ARMOR_IMPACT"
                            : "ENEMY_HIT");
                    // A critical strike outranks the other messages. A single impact names its
                    // target id; several impacts report hits out of total targets.
                    Status = LastPlayerCriticalStrikeCount > 0
                        ? "Critical strike..."
                        : impacts.Count == 1
                        ? $"PLAYER IMPACT — {totalDamage} DAMAGE — {impacts[0].Target.StableInstanceId}"
                        : $"PLAYER IMPACT — {LastPlayerStrikeHitCount} OF {impacts.Count} TARGETS — {totalDamage} DAMAGE";
                }
                // `Distinct` ensures a target defeated by several impacts in one tick awards
                // experience only once.
                foreach (var defeated in impacts
                    .Where(value => value.TargetDefeated)
                    .Select(value => value.Target)
                    .Distinct())
                    AwardDefeatExperience(defeated);
                // Locked ranged targets are released once dead, so later ticks stop passing them
                // as recipients.
                if (activeAttackIsRanged && attackTarget?.State == ArenaAiState.Dead)
                    attackTarget = null;
                if (activeAttackIsRanged && attackCitizenTarget is not null && !attackCitizenTarget.IsAlive)
                    attackCitizenTarget = null;
            }
            // The RNG position is saved every frame, including frames with no attack.
            state.RngState = rng.State;
            state.RngConsumptionCount = rng.ConsumptionCount;
        }

        /// <summary>
        /// Advances citizens in fixed ticks taken from an accumulator. Each tick restores or
        /// rematerializes the street population, moves every live citizen, then advances the guard
        /// response. The citizen RNG's final state then replaces the shared one.
        /// </summary>
        private void AdvanceCitizenRuntime(float deltaTime)
        {
            // `&&` binds tighter than `||`, so the last three terms form one condition: no
            // citizens, no pending guard updates, and no guard response owning the street.
            if (SimulationFrozen
                || MapGenerator?.LoadedPackage is null
                || citizenRuntimes.Length == 0 && guardQueue.UpdatesRemaining == 0
                && !guardResponseOwnsStreetPopulation)
                return;
            // Negative deltas are clamped to zero. Example: with a 0.1 s tick, frames of 0.06 s
            // and 0.06 s give no tick, then one tick with 0.02 s left over.
            citizenSimulationAccumulator += Math.Max(0f, deltaTime);
            if (citizenSimulationAccumulator < CitizenSimulationTickSeconds)
                return;

            var package = MapGenerator.LoadedPackage!;
            var citizenRng = new ArenaCitizenRngV01(rng.State, rng.ConsumptionCount);
            // The player position is sampled once and shared by every tick run in this frame.
            var player = PlayerPoint();
            while (citizenSimulationAccumulator >= CitizenSimulationTickSeconds)
            {
                citizenSimulationAccumulator -= CitizenSimulationTickSeconds;
                RestoreStreetPopulationAfterGuardBatchIfComplete(package, player, citizenRng);
                // While a guard response owns the street population, out-of-range citizens are not
                // replaced.
                if (!guardResponseOwnsStreetPopulation)
                    RematerializeOutOfRangeCitizens(package, player, citizenRng);
                foreach (var citizen in citizenRuntimes)
                {
                    if (citizen == null
                        || !citizen.isActiveAndEnabled
                        || !citizen.IsAlive)
                        continue;
                    // Hostile visibility, heading and crouching are fixed values here. Any weapon
                    // state other than Lowered counts as weapon equipped.
                    var control = new ArenaCitizenControlV01(
                        hostileVisible: true,
                        playerArenaHeading: 0,
                        crouching: false,
                        weaponEquipped: state.Player.WeaponState != ArenaWeaponState.Lowered,
                        invisible: ArenaVisibilityRuntimeV01.IsInvisible(productRpgState));
                    // The first move ignores obstacles and only yields the intended destination
                    // used for the collision probe.
                    var preview = ArenaCitizenAuthorityV01.Move(
                        citizen.State,
                        player.X,
                        player.Y,
                        control);
                    // Inside the turn window the probe looks one cell ahead of the cell centre;
                    // outside it, the previewed position itself is tested.
                    var collisionTurnWindow = CitizenCollisionTurnWindow(citizen.State);
                    var probe = collisionTurnWindow
                        ? CitizenForwardCollisionProbe(citizen.State, preview)
                        : (X: preview.X, Y: preview.Y);
                    var obstacle = CitizenDestinationBlocked(package, citizen, probe.X, probe.Y);
                    // A turn random value is drawn only when the citizen is both in the window and
                    // blocked, so RNG consumption depends on collisions.
                    var turnRandom = collisionTurnWindow && obstacle
                        ? citizenRng.NextUInt16()
                        : (ushort)0;
                    var decision = ArenaCitizenAuthorityV01.Move(
                        citizen.State,
                        player.X,
                        player.Y,
                        control,
                        obstacle,
                        turnRandom);
                    // A blocked citizen outside the turn window that neither idles nor turns keeps
                    // its position and frame instead of walking into the obstacle.
                    if (obstacle
                        && !collisionTurnWindow
                        && !decision.IsIdling
                        && !decision.TurnedForObstacle)
                    {
                        decision = decision with
                        {
                            X = citizen.State.X,
                            Y = citizen.State.Y,
                            Frame = citizen.State.Frame
                        };
                    }
                    if (!decision.IsIdling && !decision.TurnedForObstacle)
                    {
                        // The walking frame advances only when the position actually changed.
                        if (decision.X != citizen.State.X || decision.Y != citizen.State.Y)
                            decision = decision with
                            {
                                Frame = ArenaCitizenAuthorityV01.AdvanceWalkingFrame(decision.Frame)
                            };
                    }
                    // Both axes are converted to cells to look up the surface elevation under the
                    // new position.
                    var cell = ArenaCoordinateBridgeV01.ArenaUnitsToCell(decision.X);
                    var levelY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(decision.Y);
                    citizen.ApplyMovement(
                        decision,
                        EncounterSurfaceElevation(package, cell, levelY));
                }
                // Guard response advances once per tick, after all citizens have moved.
                AdvanceGuardResponse(package, citizenRng);
            }
            // The shared RNG, the saved state and the persistent map state all take the citizen
            // RNG's final position, keeping later draws in sequence.
            rng = new ArenaRuntimeRng(citizenRng.State){ConsumptionCount = citizenRng.ConsumptionCount};
            state.RngState = citizenRng.State;
            state.RngConsumptionCount = citizenRng.ConsumptionCount;
            if (activePersistentMapState is not null)
            {
                activePersistentMapState.RngState = citizenRng.State;
                activePersistentMapState.RngConsumptionCount = citizenRng.ConsumptionCount;
            }
        }

        /// <summary>
        /// Asks the citizen authority to replace citizens that have drifted out of range around the
        /// player. It swaps in compiled replacement runtimes by stable id and keeps the runtime
        /// array sorted by id.
        /// </summary>
        private void RematerializeOutOfRangeCitizens(
            ArenaNormalizedMapPackage package,
            ArenaPoint2 player,
            ArenaCitizenRngV01 citizenRng)
        {
            if (citizenRuntimes.Length == 0
                || activePopulationCompiler == null
                || activePersistentMapState is null)
                return;
            // The time band is derived from the map family and world minutes; a disabled
            // generation mode leaves the population untouched.
            var timeBand = ArenaCitizenAuthorityV01.ProjectTimeBand(
                package.Identity.MapFamily,
                canonicalWorldMinutes);
            if (timeBand.GenerationMode == ArenaCitizenGenerationModeV01.Disabled)
                return;
            // `Single` throws unless exactly one level matches the active level id, ignoring case.
            var activeLevel = package.Levels.Single(value => string.Equals(
                value.LevelId,
                activeLevelId,
                StringComparison.OrdinalIgnoreCase));
            // The scratch list is reused between calls and cleared again after the request.
            citizenStateScratch.Clear();
            foreach (var citizen in citizenRuntimes)
                if (citizen != null)
                    citizenStateScratch.Add(citizen.State);
            // The request carries cell-acceptance and elevation callbacks. The climate falls back
            // to "TEMPERATE" when no distant-land profile exists.
            var rematerialization = ArenaCitizenAuthorityV01.RematerializeOutOfRange(
                new ArenaCitizenPoolRequestV01(
                    activeMapId,
                    activeLevel.LevelIndex,
                    timeBand.GenerationMode,
                    player.X,
                    player.Y,
                    activeLevel.Width,
                    activeLevel.Height,
                    package.Identity.DistantLandProfile?.ClimateFamily ?? "TEMPERATE",
                    currentCitizenWeatherDisplayCode,
                    (x, y) => CitizenCellAcceptsActor(package, x, y),
                    (x, y) => EncounterSurfaceElevation(package, x, y)),
                citizenStateScratch,
                citizenRng);
            citizenStateScratch.Clear();
            if (rematerialization.Replacements.Count == 0)
                return;
            // `ToDictionary` throws on duplicate citizen ids. A replacement with an existing id
            // overwrites that runtime, and a new id adds one.
            var byId = citizenRuntimes
                .Where(value => value != null)
                .ToDictionary(value => value!.StableCitizenId, value => value!, StringComparer.Ordinal);
            for (var index = 0; index < rematerialization.Replacements.Count; index++)
            {
                // `Replacements` and `Elevations` are paired by index.
                var replacement = activePopulationCompiler!.ReplaceTransientCitizen(
                    rematerialization.Replacements[index],
                    rematerialization.Elevations[index]);
                // Replacements inherit the current frozen flag so they don't move during a freeze.
                replacement.SetFrozen(SimulationFrozen);
                byId[replacement.StableCitizenId] = replacement;
            }
            // Ordinal id order keeps iteration, and therefore RNG draw order, deterministic
            // between runs.
            citizenRuntimes = byId.Values
                .OrderBy(value => value.StableCitizenId, StringComparer.Ordinal)
                .ToArray();
            // The mutation sequence increases once per call that produced replacements.
            activePersistentMapState.MutationSequence++;
        }

        /// <summary>
        /// Bit 128 of the angle selects the axis: headings 0 and 256 use Y, and 128 and 384 use X.
        /// The low seven bits give the offset within a cell. Example: Y = 320 gives 320 &amp; 127 =
        /// 64, inside 50–78, so the window is open; Y = 300 gives 44, so it is closed.
        /// </summary>
        private static bool CitizenCollisionTurnWindow(ArenaCitizenStateV01 citizen)
        {
            var residual = ((citizen.Angle & 128) == 0 ? citizen.Y : citizen.X) & 127;
            return residual >= 50 && residual <= 78;
        }

        /// <summary>
        /// Only the four cardinal headings are handled, and any other angle throws. Each steps 128
        /// units from the cell centre along the heading axis and keeps the preview coordinate on
        /// the other axis.
        /// </summary>
        private static (int X, int Y) CitizenForwardCollisionProbe(
            ArenaCitizenStateV01 citizen,
            ArenaCitizenMovementDecisionV01 preview)
        {
            var cellCenterX = ArenaCitizenAuthorityV01.CenterOnCell(citizen.X);
            var cellCenterY = ArenaCitizenAuthorityV01.CenterOnCell(citizen.Y);
            return citizen.Angle switch
            {
                0 => (preview.X, cellCenterY + 128),
                128 => (cellCenterX + 128, preview.Y),
                256 => (preview.X, cellCenterY - 128),
                384 => (cellCenterX - 128, preview.Y),
                _ => throw new InvalidOperationException("CITIZEN_CARDINAL_HEADING_REQUIRED")
            };
        }

        /// <summary>
        /// The destination is blocked if its cell rejects actors, or if the requester cannot
        /// traverse from its current cell to that cell.
        /// </summary>
        private bool CitizenDestinationBlocked(
            ArenaNormalizedMapPackage package,
            ArenaCitizenRuntimeV01 requester,
            int arenaX,
            int arenaY)
        {
            var destination = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(arenaX, arenaY);
            if (!CitizenCellAcceptsActor(package, destination.X, destination.Y))
                return true;
            var requesterCell = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(
                requester.State.X,
                requester.State.Y);
            return !CitizenCanTraverse(package, requesterCell, destination);
        }

        private void ApplyLethalCitizenHits(
            IReadOnlyList<ArenaCitizenRuntimeV01> recipients)
        {
            // With no recipients, no RNG copy is made and the status is unchanged.
            if (recipients.Count == 0)
                return;
            var citizenRng = new ArenaCitizenRngV01(rng.State, rng.ConsumptionCount);
            var count = 0;
            var gold = 0;
            var guardCount = 0;
            var guardSourceCapability = MapGenerator?.LoadedPackage;
            // Guard response depends on the loaded map family; when unsupported, any pending queue
            // and callback kind are cleared.
            var guardSourceSupported = guardSourceCapability is not null
                && SupportsSourceGuardResponse(guardSourceCapability.Identity.MapFamily);
            if (!guardSourceSupported)
            {
                guardQueue = default;
                guardResponseCallbackKind = GuardResponseCallbackKindV01.None;
            }
            // The queued message is also shown when a callback was already armed before these
            // kills.
            var firstGuardAccepted = guardSourceSupported && guardQueue.CallbackArmed;
            // Null and dead recipients are dropped and duplicates removed. Ordinal id order makes
            // the RNG draws for each citizen reproducible.
            foreach (var citizen in recipients
                         .Where(value => value != null && value.IsAlive)
                         .Distinct()
                         .OrderBy(value => value.StableCitizenId, StringComparer.Ordinal))
            {
                // Each citizen dies leaving a corpse that carries weapon and gold, and that gold
                // is committed per citizen.
                var result = ArenaCitizenAuthorityV01.ApplyViolence(
                    citizen.State,
                    ArenaCitizenViolenceOutcomeV01.DeathCorpseCarryWeaponCarryGold,
                    citizenRng);
                citizen.ApplyViolence(result);
                CommitCitizenCorpseGold(citizen.StableCitizenId, result.CorpseGold);
                if (guardSourceSupported)
                {
                    // The roll `NextUInt16() % 100` lies in 0–99 and is drawn only when guard
                    // response is supported. It is weighed against the stored player level.
                    var response = ArenaGuardResponseAuthorityV01.EvaluateAppearance(
                        productRpgState?.StoredLevel ?? 0,
                        citizenRng.NextUInt16() % 100);
                    if (response.Appears)
                    {
                        guardCount++;
                        // The queue is armed, and its origin set to this citizen's cell, only
                        // while no guard-response actors are active.
                        if (SourceActiveGuardResponseActorCount() == 0)
                        {
                            guardQueue = ArenaGuardResponseAuthorityV01.ArmQueue();
                            guardResponseCallbackKind = GuardResponseCallbackKindV01.LethalCitizenViolence;
                            guardOriginCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(citizen.State.X);
                            guardOriginCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(citizen.State.Y);
                            firstGuardAccepted = true;
                        }
                    }
                }
                count++;
                gold += result.CorpseGold;
            }
            // The citizen RNG's final position replaces the shared RNG so later draws continue the
            // same sequence.
            rng = new ArenaRuntimeRng(citizenRng.State){ConsumptionCount = citizenRng.ConsumptionCount};
            // The status shows, in order: a queued response, then no guard appearing, and
            // otherwise guards that appeared but were blocked by active actors.
            if (count != 0)
                Status = firstGuardAccepted
                    ? $"CITIZEN DEFEATED — {gold} GOLD — GUARD RESPONSE QUEUED"
                    : guardCount == 0
                        ? $"CITIZEN DEFEATED — {gold} GOLD — NO GUARD APPEARED"
                        : $"CITIZEN DEFEATED — {gold} GOLD — ACTIVE ACTOR GATE BLOCKED GUARD QUEUE";
        }
    }
}
