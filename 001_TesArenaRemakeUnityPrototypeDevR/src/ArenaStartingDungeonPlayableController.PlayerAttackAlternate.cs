/*
 * Handles the player's weapon side of the dungeon controller. It copies equipped items from the
 * product RPG state into runtime equipment, readies and sheathes the weapon, and swaps between
 * spell and weapon presentation. It also starts attacks and picks who a swing or shot can reach.
 * BeginAttack gathers weapon damage, reach and artifact data and passes them to the playerAttack
 * runtime; only if that request is accepted does it spend fatigue, choose ranged targets and start
 * animation and audio. Melee recipients must be within an approximate stored distance, inside the
 * camera viewport and reachable by an unobstructed camera ray, and are sorted by distance, then
 * stable id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        public void AdoptProductEquipment()
        {
            // With no product state there is nothing to adopt, and the current runtime equipment
            // is left untouched rather than cleared.
            if (productRpgState == null) return;
            // The slot map is rebuilt from scratch, so a slot whose stored item is no longer
            // equipped ends up empty instead of keeping a stale instance id.
            State.ItemRuntime.Equipment.EquippedInstanceBySlot.Clear();
            foreach (var stored in productRpgState.Items.Where(x => x.Equipped))
            {
                var definition = itemCatalog.Require(stored.ItemId);
                // Equipped items whose definition has no slot are skipped. If two equipped items
                // share a slot, the one enumerated last wins because it overwrites the key.
                if (definition.EquipmentSlot != ArenaEquipmentSlotV01.None)
                    State.ItemRuntime.Equipment.EquippedInstanceBySlot[definition.EquipmentSlot] = stored.StableInstanceId;
            }
            // Runs after the slot map is complete, so the projection sees the full adopted set
            // rather than a partial one.
            SynchronizeProductProjection();
        }

        static string QualityName(byte quality)
        {
            // Maps the bytes 0 through 7 to a fixed name each; any other byte returns an empty
            // string.
            switch (quality)
            {
                case 0: return "IRON";
                case 1: return "STEEL";
                case 2: return "SILVER";
                case 3: return "ELVEN";
                case 4: return "DWARVEN";
                case 5: return "MITHRIL";
                case 6: return "ADAMANTIUM";
                case 7: return "EBONY";
                default: return "";
            }
        }
        ArenaCreatureLootProfileV01 CreatureLootProfile(string templateId) => creatureLootProfiles.FindByTemplateId(templateId);
        /// <summary>
        /// Builds a 64-bit FNV-1a style hash from the string's characters, then folds in the
        /// generation the same way, so equal string and generation pairs always produce the same
        /// seed.
        /// </summary>
        static ulong StableSeed(string value, long generation)
        {
            ulong hash = 1469598103934665603UL;
            foreach (char character in value)
            {
                hash ^= character;
                hash *= 1099511628211UL;
            }
            // The generation is reinterpreted as unsigned with unchecked, so negative generations
            // are mixed in bit for bit instead of failing.
            hash ^= unchecked((ulong)generation);
            hash *= 1099511628211UL;
            // Zero is replaced by 1, so callers never receive a zero seed.
            return hash == 0UL ? 1UL : hash;
        }

        public bool RequestDoorForEnemy(Collider candidate, Vector3 enemyPosition)
        {
            if (MapGenerator == null)
                return false;
            // A hit counts if it is the door collider itself or any child of it, so colliders on
            // door sub-objects resolve to the same door index.
            int index = Array.FindIndex(MapGenerator.DoorColliders, value =>
                value == candidate || candidate.transform.IsChildOf(value.transform));
            if (index < 0)
                return false;
            // The door index is mapped to a stable id through DoorIds. First throws if State.Doors
            // has no entry with that id, so the two lists must stay in step.
            var door = State.Doors.First(value => value.StableDoorId == MapGenerator.DoorIds[index]);
            // Locked doors refuse the enemy and report false, so the caller knows the way is still
            // blocked.
            if ((door.Locked))
                return false;
            door.Open = true;
            // The logical open flag is set first, then the map opens the door visually from the
            // enemy's position.
            MapGenerator.SetDoorOpenFromPosition(index, true, enemyPosition);
            return true;
        }
        public void ToggleReady()
        {
            if (PlayerActionsSuppressed)
            {
                Status = "YOU ARE PARALYZED";
                return;
            }
            // Only the Unarmed and Ready states react; a press while Drawing or Sheathing does
            // nothing, so a transition in progress cannot be interrupted here.
            if (State.Player.WeaponState == ArenaWeaponState.Unarmed)
            {
                State.Player.WeaponState = ArenaWeaponState.Drawing;
                Status = "DRAWING WEAPON";
                if (Viewmodel == null)
                {
                    // Without a viewmodel no animation finishes the draw, so it completes at once.
                    State.Player.WeaponState = ArenaWeaponState.Ready;
                    // An empty or whitespace weapon id means the hands themselves are readied,
                    // hence the separate message.
                    Status = string.IsNullOrWhiteSpace(State.Player.EquippedWeaponId)
                        ? "UNARMED HANDS READY" : "WEAPON READY";
                }
                else Viewmodel.PlayReady(State.Player.EquippedWeaponId);
            }
            else if (State.Player.WeaponState == ArenaWeaponState.Ready)
            {
                // With a viewmodel the state stays Sheathing until the sheath animation finishes;
                // otherwise it drops straight to Unarmed below.
                State.Player.WeaponState = ArenaWeaponState.Sheathing;
                Status = "SHEATHING WEAPON";
                if (Viewmodel == null)
                {
                    State.Player.WeaponState = ArenaWeaponState.Unarmed;
                    Status = "WEAPON SHEATHED";
                }
                else Viewmodel.PlaySheath(State.Player.EquippedWeaponId);
            }
        }

        /// <summary>
        /// Cancels any weapon action, hides the weapon view and shows the spell-ready overlay.
        /// </summary>
        public void EnterSpellReadyPresentation()
        {
            CancelWeaponActionForSpell();
            Viewmodel?.Hide(State.Player.EquippedWeaponId);
            SpellVfx?.PlayPlayerOverlay(ArenaSpellElementV01.None);
            spellPresentationActive = true;
            Status = "SPELL READY";
        }

        /// <summary>
        /// Cancels any weapon action, hides the weapon view and plays the cast overlay
        /// for the given element.
        /// </summary>
        public void PlaySpellCastPresentation(ArenaSpellElementV01 element)
        {
            CancelWeaponActionForSpell();
            Viewmodel?.Hide(State.Player.EquippedWeaponId);
            SpellVfx?.PlayPlayerOverlay(element);
            spellPresentationActive = true;
            Status = "CASTING SPELL";
        }

        /// <summary>
        /// Releases the spell pose and immediately begins the normal weapon-ready
        /// transition (Unarmed -> Drawing).
        /// </summary>
        public void ExitSpellPresentationAndReadyWeapon()
        {
            // Cancelling first forces the weapon state to Unarmed, so the ToggleReady call below
            // always takes its draw branch, unless player actions are suppressed.
            CancelWeaponActionForSpell();
            spellPresentationActive = false;
            SpellVfx?.PlayPlayerOverlay(ArenaSpellElementV01.None);
            Viewmodel?.Hide(State.Player.EquippedWeaponId);
            ToggleReady();
        }

        private void CancelWeaponActionForSpell()
        {
            // Replacing the attack runtime drops any swing in progress, so no pending impact from
            // it can land after a spell starts.
            playerAttack = new ArenaPlayerAttackRuntimeV01();
            attackTarget = null;
            attackCitizenTarget = null;
            activeAttackIsRanged = false;
            ResetPlayerStrikeTelemetry();
            State.Player.WeaponState = ArenaWeaponState.Unarmed;
        }

        public void ToggleReviewWeaponEquipment()
        {
            if (!ReviewOnlyLoadoutEnabled) { Status = "REVIEW LOADOUT DISABLED"; return; }
            // Acts as a toggle around this one staff id: if the staff is equipped it is removed,
            // otherwise equipping is tried. If EquipWeapon returns false, the status is left as it
            // was.
            if (State.Player.EquippedWeaponId == "ARENA-ITEM-WEAPON-STAFF-V01")
            {
                State.Player.EquippedWeaponId = "";
                State.Player.WeaponState = ArenaWeaponState.Unarmed;
                Viewmodel?.Hide("");
                Status = "REVIEW STAFF UNEQUIPPED — UNARMED FALLBACK";
            }
            else if (State.Player.EquipWeapon("ARENA-ITEM-WEAPON-STAFF-V01"))
                Status = "REVIEW STAFF EQUIPPED — Q TO READY";
        }

        public bool BeginAttack() => BeginAttack(SelectedAttackFamily);
        public bool BeginAttack(ArenaAttackFamilyV02 family)
        {
            // Checks run in a fixed order (suppression, water, fatigue), and each early exit
            // leaves fatigue and targets untouched.
            if (PlayerActionsSuppressed) { Status = "YOU ARE PARALYZED"; return false; }
            if (!ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(State.Player.Wet, false)) return false;
            if ((State.Player.Fatigue) <= 0) { Status = "TOO EXHAUSTED TO ATTACK"; return false; }
            var weapon = string.IsNullOrWhiteSpace(State.Player.EquippedWeaponId) ? null
                : itemCatalog.Definitions.SingleOrDefault(value => value.ItemDefinitionId == State.Player.EquippedWeaponId);
            // Without a weapon definition the swing uses a 1 to 9 damage range. A live weapon
            // instance may replace this range further down.
            int damage = weapon?.DamageMinimum ?? 1, maxDamage = weapon?.DamageMaximum ?? 9;
            bool isRanged = ArenaFirstPersonEquipmentResolverV01.Resolve(weapon?.ItemDefinitionId) == ArenaFirstPersonFamilyV01.Missile;
            // Reach is in stored units: 1536 for missile weapons and 170 for everything else,
            // which matches the default melee recipient range below.
            int reachStored = isRanged ? 1536 : 170;
            byte sex = productRegistry!=null && productRpgState!=null
                ? productRegistry.Class(productRpgState.ClassId).FullClassCode : (byte)0;
            byte playerLevel = productRpgState?.StoredLevel ?? 0;
            int artifactState = 1;
            string artifactWeaponInstanceId = "";
            // Damage scaling and artifact handling apply only when the slot map's weapon instance
            // matches an equipped, unbroken product item of the same definition.
            if (productRpgState != null && weapon != null
                && State.ItemRuntime.Equipment.EquippedInstanceBySlot
                    .TryGetValue(ArenaEquipmentSlotV01.Weapon, out var weaponInstanceId))
            {
                var liveWeapon = productRpgState.Items.SingleOrDefault(item =>
                    item.StableInstanceId == weaponInstanceId
                    && item.ItemId == weapon.ItemDefinitionId && item.Equipped && !item.Broken);
                if (liveWeapon != null)
                {
                    if (productRegistry != null)
                        (damage, maxDamage) = ArenaEquipmentRuntimeV01.CalculateWeaponDamageRange(productRegistry, liveWeapon, damage, maxDamage);
                    // A result of 1 means no artifact callback is needed. Any other value records
                    // the instance id so the callback can check it is still the same weapon.
                    artifactState = ArenaEquipmentRuntimeV01.ApplyArtifactPhysicalDamage(liveWeapon, 1);
                    if (artifactState != 1)
                        artifactWeaponInstanceId = weaponInstanceId;
                }
            }
            Func<int, bool> artifactConditionLoss = null;
            // The callback first commits condition loss, then returns true only if the same
            // artifact instance is still equipped and unbroken and a further
            // ApplyArtifactPhysicalDamage call returns 3.
            if (artifactState != 1)
                artifactConditionLoss = weaponDamage =>
                {
                    CommitEquippedWeaponConditionLoss(weaponDamage);
                    if (!State.ItemRuntime.Equipment.EquippedInstanceBySlot
                            .TryGetValue(ArenaEquipmentSlotV01.Weapon, out var current)
                        || current != artifactWeaponInstanceId || productRpgState == null)
                        return false;
                    var equipped = productRpgState.Items.SingleOrDefault(value =>
                        value.StableInstanceId == current && value.Equipped && !value.Broken);
                    return equipped != null
                        && ArenaEquipmentRuntimeV01.ApplyArtifactPhysicalDamage(equipped, 1) == 3;
                };
            // If the attack runtime refuses the request, nothing after this point runs: no fatigue
            // cost, no target lock, no animation or audio.
            if (!playerAttack.Request(State.Player, family, weapon?.ItemDefinitionId ?? "UNARMED",
                    damage, maxDamage, reachStored, sex, playerLevel, weapon?.OriginalItemId,
                    artifactState, artifactConditionLoss))
                return false;
            SelectedAttackFamily = family;
            // Fatigue is charged against the current inventory weight and the derived encumbrance,
            // which defaults to 1 without product state. The result is mirrored into the product
            // state so both stay equal.
            State.Player.Fatigue = ArenaFatigueActionRuntimeV01.Apply(State.Player.Fatigue,
                ArenaFatigueActionV01.Attack, CurrentEncumbrance(), productRpgState?.Derived.Encumbrance ?? 1);
            if (productRpgState != null)
                productRpgState.FatigueStored = State.Player.Fatigue;
            activeAttackIsRanged = isRanged;
            // Only ranged attacks lock a target at launch, within 12 units. Melee attacks leave
            // these null and rely on the melee recipient lists instead.
            attackTarget = isRanged ? AcquireTarget(12) : null;
            attackCitizenTarget = isRanged ? AcquireCitizenTarget(12) : null;
            ResetPlayerStrikeTelemetry();
            if (isRanged) Viewmodel?.PlayBowRelease();
            else Viewmodel?.PlayAttack(State.Player.EquippedWeaponId, family);
            Status = "ATTACK " + family.ToString().ToUpperInvariant();
            CombatAudioEventHandler?.Invoke(isRanged ? "PLAYER_ARROW_RELEASE" : "PLAYER_WEAPON_SWING");
            return true;
        }
        /// <summary>
        /// Sums weight times quantity over inventory items. Unknown ids and missing weights add 0,
        /// and negative weights are clamped to 0; for example, weight 5 at quantity 3 adds 15.
        /// </summary>
        int CurrentEncumbrance() =>
            State.ItemRuntime.Inventory.Items.Sum(item =>
                itemCatalog.ById.TryGetValue(item.ItemDefinitionId, out var definition)
                    ? Math.Max(0, definition.WeightRaw ?? 0) * item.Quantity : 0);
        ArenaActorRuntimeStateV01 AcquireTarget(float range = 1.6f)
        {
            if (playerCamera == null) return null;
            // Casts a sphere of radius 0.12 along the camera's forward direction against all
            // layers, ignoring triggers. Only the first thing hit is considered, so a wall in
            // front hides any actor behind it.
            if (!Physics.SphereCast(playerCamera.transform.position, 0.12f, playerCamera.transform.forward, out var hit, range, ~0, QueryTriggerInteraction.Ignore)) return null;
            var actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
            return actor?.FoundationState;
        }

        ArenaCitizenRuntimeV01 AcquireCitizenTarget(float range = 1.6f)
        {
            if (playerCamera == null) return null;
            if (!Physics.SphereCast(playerCamera.transform.position, 0.12f, playerCamera.transform.forward, out var hit, range, ~0, QueryTriggerInteraction.Ignore)) return null;
            var citizen = hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>();
            // Dead citizens are reported as no target.
            return citizen?.IsAlive == true ? citizen : null;
        }
        public IReadOnlyList<ArenaActorRuntimeStateV01> AcquireMeleeStrikeRecipients(
            int maximumRangeStored = 170)
        {
            if (playerCamera == null || maximumRangeStored <= 0) return Array.Empty<ArenaActorRuntimeStateV01>();
            // Actor bindings are refreshed when the array is empty or holds any destroyed entry,
            // before distances are measured.
            if (actorRuntimes.Length == 0 || actorRuntimes.Any(value => value == null)) RefreshActiveActorBindings();
            var playerPoint = PlayerPoint();
            return actorRuntimes
                .Where(actor => actor != null && actor.isActiveAndEnabled && actor.FoundationState.Alive)
                .Select(actor => new { Actor = actor, Point = MeleeTargetPoint(actor),
                    Metric = ArenaOriginalAiMath.ApproximateDistance(playerPoint, actor.FoundationState.Position) })
                .Where(candidate => candidate.Metric <= maximumRangeStored
                    && IsInsideMeleeViewport(candidate.Point)
                    && HasClearMeleeLine(candidate.Actor, candidate.Point))
                .OrderBy(candidate => candidate.Metric)
                .ThenBy(candidate => candidate.Actor.StableInstanceId, StringComparer.Ordinal)
                .Select(candidate => candidate.Actor.FoundationState)
                .ToArray();
        }

        public IReadOnlyList<ArenaCitizenRuntimeV01> AcquireMeleeCitizenRecipients(int maximumRangeStored = 170)
        {
            // Unlike the actor variant, an empty citizen array is not refreshed; it just yields no
            // recipients.
            if (playerCamera == null || maximumRangeStored <= 0 || citizenRuntimes.Length == 0)
                return Array.Empty<ArenaCitizenRuntimeV01>();
            var playerPoint=PlayerPoint();
            return citizenRuntimes
                .Where(citizen => citizen != null && citizen.isActiveAndEnabled && citizen.IsAlive)
                .Select(citizen => new { Citizen=citizen, Point=citizen.TargetPoint,
                    Metric=ArenaCitizenAuthorityV01.ApproximateDistance(playerPoint.X,playerPoint.Y,citizen.State.X,citizen.State.Y) })
                .Where(candidate => candidate.Metric <= maximumRangeStored
                    && IsInsideMeleeViewport(candidate.Point)
                    && HasClearMeleeLine(candidate.Citizen, candidate.Point))
                .OrderBy(candidate => candidate.Metric)
                .ThenBy(candidate => candidate.Citizen.StableCitizenId, StringComparer.Ordinal)
                .Select(candidate => candidate.Citizen)
                .ToArray();
        }

        private Vector3 MeleeTargetPoint(ArenaPopulationActorRuntime actor)
        {
            // Inactive child renderers are included, and their bounds centre is used. Without any
            // renderer, the actor's position at its collision probe height is used instead.
            var renderer = actor.GetComponentInChildren<Renderer>(true);
            if (renderer != null) return renderer.bounds.center;
            return new Vector3(actor.transform.position.x, actor.CollisionProbeWorldY, actor.transform.position.z);
        }

        private bool IsInsideMeleeViewport(Vector3 targetPoint)
        {
            if (playerCamera == null) return false;
            var viewport = playerCamera.WorldToViewportPoint(targetPoint);
            // A positive z means the point is in front of the camera; x and y must lie within the
            // visible 0 to 1 range.
            return viewport.z > 0f && viewport.x >= 0f && viewport.x <= 1f
                && viewport.y >= 0f && viewport.y <= 1f;
        }

        private bool HasClearMeleeLine(ArenaPopulationActorRuntime target, Vector3 targetPoint)
        {
            if (playerCamera == null) return false;
            var origin = playerCamera.transform.position;
            var direction = targetPoint - origin;
            // A target point at the camera's position counts as clear.
            if (direction.sqrMagnitude <= 0.000001f) return true;
            var playerRoot = PlayerCollisionRoot();
            // The ray is extended by 0.01 so the target's own collider is still hit at the end.
            // Hits are sorted because RaycastAll returns them in no guaranteed order.
            var hits = Physics.RaycastAll(origin, direction.normalized,
                direction.magnitude + 0.01f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance);
            foreach (var hit in hits)
            {
                if (hit.collider.transform.IsChildOf(playerRoot)) continue;
                var hitActor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
                if (hitActor != null)
                {
                    // Other actors and citizens do not block the line. Any other non-player
                    // collider that comes before the target does block it.
                    if (!ReferenceEquals(hitActor, target)) continue;
                    return true;
                }
                if (hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null) continue;
                return false;
            }
            // If no collider blocks the ray, the line is treated as clear even when the target
            // itself was not hit.
            return true;
        }

        private bool HasClearMeleeLine(ArenaCitizenRuntimeV01 target, Vector3 targetPoint)
        {
            if (playerCamera == null) return false;
            var origin = playerCamera.transform.position;
            var direction = targetPoint - origin;
            if (direction.sqrMagnitude <= 0.000001f) return true;
            var playerRoot = PlayerCollisionRoot();
            var hits = Physics.RaycastAll(origin, direction.normalized,
                direction.magnitude + 0.01f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                .OrderBy(value => value.distance);
            foreach (var hit in hits)
            {
                if (hit.collider.transform.IsChildOf(playerRoot)) continue;
                // Mirrors the actor check: other citizens and population actors are passed
                // through, and the first other collider blocks.
                var hitCitizen = hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>();
                if (hitCitizen != null)
                {
                    if (!ReferenceEquals(hitCitizen, target)) continue;
                    return true;
                }
                if (hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>() != null) continue;
                return false;
            }
            return true;
        }

        void ResetPlayerStrikeTelemetry()
        {
            // Clears the per-attack recipient and hit counters so the next swing's telemetry
            // starts from zero.
            lastPlayerStrikeRecipientIds.Clear();
            LastPlayerStrikeRecipientCount = 0;
            LastPlayerStrikeHitCount = 0;
            LastPlayerCriticalStrikeCount = 0;
            LastPlayerImpactWasRanged = false;
            LastPlayerImpactUsesWeaponOrArmorSound = false;
        }

        void PresentCombatBlood(IReadOnlyList<ArenaPlayerAttackImpactV01> impacts)
        {
            // No blood is shown while the simulation is frozen or when there is no spell effect
            // presenter.
            if (SimulationFrozen || SpellVfx == null) return;
            Texture2D[] bloodFrames = null;
            // Impacts with zero damage are skipped, and targets no longer in actorRuntimes are
            // skipped as well.
            foreach (var impact in impacts.Where(value => value.Damage>0))
            {
                var target = actorRuntimes.FirstOrDefault(value =>
                    value!=null && string.Equals(value.StableInstanceId,
                        impact.Target.StableInstanceId, StringComparison.Ordinal));
                if (target == null) continue;
                // Frames are loaded at most once per call, and only when at least one impact has a
                // matching actor.
                bloodFrames ??= ArenaHydratedPlayerPresentationAssetsV01.LoadCombatBloodFrames();
                SpellVfx.PlayCombatBlood(bloodFrames, MeleeTargetPoint(target));
            }
        }
    }
}
