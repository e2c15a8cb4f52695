/*
 * Resolves lethal hits on street citizens and drives the guard response that can follow them,
 * along with player and actor helpers that share the same map binding. A lethal hit credits corpse
 * gold and may roll a guard appearance; a passing roll arms `guardQueue` and records the origin
 * cell. Each later `AdvanceGuardResponse` call ticks that queue until its callback fires, which
 * clears the street and dynamic actor slots, then admits transient hostile guards around the
 * origin. The street population is restored once no transient guard remains. The other helpers
 * project the player's camera into arena units, test actor destinations against occupancy and
 * liquid cells through a navigation cache keyed by package and level, and apply enemy damage to
 * the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Processes recipients against a local copy of `rng`, then writes it back, so every draw
        /// made here advances the shared sequence. An empty list returns before the RNG is copied
        /// or touched.
        /// </summary>
        private void ApplyLethalCitizenHits(IReadOnlyList<ArenaCitizenRuntimeV01> recipients)
        {
            if(recipients.Count==0) return;
            var citizenRng = new ArenaCitizenRngV01(rng.State,rng.ConsumptionCount);
            Int32 defeated=0, corpseGold=0, guardRolls=0;
            // Only the first cached runtime is checked; an empty cache, or one bound to another
            // map or level, is rebuilt before use.
            if(citizenRuntimes.Length==0||citizenRuntimes[0].ActiveMapId!=activeMapId||citizenRuntimes[0].ActiveLevelId!=activeLevelId) RefreshCitizenRuntimes();
            var package = MapGenerator?.LoadedPackage;
            var supportsGuard = package != null && SupportsSourceGuardResponse(package.Identity.MapFamily);
            // Map families without source guard response drop any pending queue and callback, so
            // nothing armed earlier can fire on this map.
            if(!supportsGuard) { guardQueue=default; guardResponseCallbackKind=GuardResponseCallbackKindV01.None; }
            // `armed` starts true when a queue was armed before this call, so the status can
            // report a queued response even if no roll in this batch passes.
            var armed = supportsGuard && guardQueue.CallbackArmed;
            // Duplicates, nulls and dead citizens are skipped, and ordinal ordering by
            // `StableCitizenId` makes the sequence of RNG draws independent of the caller's list
            // order.
            foreach(var citizen in recipients.Distinct().Where(value=>value!=null&&value.IsAlive).OrderBy(value=>value.StableCitizenId,StringComparer.Ordinal))
            {
                var result = ArenaCitizenAuthorityV01.ApplyViolence(citizen.State,ArenaCitizenViolenceOutcomeV01.Lethal,citizenRng);
                citizen.ApplyViolence(result);
                CommitCitizenCorpseGold(citizen.StableCitizenId,result.CorpseGold);
                // The appearance roll is 0..99 from one 16-bit draw, with stored level 0 when
                // there is no RPG state. No roll is drawn on map families without guard support.
                if(supportsGuard && ArenaGuardResponseAuthorityV01.EvaluateAppearance(productRpgState?.StoredLevel??0,citizenRng.NextUInt16()%100).Appears)
                {
                    guardRolls++;
                    // A passing roll arms the queue only while no dynamic encounter actor or
                    // transient guard is live. When several citizens pass, each one re-arms the
                    // queue and the last of them sets the origin cell.
                    if(SourceActiveGuardResponseActorCount()==0)
                    {
                        guardQueue=ArenaGuardResponseAuthorityV01.ArmQueue();
                        guardResponseCallbackKind=GuardResponseCallbackKindV01.LethalCitizenViolence;
                        guardOriginCellX=ArenaCoordinateBridgeV01.ArenaUnitsToCell(citizen.State.X);
                        guardOriginCellY=ArenaCoordinateBridgeV01.ArenaUnitsToCell(citizen.State.Y);
                        armed=true;
                    }
                }
                defeated++; corpseGold+=result.CorpseGold;
            }
            // Hands the advanced state and consumption count back to the shared RNG.
            rng=new ArenaRuntimeRng(citizenRng.State){ConsumptionCount=citizenRng.ConsumptionCount};
            // Status precedence: an armed queue first, then "no guard" when every roll failed,
            // otherwise rolls passed but the active-actor gate blocked every arm.
            if(defeated!=0) Status = armed ? $"CITIZEN DEFEATED — {corpseGold} GOLD — GUARD RESPONSE QUEUED" : guardRolls==0 ? $"CITIZEN DEFEATED — {corpseGold} GOLD — NO GUARD APPEARED" : $"CITIZEN DEFEATED — {corpseGold} GOLD — ACTIVE ACTOR GATE BLOCKED GUARD QUEUE";
        }

        /// <summary>
        /// Adds a citizen's corpse gold to the item runtime as a single AddGold transaction. The
        /// transaction id combines the session generation and the citizen id.
        /// </summary>
        private void CommitCitizenCorpseGold(String citizenId,Int32 amount)
        {
            // Zero or negative amounts are skipped without a transaction.
            if(amount<=0) return;
            var result = new ArenaInventoryTransactionRuntimeV01(itemCatalog,new ArenaDefinitionEquipmentPermissionAuthorityV01()).Execute(
                state.ItemRuntime,new ArenaItemTransactionRequestV01{TransactionId="CITIZEN_CORPSE_GOLD:"+state.ItemRuntime.GameSessionGenerationId+":"+citizenId,Kind=ArenaItemTransactionKindV01.AddGold,Amount=amount});
            // A rejected transaction throws with the result code. The product projection is
            // synchronized only after a successful commit.
            if(!result.Committed) throw new InvalidOperationException("CITIZEN_CORPSE_GOLD_TRANSACTION_FAILED:"+result.Code);
            SynchronizeProductProjection();
        }

        /// <summary>
        /// Called per update with the caller's citizen RNG. It returns at once while the queue is
        /// idle; otherwise it ticks the queue and only does the batch work on the tick whose result
        /// requests the callback.
        /// </summary>
        private void AdvanceGuardResponse(ArenaNormalizedMapPackage package,ArenaCitizenRngV01 citizenRng)
        {
            if(guardQueue.UpdatesRemaining==0)return;
            var responseMapFamily=package.Identity.MapFamily;
            // Noticed-theft responses on maps that use the directions parent are judged by the
            // parent's map family, not by the loaded package's family.
            if(guardResponseCallbackKind==GuardResponseCallbackKindV01.NoticedTheft&&UsesCitizenDirectionsParent)
                responseMapFamily=citizenDirectionsParentPackage.Identity.MapFamily;
            if(!SupportsSourceGuardResponse(responseMapFamily)){guardQueue=default;guardResponseCallbackKind=GuardResponseCallbackKindV01.None;return;}
            var tick=ArenaGuardResponseAuthorityV01.AdvanceQueue(guardQueue);guardQueue=tick.State; if(!tick.InvokeCallback)return;
            EmitGuardResponseAudioEvent();
            ClearSourceStreetAndActorSlotsForGuardBatch();
            // Throws unless exactly one level of the package matches `activeLevelId`.
            var level=package.Levels.Single(value=>string.Equals(value.LevelId,activeLevelId,StringComparison.Ordinal));
            var batch=ArenaGuardResponseAuthorityV01.CreateBatchPlan(SourceCityTypeIndex(responseMapFamily),citizenRng);
            // Cells of actors still alive after the clear are reserved, so guards are never placed
            // on top of them.
            var reserved=actorRuntimes.Where(actor=>actor.FoundationState.Alive).Select(actor=>(ArenaCoordinateBridgeV01.ArenaUnitsToCell(actor.FoundationState.Position.X),ArenaCoordinateBridgeV01.ArenaUnitsToCell(actor.FoundationState.Position.Y))).ToHashSet();
            var accepted=new List<ArenaActorInstance>(batch.RequestedGuardCount);
            for(Int32 index=0;index<batch.RequestedGuardCount;index++){
                // The predicate rejects cells already reserved, including those taken by earlier
                // guards in this loop, so each admitted guard gets its own cell.
                var placement=ArenaGuardResponseAuthorityV01.SelectPlacement(guardOriginCellX,guardOriginCellY,(x,y)=>CitizenCellAcceptsActor(package,x,y)&&!reserved.Contains((x,y)));
                // The first failed placement ends the batch, so fewer guards than requested can be
                // admitted.
                if(!placement.Placed)break;
                reserved.Add((placement.CellX,placement.CellY));
                // The pre-increment gives each created guard a new `guardEventSequence` value.
                accepted.Add(ArenaGuardResponseAuthorityV01.CreateTransientGuard(activeMapId,level.LevelIndex,++guardEventSequence,placement,batch,citizenRng,EncounterSurfaceElevation(package,placement.CellX,placement.CellY)));
            }
            // By this point the street has already been cleared, so an empty batch attempts the
            // restore at once rather than leaving the map unpopulated.
            if(accepted.Count==0){
                RestoreStreetPopulationAfterGuardBatchIfComplete(package,PlayerPoint(),citizenRng);
                Status="CITIZEN GUARD RESPONSE — SOURCE PLACEMENT UNAVAILABLE";
                return;
            }
            // Bindings are refreshed after creation so the new guards appear in `actorRuntimes`
            // before the loop below selects them by id.
            activePopulationCompiler.CreateTransientActors(accepted);
            RefreshActiveActorBindings();
            var admittedIds=accepted.Select(value=>value.StableInstanceId).ToHashSet(StringComparer.Ordinal);
            // Each admitted guard follows the current freeze setting, joins the foundation actor
            // list, gets a corpse container, and is tracked in `transientGuardIds` so the next
            // clear can remove it.
            foreach(var actor in actorRuntimes.Where(value=>admittedIds.Contains(value.StableInstanceId))){
                actor.SetFrozen(SimulationFrozen);
                state.Actors.Add(actor.FoundationState);
                var corpse=RestoreOrCreateCorpseContainer(actor,activePersistentMapState,false);
                state.ItemRuntime.Containers.Add(corpse);
                transientGuardIds.Add(actor.StableInstanceId);
            }
            // The status shows admitted over requested, for example 2/3 when the third placement
            // failed.
            Status=$"CITIZEN GUARD RESPONSE — {accepted.Count}/{batch.RequestedGuardCount} "+"HOSTILE GUARDS ADMITTED";
        }

        /// <summary>
        /// Only lethal citizen violence maps to an audio event id; every other callback kind gets
        /// an empty id, and no event is raised for it.
        /// </summary>
        private static String GuardResponseAudioEventFor(GuardResponseCallbackKindV01 callbackKind)
            =>callbackKind==GuardResponseCallbackKindV01.LethalCitizenViolence ? "CITIZEN_GUARD_RESPONSE" : "";

        private void EmitGuardResponseAudioEvent()
        {
            var audioEventId=GuardResponseAudioEventFor(guardResponseCallbackKind);
            // The callback kind is reset before the handler runs, so an armed response emits its
            // audio at most once.
            guardResponseCallbackKind=GuardResponseCallbackKindV01.None;
            if(audioEventId.Length!=0)GuardResponseAudioEventHandler?.Invoke(audioEventId);
        }

        /// <summary>
        /// The live dynamic encounter actors plus transient guards make up the gate that can block
        /// arming in `ApplyLethalCitizenHits`.
        /// </summary>
        private Int32 SourceActiveGuardResponseActorCount()=>LiveDynamicEncounterActorCount()+ActiveTransientGuardCount;

        /// <summary>
        /// Makes the already-selected citizen-guard response continuation a complete source-map population.
        /// Clearing the street and dynamic actor slots here prevents a committed guard batch from overlapping
        /// ordinary citizens.
        /// </summary>
        private void ClearSourceStreetAndActorSlotsForGuardBatch()
        {
            if(activePopulationCompiler==null||activePersistentMapState==null) throw new InvalidOperationException("GUARD_RESPONSE_COMPLETE_MAP_BINDING_REQUIRED");
            CloseCitizenDialogue(); attackCitizenTarget=null;
            // The blueprint ids are copied out before `ClearDynamicActors` runs, because they are
            // still needed to purge state and persistent entries.
            var removedActorIds=activePopulationCompiler.DynamicActorBlueprints.Keys.ToArray();
            var removedActorIdSet=removedActorIds.Concat(transientGuardIds).ToHashSet(StringComparer.Ordinal);
            state.Actors.RemoveAll(actor=>removedActorIdSet.Contains(actor.StableInstanceId));
            // A container is removed when its id matches a removed actor, or when it is a
            // ":corpse" container whose parent is one of those actors.
            state.ItemRuntime.Containers.RemoveAll(container=>removedActorIdSet.Contains(container.StableInstanceId)||(container.StableInstanceId.EndsWith(":corpse",StringComparison.Ordinal)&&removedActorIdSet.Contains(container.ParentObjectId)));
            foreach(var actorId in removedActorIds){
                activePersistentMapState.DynamicActorBlueprintById.Remove(actorId);
                activePersistentMapState.ActorStateById.Remove(actorId);
                // Only dynamic blueprint ids are purged from persistent state; transient guard ids
                // are removed from the runtime lists alone.
                activePersistentMapState.ContainerStateById.Remove(actorId+":corpse");
            }
            activePopulationCompiler.ClearDynamicActors();
            activePopulationCompiler.ClearTransientRuntimeObjects();
            citizenRuntimes=Array.Empty<ArenaCitizenRuntimeV01>();
            transientGuardIds.Clear();
            // Marks the street as owned by the guard response, which is what allows
            // `RestoreStreetPopulationAfterGuardBatchIfComplete` to run later.
            guardResponseOwnsStreetPopulation=true;
            RefreshActiveActorBindings();
            // The persistent mutation sequence moves only when dynamic actors were actually
            // removed.
            if(removedActorIds.Length!=0)activePersistentMapState.MutationSequence++;
        }

        /// <summary>
        /// Restores the street population once the guard batch has ended. While any transient guard is live
        /// the street population is not restored.
        /// </summary>
        private void RestoreStreetPopulationAfterGuardBatchIfComplete(ArenaNormalizedMapPackage package,ArenaPoint2 player,ArenaCitizenRngV01 citizenRng)
        {
            if(!guardResponseOwnsStreetPopulation||ActiveTransientGuardCount!=0)return;
            guardResponseOwnsStreetPopulation=false;
            // The ownership flag is already cleared, so a missing binding abandons this
            // restoration instead of retrying it.
            if(activePopulationCompiler==null||activePersistentMapState==null)return;
            // Publish the caller's live RNG before compilation and take it back afterwards so this restoration
            // continues the caller's RNG sequence instead of rolling it back.
            state.RngState=citizenRng.State; state.RngConsumptionCount=citizenRng.ConsumptionCount;
            MaterializeTransientCitizens(package,activePersistentMapState,player,null);
            citizenRng.State=state.RngState; citizenRng.ConsumptionCount=state.RngConsumptionCount;
            Status="CITIZEN GUARD RESPONSE COMPLETE — STREET POPULATION RESTORED";
        }

        /// <summary>
        /// Uses the player camera when one is assigned, otherwise this component's own transform.
        /// Throws when no generated map root exists.
        /// </summary>
        public ArenaPoint2 PlayerPoint()
        {
            var camera = playerCamera==null ? transform : playerCamera.transform;
            var point = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(RequireCoordinateMapRoot(),camera.position);
            return new ArenaPoint2(point.X,point.Y);
        }

        private Transform RequireCoordinateMapRoot()=>
            MapGenerator?.GeneratedRoot ?? throw new InvalidOperationException("PLAYER_COORDINATE_MAP_ROOT_REQUIRED");

        public void SynchronizePlayerTransformProjection()
        {
            // Does nothing before the game state exists.
            if(state==null)return;
            state.Player.Position=PlayerPoint(); state.Player.FacingHeading=CameraHeading();
            if(UsesDungeonCreatureSlots)RefreshDungeonCreatureSlots(state.Player.Position);
        }

        /// <summary>
        /// Returns the first live, enabled actor other than the requester that is closer than the
        /// two collision radii combined, in arena units. With radii 0.25 and 0.3, for example, the
        /// minimum is ceil(0.55*128)=71. The squared comparison uses Int64 so large coordinates do
        /// not overflow.
        /// </summary>
        internal Boolean IsActorDestinationOccupied(ArenaPopulationActorRuntime requester,ArenaPoint2 candidate,out String blockerId)
        {
            if(actorRuntimes.Length==0)RefreshActiveActorBindings();
            foreach(var actor in actorRuntimes)
            {
                if(actor==null||!actor.isActiveAndEnabled||actor==requester||!actor.FoundationState.Alive)continue;
                var minimum=Mathf.CeilToInt((requester.CollisionRadiusWorld+actor.CollisionRadiusWorld)*128f);
                var dx=(Int64)candidate.X-actor.FoundationState.Position.X;
                var dy=(Int64)candidate.Y-actor.FoundationState.Position.Y;
                if(dx*dx+dy*dy>=(Int64)minimum*minimum)continue;
                blockerId=actor.StableInstanceId;
                return true;
            }
            blockerId=String.Empty; return false;
        }

        /// <summary>
        /// A destination counts as liquid when its cell is in the cached liquid set; the output
        /// holds that cell's surface id.
        /// </summary>
        internal Boolean IsActorDestinationLiquid(ArenaPoint2 candidate,out String liquidSurfaceId)
        {
            liquidSurfaceId=String.Empty;
            var package=MapGenerator?.LoadedPackage;
            // When there is no loaded package or active level, the point is reported as not
            // liquid.
            if(package==null||String.IsNullOrWhiteSpace(activeLevelId))return false;
            EnsureActorNavigationCache(package);
            var point=ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(candidate.X,candidate.Y);
            return actorLiquidCells.TryGetValue((point.X,point.Y),out liquidSurfaceId);
        }

        /// <summary>
        /// A floor blocks actors when it is a wet or lava chasm, or when it carries any liquid
        /// region or family id.
        /// </summary>
        public static Boolean IsSourceLiquidActorBarrier(ArenaNormalizedSurfaceDescriptor floor)
            =>floor!=null&&(String.Equals(floor.Kind,"WetChasm",StringComparison.Ordinal)||String.Equals(floor.Kind,"LavaChasm",StringComparison.Ordinal)||!String.IsNullOrWhiteSpace(floor.LiquidRegionId)||!String.IsNullOrWhiteSpace(floor.LiquidFamilyId));

        /// <summary>
        /// `Physics.SyncTransforms` runs at most once per frame, however many actors ask for it.
        /// </summary>
        internal void EnsureActorPhysicsTransformsSynchronized()
        {
            var currentFrame=Time.frameCount;
            if(actorPhysicsSyncFrame==currentFrame)return;
            Physics.SyncTransforms();
            actorPhysicsSyncFrame=currentFrame;
        }

        /// <summary>
        /// The cache is rebuilt only when the package instance or the active level changes.
        /// `TryAdd` keeps the first descriptor found for each cell.
        /// </summary>
        private void EnsureActorNavigationCache(ArenaNormalizedMapPackage package)
        {
            if(ReferenceEquals(actorNavigationCachePackage,package)&&String.Equals(actorNavigationCacheLevelId,activeLevelId,StringComparison.Ordinal))return;
            actorNavigationCells.Clear();
            actorNavigationEdges.Clear();
            actorDoorIdsByCell.Clear();
            actorDoorIndices.Clear();
            actorLiquidCells.Clear();
            actorSurfaceElevations.Clear();
            foreach(var cell in package.CellRegistry)
                if(String.Equals(cell.LevelId,activeLevelId,StringComparison.Ordinal))actorNavigationCells.TryAdd((cell.X,cell.Y),cell);
            foreach(var edge in package.TopologyGraph.Edges)
                if(String.Equals(edge.LevelId,activeLevelId,StringComparison.Ordinal))actorNavigationEdges.TryAdd(CanonicalTopologyEdgeKey(edge.FromCellId,edge.ToCellId),edge);
            foreach(var floor in package.FloorDescriptors)
                if(String.Equals(floor.LevelId,activeLevelId,StringComparison.Ordinal))
                {
                    // Elevation is stored in world units, at 128 arena units each.
                    actorSurfaceElevations.TryAdd((floor.X,floor.Y),floor.FloorElevationArenaUnits/128f);
                    if(IsSourceLiquidActorBarrier(floor))actorLiquidCells.TryAdd((floor.X,floor.Y),floor.SurfaceId);
                }
            var explicitRaisedCells=new HashSet<(Int32,Int32)>();
            // A raised wall overrides its cell's floor elevation with its top, offset plus size.
            // For example, 64+192 gives 2.0. Only the first raised wall per cell counts.
            foreach(var wall in package.WallDescriptors)
                if(String.Equals(wall.LevelId,activeLevelId,StringComparison.Ordinal)&&String.Equals(wall.Kind,"Raised",StringComparison.Ordinal)&&wall.OriginalVerticalOffsetArenaUnits.HasValue&&wall.OriginalVerticalSizeArenaUnits.HasValue)
                    if(explicitRaisedCells.Add((wall.X,wall.Y)))
                        actorSurfaceElevations[(wall.X,wall.Y)]=(wall.OriginalVerticalOffsetArenaUnits.Value+wall.OriginalVerticalSizeArenaUnits.Value)/128f;
            foreach(var door in package.DoorDescriptors)
                if(String.Equals(door.LevelId,activeLevelId,StringComparison.Ordinal))actorDoorIdsByCell.TryAdd((door.X,door.Y),door.DoorId);
            // Maps each door id to its index in `MapGenerator.DoorIds`; a repeated id keeps its
            // first index.
            if(MapGenerator!=null)for(Int32 i=0;i<MapGenerator.DoorIds.Length;i++)actorDoorIndices.TryAdd(MapGenerator.DoorIds[i],i);
            actorNavigationCachePackage=package; actorNavigationCacheLevelId=activeLevelId;
        }

        /// <summary>
        /// Orders the pair ordinally so A→B and B→A share one key.
        /// </summary>
        private static (String,String) CanonicalTopologyEdgeKey(String a,String b)
            =>String.CompareOrdinal(a,b)<=0 ? (a,b) : (b,a);

        /// <summary>
        /// Converts the camera yaw into a 0..511 heading. 90° gives 128, and 359.9° rounds to 512,
        /// which the mask wraps to 0.
        /// </summary>
        private Int32 CameraHeading()
        {
            if(playerCamera==null)return 0;
            Single y=playerCamera.transform.eulerAngles.y;
            return Mathf.RoundToInt(Mathf.Repeat(y,360f)*512f/360f) & 511;
        }

        public Boolean PlayerTargetSuppressedFor(Byte originalActorType)
            =>ArenaVisibilityRuntimeV01.SuppressesEnemyTarget(productRpgState,originalActorType);

        public Boolean ActorSpellSuppressed(ArenaPopulationActorRuntime actor)
            =>productEngines!=null&&productEngines.ActorRpgStates.TryGetValue(actor.StableInstanceId,out var actorRpg)&&actorRpg.Silenced;

        /// <summary>
        /// Ignored when there is no state or the player is already dead. With RPG state, negative
        /// damage is clamped to zero and the magical shield absorbs first, then health is copied
        /// back into the RPG state.
        /// </summary>
        public void ReceiveEnemyImpact(ArenaPopulationActorRuntime actor,Int32 rawDamage)
        {
            if(state==null||!state.Player.Alive)return;
            LastEnemyImpactActorTemplateId=actor.ActorTemplateId;
            LastEnemyImpactOriginalClassId=actor.SourceOriginalClassId;
            LastEnemyImpactUsesWeaponOrArmorSound=ActorHasWeaponOrArmor(actor)&&PlayerHasWeaponOrArmorEquipped();
            var damage=productRpgState==null?rawDamage:ArenaMagicRuntimeV01.ConsumeMagicalShield(productRpgState,Math.Max(0,rawDamage));
            state.ApplyPlayerDamage(damage);
            if(productRpgState!=null)productRpgState.Health=state.Player.Health;
            // Impact audio plays only while the player survives the hit.
            if(state.Player.Alive)CombatAudioEventHandler?.Invoke(LastEnemyImpactUsesWeaponOrArmorSound?"WEAPON_OR_ARMOR_IMPACT":"PLAYER_HIT");
            var exposure = productRpgState==null ? null : ArenaCreatureConditionRuntimeV01.ResolveSuccessfulImpact(actor.ResolvedOriginalDynamicActorType,productRpgState);
            // Status precedence: death first, then an applied disease or paralysis, otherwise the
            // damage and remaining health.
            Status=!state.Player.Alive?"PLAYER DEAD — F8 RESET":exposure?.Applied==true?exposure.Kind==ArenaCreatureConditionExposureKindV01.Disease?"YOU HAVE CONTRACTED A DISEASE.":"YOU ARE PARALYZED.":
                $"ENEMY IMPACT — {damage} DAMAGE — HP {state.Player.Health}/{state.Player.MaximumHealth}";
        }
    }
}
