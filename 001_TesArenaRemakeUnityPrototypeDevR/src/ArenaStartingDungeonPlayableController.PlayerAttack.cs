/*
 * Handles the player's side of combat for the starting dungeon controller: drawing and sheathing
 * the weapon, switching to spell presentation, starting melee or bow attacks, resolving arrow
 * impacts, and committing weapon condition loss. BeginAttack gathers damage bounds, artifact
 * effects and material from the catalog and the product-owned RPG state, hands them to the attack
 * runtime, then charges fatigue and starts either a swing or an arrow launch. Equipped slots,
 * weapon state, fatigue and RNG state are shared with the product projection, so changes are
 * written back into both. Several methods work only while productRpgState is present and otherwise
 * fall back or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.Foundation.GameStart;      using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
    /// <summary>
    /// Returns true only while the weapon survives. It returns false, changing nothing, unless the
    /// weapon slot holds this instance and a matching equipped, unbroken product item with
    /// ArtifactId 136 exists. It also returns false after the condition reaches zero and the weapon
    /// is dropped from use.
    /// </summary>
    bool CommitVolendrungSpecialConditionLoss(string instanceId)
    {
        if (productRpgState == null || !state.ItemRuntime.Equipment.EquippedInstanceBySlot
            .TryGetValue(ArenaEquipmentSlotV01.Weapon,out string current) ||
            !string.Equals(current,instanceId,StringComparison.Ordinal))
            return false;
        var instance=state.ItemRuntime.Inventory.Items.SingleOrDefault(value=>value.ItemInstanceId==instanceId);
        var equipment=productRpgState.Items.SingleOrDefault(value=>
            value.StableInstanceId==instanceId&&
            value.ArtifactId==136&&
            value.Equipped&&!value.Broken);
        // Both records are needed: the runtime instance supplies the condition before the loss,
        // and the product item is the one the loss is applied to.
        if (instance?.CurrentCondition is not int before || equipment==null) return false;
        var after=ArenaEquipmentRuntimeV01.ApplyVolendrungSpecialConditionLoss(productRpgState,equipment);
        // Amount is the signed change, so a drop from 40 to 35 commits -5. The transaction id uses
        // the next sequence number so that each commit gets its own id within the session
        // generation.
        var result=new ArenaInventoryTransactionRuntimeV01(itemCatalog,new ArenaDefinitionEquipmentPermissionAuthorityV01()).Execute(
            state.ItemRuntime,new ArenaItemTransactionRequestV01{
                TransactionId=$"VOLENDRUNG-PROC:{state.ItemRuntime.GameSessionGenerationId}:{state.ItemRuntime.TransactionSequence+1}",
                Kind=ArenaItemTransactionKindV01.ConditionDamageCommit,ItemInstanceId=instanceId,Amount=after-before});
        // A refused commit throws rather than returning false, because the product state has
        // already been changed.
        if(!result.Committed)throw new InvalidOperationException("VOLENDRUNG_CONDITION_COMMIT_FAILED:"+result.Code);
        // With the condition at zero, the projection is refreshed and the weapon is holstered and
        // hidden, so no further swing uses it.
        if(after!=0)return true;
        SynchronizeProductProjection();
        state.Player.WeaponState=ArenaWeaponState.Holstered;Viewmodel?.Hide("");Status="WEAPON BROKEN";
        return false;
    }
        /// <summary>Rebuilds the equipped slots from the product-owned item state.</summary>
        public void AdoptProductEquipment()
        {
            if (productRpgState==null) return;
            // Slots are cleared first, so anything no longer equipped in the product state drops
            // out. If two equipped items share a slot, the later one in the list wins.
            state.ItemRuntime.Equipment.EquippedInstanceBySlot.Clear();
            foreach(var item in productRpgState.Items.Where(x=>x.Equipped))
            {
                var definition=itemCatalog.Require(item.ItemId);
                if(definition.EquipmentSlot is not ArenaEquipmentSlotV01.None)
                    state.ItemRuntime.Equipment.EquippedInstanceBySlot[definition.EquipmentSlot]=item.StableInstanceId;
            }
            SynchronizeProductProjection();
        }
    /// <summary>
    /// Maps quality bytes 0 to 7 to material names; any other byte yields an empty string.
    /// </summary>
    static string QualityName(byte quality)=>quality switch{0=>"IRON",1=>"STEEL",2=>"SILVER",3=>"ELVEN",4=>"DWARVEN",5=>"MITHRIL",6=>"ADAMANTIUM",7=>"EBONY",_=>""};

    private ArenaCreatureLootProfileV01 CreatureLootProfile(string templateId)
    {
        var profile=creatureLootProfiles.FindByTemplateId(templateId);
        return profile;
    }
    /// <summary>
    /// Builds an FNV-1a style 64-bit hash over the characters of value. The generation is then
    /// XORed in as a whole 64-bit word and multiplied by the prime. Arithmetic is unchecked so that
    /// overflow wraps instead of throwing.
    /// </summary>
    static ulong StableSeed(string value,long generation,ulong characterRngState=0)
    {
        unchecked
        {
            ulong hash=1469598103934665603UL;
            foreach(var ch in value){hash^=ch;hash*=1099511628211UL;}
            hash^=(ulong)generation;hash*=1099511628211UL;
            // Mixes the character RNG state into the generation seed when present.
            if(characterRngState!=0)hash=(hash^characterRngState)*1099511628211UL;
            // A zero hash is replaced by 1, so callers never get a zero seed.
            return hash==0?1UL:hash;
        }
    }
    /// <summary>
    /// Lets an enemy open a door by touching its collider or any child of it. Locked doors, unknown
    /// colliders and a missing map generator all refuse the request.
    /// </summary>
    public bool RequestDoorForEnemy(Collider candidate,Vector3 enemyPosition)
    {
        if(MapGenerator==null)return false;
        int index=Array.FindIndex(MapGenerator.DoorColliders,value=>value==candidate||candidate.transform.IsChildOf(value.transform));
        if(index<0)return false;
        // First throws if no door state carries the map's id for this index, so the two door lists
        // must stay in step.
        var first=state.Doors.First(value=>value.StableDoorId==MapGenerator.DoorIds[index]);
        if(first.Locked)return false;
        // Both the saved door state and the scene door are opened; the enemy position tells the
        // generator which side the door is opened from.
        first.Open=true;MapGenerator.SetDoorOpenFromPosition(index,true,enemyPosition);return true;
    }
        /// <summary>
        /// Advances only from Holstered or Ready. While the state is Readying or Sheathing, calls
        /// are ignored.
        /// </summary>
        public void ToggleReady()
        {
            if (PlayerActionsSuppressed)
            {
                Status = "YOU ARE PARALYZED";
                return;
            }
            if (state.Player.WeaponState == ArenaWeaponState.Holstered)
            {
                state.Player.WeaponState = ArenaWeaponState.Readying;
                Status = "DRAWING WEAPON";
                // Without a viewmodel there is no animation, so the transition completes at once;
                // with one, the state stays in Readying until something else advances it.
                if (Viewmodel == null)
                {
                    state.Player.WeaponState = ArenaWeaponState.Ready;
                    Status = string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId) ? "UNARMED HANDS READY" : "WEAPON READY";
                }
                else
                {
                    Viewmodel.PlayReady(state.Player.EquippedWeaponId);
                }
            }
            else if (state.Player.WeaponState == ArenaWeaponState.Ready)
            {
                state.Player.WeaponState = ArenaWeaponState.Sheathing;
                Status = "SHEATHING WEAPON";
                // Same rule as drawing: without a viewmodel the sheath finishes immediately and
                // the weapon state returns to Holstered.
                if (Viewmodel == null)
                {
                    state.Player.WeaponState = ArenaWeaponState.Holstered;
                    Status = "WEAPON SHEATHED";
                }
                else
                {
                    Viewmodel.PlaySheath(state.Player.EquippedWeaponId);
                }
            }
        }

        /// <summary>
        /// Spell readiness shows the Alteration overlay and sets the cast flag to false;
        /// PlaySpellCastPresentation shows the element's overlay and sets it to true.
        /// </summary>
        public void EnterSpellReadyPresentation()
        {
            CancelWeaponActionForSpell();
            Viewmodel?.Hide(state.Player.EquippedWeaponId);
            SpellVfx?.PlayPlayerOverlay(ArenaSpellElementV01.Alteration);
            spellPresentationActive = true;
            SpellCastPresentationActive = false;
            Status = "SPELL READY";
        }

        public void PlaySpellCastPresentation(ArenaSpellElementV01 element)
        {
            CancelWeaponActionForSpell();
            Viewmodel?.Hide(state.Player.EquippedWeaponId);
            SpellVfx?.PlayPlayerOverlay(element);
            spellPresentationActive = true;
            SpellCastPresentationActive = true;
            Status = "CASTING SPELL";
        }

        /// <summary>
        /// CancelWeaponActionForSpell must run before ToggleReady, because it sets the weapon state
        /// to Holstered and ToggleReady then draws the weapon again. If the player is paralyzed,
        /// ToggleReady refuses and the weapon stays holstered.
        /// </summary>
        public void ExitSpellPresentationAndReadyWeapon()
        {
            CancelWeaponActionForSpell();
            spellPresentationActive = false;
            SpellCastPresentationActive = false;
            SpellVfx?.PlayPlayerOverlay(ArenaSpellElementV01.Alteration);
            Viewmodel?.Hide(state.Player.EquippedWeaponId);
            ToggleReady();
        }

        /// <summary>
        /// Replacing the attack runtime with a new instance drops any swing or shot in progress,
        /// and clearing the targets keeps a pending strike from landing during spell presentation.
        /// </summary>
        void CancelWeaponActionForSpell()
        {
            playerAttack = new ArenaPlayerAttackRuntimeV01();
            attackTarget = null;
            attackCitizenTarget = null;
            activeAttackIsRanged = false;
            ResetPlayerStrikeTelemetry();
            state.Player.WeaponState = ArenaWeaponState.Holstered;
        }

        /// <summary>
        /// Toggles the review staff: if it is equipped, the player falls back to unarmed; otherwise
        /// EquipWeapon is tried. If that fails, the status is left unchanged.
        /// </summary>
        public void ToggleReviewWeaponEquipment()
        {
            if (!ReviewOnlyLoadoutEnabled)
            {
                Status = "REVIEW LOADOUT DISABLED";
                return;
            }
            if (state.Player.EquippedWeaponId == "ARENA-ITEM-WEAPON-STAFF-V01")
            {
                state.Player.EquippedWeaponId = "";
                state.Player.WeaponState = ArenaWeaponState.Holstered;
                Viewmodel?.Hide("");
                Status = "REVIEW STAFF UNEQUIPPED — UNARMED FALLBACK";
                return;
            }

            if (state.Player.EquipWeapon("ARENA-ITEM-WEAPON-STAFF-V01"))
                Status = "REVIEW STAFF EQUIPPED — Q TO READY";
        }

        public bool BeginAttack()
        {
            return BeginAttack(SelectedAttackFamily);
        }

        /// <summary>
        /// Checks run in a fixed order: paralysis, water state, then fatigue. A refusal at any step
        /// returns false before anything changes.
        /// </summary>
        public bool BeginAttack(ArenaAttackFamilyV02 family)
        {
            if (PlayerActionsSuppressed)
            {
                Status = "YOU ARE PARALYZED";
                return false;
            }
            // The water state may forbid starting an attack.
            if (!ArenaWaterPlayerAuthorityV01.CanBeginPlayerOffense(state.Player.Wet, false)) return false;
            if (state.Player.Fatigue <= 0)
            {
                Status = "TOO EXHAUSTED TO ATTACK";
                return false;
            }
            // An empty weapon id means unarmed. SingleOrDefault throws if two definitions share
            // the id.
            var weapon = string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId) ? null : itemCatalog.Definitions.SingleOrDefault(value => value.ItemDefinitionId == state.Player.EquippedWeaponId);
            (int Low, int High) unarmedRange = weapon == null && productRpgState != null
                ? ArenaEquipmentRuntimeV01.CalculateUnarmedDamageRange(productRpgState.Items)
                : (2, 3);
            // Bounds from the weapon definition come first. The unarmed range is used only when
            // there is no weapon value, and it comes from the product items when that state
            // exists, otherwise it is 2 to 3.
            int lowDamage = weapon?.DamageMinimum ?? unarmedRange.Low;
            int highDamage = weapon?.DamageMaximum ?? unarmedRange.High;
            bool bow = ArenaFirstPersonEquipmentResolverV01.Resolve(weapon?.ItemDefinitionId) == ArenaFirstPersonFamilyV01.Bow;
            // Bows reach 1536 stored units; melee uses 170, the same default that
            // AcquireMeleeStrikeRecipients uses.
            int range = bow ? 1536 : 170;
            if (bow)
            {
                // A bow shot needs the camera to aim and a VFX system able to launch a projectile;
                // otherwise the attack is refused.
                if (playerCamera == null || SpellVfx == null || !SpellVfx.CanLaunchProjectile) return false;
                SpellVfx.PrepareArrowFrames();
            }
            var recovery = bow ? (double?)ArenaPlayerAttackRuntimeV01.BowRecoverySeconds(CurrentSpeedEncoded) : null;
            // The value named playerRace is taken from the class's FullClassCode, and it is 0 when
            // the registry or the RPG state is missing.
            var playerRace = productRegistry != null && productRpgState != null ? productRegistry.Class(productRpgState.ClassId).FullClassCode : (byte)0;
            byte characterLevel = productRpgState?.StoredLevel ?? 0;
            int artifactDamageDivisor = 1;
            string artifactWeaponInstanceId = "";
            int? weaponMaterialIndex = null;
            // Artifact and material data apply only when the equipped weapon instance matches an
            // equipped, unbroken product item of the same definition.
            if (productRpgState != null && weapon != null &&
                state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.Weapon,out var weaponInstanceId))
            {
                var equipped = productRpgState.Items.SingleOrDefault(item =>
                    item.StableInstanceId == weaponInstanceId && item.ItemId == weapon.ItemDefinitionId && item.Equipped && !item.Broken);
                if (equipped != null)
                {
                    if (productRegistry != null)
                    {
                        // Damage bounds of the equipped item, including its permanent effects.
                        var damageRange=ArenaEquipmentRuntimeV01.CalculateWeaponDamageRange(
                            productRegistry,equipped,lowDamage,highDamage);
                        lowDamage=damageRange.Low;
                        highDamage=damageRange.High;
                    }
                    artifactDamageDivisor=ArenaEquipmentRuntimeV01.ApplyArtifactPhysicalDamage(equipped,1);
                    if(artifactDamageDivisor!=1)artifactWeaponInstanceId=weaponInstanceId;
                    weaponMaterialIndex=ResolveEquippedWeaponMaterialIndex(equipped,weapon);
                }
            }
            // The degradation callback exists only for artifact weapons whose divisor differs from
            // 1. It commits wear first, then reports true only if the same weapon is still
            // equipped, unbroken, and now yields a divisor of 3.
            Func<int,bool> weaponDegradation = artifactDamageDivisor==1 ? null : damage=>{
                if(bow) CommitWeaponConditionLoss(artifactWeaponInstanceId,damage); else CommitEquippedWeaponConditionLoss(damage);
                if(!state.ItemRuntime.Equipment.EquippedInstanceBySlot.TryGetValue(ArenaEquipmentSlotV01.Weapon,out var currentWeapon)||
                    currentWeapon!=artifactWeaponInstanceId||productRpgState==null)return false;
                var equipped=productRpgState.Items.SingleOrDefault(value=>
                    value.StableInstanceId==currentWeapon&&value.Equipped&&!value.Broken);
                return equipped!=null&&ArenaEquipmentRuntimeV01.ApplyArtifactPhysicalDamage(equipped,1)==3;
            };
            // If the runtime rejects the request, the method returns before fatigue is charged and
            // before any presentation starts.
            if (!playerAttack.Request(state.Player,family,weapon?.ItemDefinitionId ?? "UNARMED",lowDamage,highDamage,range,playerRace,characterLevel,weapon?.OriginalItemId,artifactDamageDivisor,weaponDegradation,weaponMaterialIndex,recovery,productRpgState?.Derived.StrengthDamageAddend??0,productRpgState==null?0:
                ArenaOriginalPlayerPhysicalDamageRuntimeV01.RacialWeaponDamageAddend(productRpgState.RaceId,characterLevel,weapon?.OriginalItemId)))return false;
            SelectedAttackFamily = family;
            // Every attack costs fatigue.
            state.Player.Fatigue=ArenaFatigueActionRuntimeV01.Apply(
                state.Player.Fatigue,ArenaFatigueActionV01.HandAttack,CurrentEncumbrance(),productRpgState?.Derived.Encumbrance??1);
            // Fatigue is mirrored into the product state so the two copies stay equal.
            if(productRpgState!=null)productRpgState.FatigueStored=state.Player.Fatigue;
            activeAttackIsRanged=bow;attackTarget=null;attackCitizenTarget=null;ResetPlayerStrikeTelemetry();Status=$"ATTACK {family.ToString().ToUpperInvariant()}";
            CombatAudioEventHandler?.Invoke(bow?"PLAYER_ARROW_RELEASE":"PLAYER_WEAPON_SWING");
            if (bow)
            {
                Viewmodel?.PlayBowRelease((float)recovery!.Value);
                // The snapshot, the state reference and the weapon instance are captured at
                // release. A later impact therefore resolves with the shot's own values, even if
                // the player switches weapons meanwhile.
                var shot=playerAttack.CreateProjectileSnapshot();var originState=state;var weaponInstance=state.ItemRuntime.Equipment.EquippedInstanceBySlot.GetValueOrDefault(ArenaEquipmentSlotV01.Weapon)??"";
                SpellVfx!.LaunchArrow(playerCamera.transform.position,playerCamera.transform.forward,PlayerCollisionRoot(),impact=>{
                    // The arrow only resolves while the same session and player are still alive.
                    if (ReferenceEquals(state,originState)&&state.Player.Alive) ResolvePlayerArrowImpact(shot,weaponInstance,impact);
                },()=>SimulationFrozen || !state.Player.Alive);
            }
            else Viewmodel?.PlayAttack(state.Player.EquippedWeaponId, family);
            return true;
        }

        /// <summary>
        /// Resolves one arrow contact. A living citizen is killed outright, a dead or inactive
        /// actor is ignored, and a live actor is resolved through the captured shot.
        /// </summary>
        void ResolvePlayerArrowImpact(ArenaPlayerAttackRuntimeV01 shot,string weaponInstance,ArenaSpellVfxImpactV01 collision)
        {
            var actor=collision.Collider?.GetComponentInParent<ArenaPopulationActorRuntime>();
            var civilian=collision.Collider?.GetComponentInParent<ArenaCitizenRuntimeV01>();
            if(actor==null||!actor.isActiveAndEnabled||!actor.FoundationState.Alive)
            {
                // An arrow that strikes a living citizen kills it.
                if(civilian!=null&&civilian.IsAlive)
                    ApplyLethalCitizenHits(new[]{civilian});
                return;
            }
            var results=shot.ResolveProjectileCollision(state.Player,actor.FoundationState,rng);
            if(results.Count==0)return;
            // Only the first result is used, and the telemetry records exactly one recipient.
            var result=results[0];
            lastPlayerStrikeRecipientIds.Clear();lastPlayerStrikeRecipientIds.Add(result.Target.StableInstanceId);LastPlayerStrikeRecipientCount=1;
            LastPlayerStrikeHitCount=result.HitRollPassed&&!result.PhysicalMaterialBlocked?1:0;
            LastPlayerCriticalStrikeCount=result.CriticalStrike?1:0;
            LastPlayerImpactWasRanged=result.HitRollPassed&&!result.PhysicalMaterialBlocked;
            // Ranged damage lands on contact.
            if(LastPlayerImpactWasRanged)SynchronizePhysicalRecipientHealth(result.Target);
            // A successful physical hit is recorded for visibility.
            if(LastPlayerStrikeHitCount>0&&productRpgState!=null)
                ArenaVisibilityRuntimeV01.RecordSuccessfulPhysicalHit(productRpgState);
            PresentCombatBlood(results);
            if(result.HitRollPassed&&!result.PhysicalMaterialBlocked){
                // Wear is skipped if the runtime already committed it. A negative WeaponWearDamage
                // means the damage dealt is used as the wear amount.
                if(!result.WeaponWearCommitted)CommitWeaponConditionLoss(weaponInstance,result.WeaponWearDamage<0?result.Damage:result.WeaponWearDamage);
                CombatAudioEventHandler?.Invoke("ARROW_IMPACT");
                Status=result.CriticalStrike?"Critical strike...":$"PLAYER IMPACT - {result.Damage} DAMAGE - {result.Target.StableInstanceId}";
            }
            // Damage may capture a quest actor; otherwise a defeat awards experience.
            if(!(result.Damage>0&&TryCaptureQuestActorAfterDamage(result.Target))&&result.TargetDefeated)
                AwardDefeatExperience(result.Target);
            // The RNG position is saved back to the state after the rolls, so later rolls continue
            // from the same sequence.
            state.RngState=rng.State;state.RngConsumptionCount=rng.ConsumptionCount;
        }

        /// <summary>
        /// Adds up weight times quantity. Unknown definitions and missing weights count as 0, and
        /// negative weights are clamped to 0; for example, weight 5 and quantity 3 add 15.
        /// </summary>
        int CurrentEncumbrance()=>state.ItemRuntime.Inventory.Items.Sum(item=>{
            return itemCatalog.ById.TryGetValue(item.ItemDefinitionId,out var definition)?Math.Max(0,definition.WeightRaw??0)*item.Quantity:0;
        });

        /// <summary>
        /// Casts a sphere of radius 0.12 along the camera's view across all layers, ignoring
        /// triggers. Only the first hit counts, so a wall in front hides an actor behind it.
        /// </summary>
        ArenaActorRuntimeStateV01 AcquireTarget(float range = 1.6f)
        {
            if (playerCamera == null) return null;
            if (Physics.SphereCast(playerCamera.transform.position, 0.12f, playerCamera.transform.forward, out RaycastHit hit, range, ~0, QueryTriggerInteraction.Ignore))
                return hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>()?.FoundationState;
            return null;
        }

        ArenaCitizenRuntimeV01 AcquireCitizenTarget(float range = 1.6f)
        {
            if (playerCamera == null) return null;
            if (Physics.SphereCast(playerCamera.transform.position, 0.12f,
                    playerCamera.transform.forward, out RaycastHit hit, range, ~0, QueryTriggerInteraction.Ignore))
            {
                var citizen = hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>();
                // A dead citizen counts as no target, just like a miss.
                return citizen is { IsAlive: true } ? citizen : null;
            }
            return null;
        }

        // Living, visible actors within melee reach and with a clear line, nearest first.
        public IReadOnlyList<ArenaActorRuntimeStateV01> AcquireMeleeStrikeRecipients(
            int maximumRangeStored=170)
        {
            // A missing camera or a range of zero or less gives an empty list.
            if(playerCamera==null||maximumRangeStored<=0)return Array.Empty<ArenaActorRuntimeStateV01>();
            // Bindings are refreshed when the list is empty or holds a destroyed entry, so a stale
            // cache cannot hide actors.
            if(actorRuntimes.Length==0||actorRuntimes.Any(value=>value==null))RefreshActiveActorBindings();
            var playerPoint=PlayerPoint();
            // Distance is measured from the actor's foundation position, while the view and line
            // checks use its melee target point. Ties in distance are broken by an ordinal
            // comparison of ids, so the order is always the same.
            return actorRuntimes.Where(actor=>actor!=null&&actor.isActiveAndEnabled&&actor.FoundationState.Alive)
                .Select(actor=>new{Actor=actor,Point=MeleeTargetPoint(actor),
                    Metric=ArenaOriginalAiMath.ApproximateDistance(playerPoint,actor.FoundationState.Position)})
                .Where(candidate=>candidate.Metric<=maximumRangeStored&&IsInsideMeleeViewport(candidate.Point)&&
                    HasClearMeleeLine(candidate.Actor,candidate.Point))
                .OrderBy(candidate=>candidate.Metric)
                .ThenBy(candidate=>candidate.Actor.StableInstanceId,StringComparer.Ordinal)
                .Select(candidate=>candidate.Actor.FoundationState)
                .ToArray();
        }
    }
}
