/*
 * Binds the dungeon controller to the product-level RPG registry, engine state and character
 * record, and projects that state into the prototype's own runtime. Spell effects advance across
 * every actor, and rest runs through the rest/camp runtime with inn-authority and
 * hostile-proximity inputs, after which corpses it removed are hidden. The inventory is rebuilt
 * from the canonical RPG record and projected back onto it. Citizen dialogue gets a world context
 * with derived building names. Binding calls reset the cached commerce and theft runtimes so that
 * they do not outlive the state they were built on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// A negative duration throws, while zero minutes or unbound engines do nothing. Each
        /// actor's RPG state is advanced, then magic recipients are synchronized once after the
        /// loop.
        /// </summary>
        public void AdvanceActorSpellEffects(int elapsedMinutes)
        {
            if (elapsedMinutes<0) throw new ArgumentOutOfRangeException(nameof(elapsedMinutes));
            if (elapsedMinutes==0 || productEngines==null) return;
            foreach (var actor in productEngines.ActorRpgStates.Values) ArenaMagicRuntimeV01.AdvanceEffects(actor,elapsedMinutes);
            SynchronizeMagicRecipients();
        }
        public ArenaRestCampResultV02 ExecuteRest(ArenaGlobalRpgRegistryV01 registry,ArenaGlobalRpgStateV01 rpg,ArenaRestModeV02 mode,int requestedHours,int? authorityInterruptionHour=null)
        {
            // Inn authority and hostile proximity are sampled before the rest request is built, so
            // both reflect the moment rest begins.
            var innAuthority=InCityWithoutActiveInnRoom();
            var result=ArenaRestCampRuntimeV02.Execute(registry,rpg,state,new ArenaRestCampRequestV02(mode,requestedHours,innAuthority,HasHostileNearPlayer(),authorityInterruptionHour));
            // The projection runs even when rest did not execute; in that case only Status is
            // updated with the result message.
            ApplyCompletedRestProjection(result);
            return result;
        }
        /// <summary>
        /// Returns false outside a city rest context. Inside a city, unbound engines or world
        /// minutes outside the uint range (for example -1) count as having no active inn room.
        /// </summary>
        bool InCityWithoutActiveInnRoom()
        {
            var family=MapGenerator?.LoadedPackage?.Identity.MapFamily??"";
            if (!ArenaInnRestAuthorityV01.IsCityRestContext(family)) return false;
            if (productEngines==null || state.RestCamp.WorldMinutes<0 || state.RestCamp.WorldMinutes>uint.MaxValue) return true;
            // The uint cast cannot overflow because the range was checked on the previous line.
            return ArenaInnRestAuthorityV01.InCityWithoutActiveRoom(productEngines.Commerce,activeMapId,family,(uint)state.RestCamp.WorldMinutes);
        }
        void ApplyCompletedRestProjection(ArenaRestCampResultV02 result)
        {
            if (result.Executed)
            {
                // Actors whose corpses the rest removed are deactivated rather than destroyed.
                foreach (var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>())
                    if (result.RemovedCorpseActorIds.Contains(actor.StableInstanceId)) actor.gameObject.SetActive(false);
            }
            Status=result.Message;
        }
        public void CloseActiveContainer()
        {
            ActiveContainerId="";
        }
        /// <summary>
        /// Rebuilds the item runtime wholly from the RPG record: items, equipment slots and
        /// artifact identities are cleared first. The gold cast is checked, so gold above
        /// int.MaxValue throws instead of wrapping.
        /// </summary>
        public void HydrateCanonicalInventory(ArenaGlobalRpgStateV01 rpg,long gameSessionGeneration,long characterGeneration)
        {
            EnsureRootIndependentRuntimeInitialized();
            productRpgState=rpg;
            // Dropping the theft runtime keeps no instance tied to the previous RPG state.
            theftRuntime=null;
            var inventoryState=state.ItemRuntime;
            ArenaStartingDungeonPersistenceV01.RebindLootProvenance(state,gameSessionGeneration,inventoryState.MapGenerationId);
            inventoryState.GameSessionGenerationId=gameSessionGeneration;
            inventoryState.CharacterGenerationId=characterGeneration;
            inventoryState.Inventory.Items.Clear();
            inventoryState.Inventory.Gold=checked((int)rpg.Gold);
            inventoryState.Equipment.EquippedInstanceBySlot.Clear();
            inventoryState.ArtifactIdentities.Clear();
            foreach (var item in rpg.Items)
            {
                var definition=itemCatalog.Require(item.ItemId);
                // Quantity is always 1. A stored MaximumCondition of 0 means both condition fields
                // take the definition's maximum. Charges of 0 become null, and otherwise current
                // and maximum charges are both set to the stored count. Artifact 10 becomes "0x0A"
                // and effect row 3 becomes "SOURCE-EFFECT-ROW-03".
                var instance=new ArenaItemInstanceV01
                {
                    ItemInstanceId=item.StableInstanceId,
                    ItemDefinitionId=item.ItemId,
                    Quantity=1,
                    CurrentCondition=item.MaximumCondition==0?definition.ConditionMaximum:(int?)item.CurrentCondition,
                    MaximumCondition=item.MaximumCondition==0?definition.ConditionMaximum:(int?)item.MaximumCondition,
                    CurrentCharges=item.Charges==0?null:(int?)item.Charges,
                    MaximumCharges=item.Charges==0?null:(int?)item.Charges,
                    QualityId=item.ExplicitQualityId==null?"":QualityName(item.ExplicitQualityId.Value),
                    MagicEffectId=item.MagicEffectRowIndex==null?"":$"SOURCE-EFFECT-ROW-{item.MagicEffectRowIndex.Value:00}",
                    ArtifactId=item.ArtifactId==null?"":$"0x{item.ArtifactId.Value:X2}",
                    Identified=item.Identified
                };
                inventoryState.Inventory.Items.Add(instance);
                // Only non-blank artifact ids are recorded, so items without an artifact add
                // nothing.
                if (!string.IsNullOrWhiteSpace(instance.ArtifactId)) inventoryState.ArtifactIdentities.Add(instance.ArtifactId);
                // Equipped items without a slot are not placed. If two equipped items share a
                // slot, the later one in rpg.Items wins.
                if (item.Equipped && definition.EquipmentSlot!=ArenaEquipmentSlotV01.None) inventoryState.Equipment.EquippedInstanceBySlot[definition.EquipmentSlot]=instance.ItemInstanceId;
            }
            // Projects the rebuilt runtime back onto the accepted RPG record so both views agree.
            ArenaItemUnityAdapterV01.ProjectToAcceptedRpg(inventoryState,itemCatalog,rpg);
        }
        /// <summary>
        /// A loaded runtime inventory is kept and synchronized unless it is empty while the RPG
        /// record holds items. In that case the inventory is hydrated from the record, which
        /// repeats the provenance rebind and generation assignments.
        /// </summary>
        public void BindLoadedProductInventory(ArenaGlobalRpgStateV01 rpg,long gameSessionGeneration,long characterGeneration)
        {
            productRpgState=rpg;
            theftRuntime=null;
            ArenaStartingDungeonPersistenceV01.RebindLootProvenance(state,gameSessionGeneration,state.ItemRuntime.MapGenerationId);
            state.ItemRuntime.GameSessionGenerationId=gameSessionGeneration;
            state.ItemRuntime.CharacterGenerationId=characterGeneration;
            if (state.ItemRuntime.Inventory.Items.Count==0 && rpg.Items.Count!=0) HydrateCanonicalInventory(rpg,gameSessionGeneration,characterGeneration);
            else SynchronizeProductProjection();
        }
        /// <summary>
        /// Both arguments are required. The commerce and theft caches are cleared so they are
        /// rebuilt against the newly bound engines.
        /// </summary>
        public void BindUniversalProductState(ArenaGlobalRpgRegistryV01 registry,ArenaUniversalEngineStateV01 engines)
        {
            productRegistry=registry??throw new ArgumentNullException(nameof(registry));
            productEngines=engines??throw new ArgumentNullException(nameof(engines));
            commerceRuntime=null;
            theftRuntime=null;
        }
        public void BindCitizenDialogueWorldContext(string playerFullName,bool playerFemale,int playerRaceId,string playerRaceName,int localRaceId,string cityName,string cityType,string provinceName,uint citySeed,byte cityQuarter,IReadOnlyList<byte> weatherByQuarter,string sourceMapId="",string homeCityName="",string rulerTitle="",string rulerName="",int? provinceIndex=null)
        {
            if(string.IsNullOrWhiteSpace(playerFullName))throw new ArgumentException("Player name is required.",nameof(playerFullName));
            if(string.IsNullOrWhiteSpace(playerRaceName))throw new ArgumentException("Player race is required.",nameof(playerRaceName));
            if(string.IsNullOrWhiteSpace(cityName))throw new ArgumentException("City name is required.",nameof(cityName));
            if(string.IsNullOrWhiteSpace(cityType))throw new ArgumentException("City type is required.",nameof(cityType));
            if(string.IsNullOrWhiteSpace(provinceName))throw new ArgumentException("Province name is required.",nameof(provinceName));
            // Player and local race ids must both lie in 0..7.
            if(playerRaceId<0||playerRaceId>7||localRaceId<0||localRaceId>7)throw new ArgumentOutOfRangeException(nameof(localRaceId));
            // Without an explicit province index, the local race id is used, and the result must
            // lie in 0..8.
            var resolvedProvince=provinceIndex??localRaceId;
            if(resolvedProvince<0||resolvedProvince>8)throw new ArgumentOutOfRangeException(nameof(provinceIndex));
            // Weather needs exactly 36 entries, each at most 7, and cityQuarter must index into
            // it.
            if(weatherByQuarter==null||weatherByQuarter.Count!=36||weatherByQuarter.Any(value=>value>7))throw new ArgumentException("Canonical original weather context is required.",nameof(weatherByQuarter));
            if(cityQuarter>=weatherByQuarter.Count)throw new ArgumentOutOfRangeException(nameof(cityQuarter));
            // The resource is loaded on every call, but the catalog and bridge are built only once
            // and reused afterwards.
            var dialogueResource=ArenaHydratedMapAssetsV01.LoadJsonTextAsset("ArenaCitizenDialogueCatalogV01","Arena/ClassicOriginal/Population/Resources/ArenaCitizenDialogueCatalogV01.json")??throw new InvalidOperationException("CITIZEN_DIALOGUE_CATALOG_RESOURCE_REQUIRED");
            if(citizenDialogueCatalog==null)citizenDialogueCatalog=ArenaCitizenDialogueCatalogV01.LoadCanonical(dialogueResource.text);
            if(citizenDialogueBridge==null)citizenDialogueBridge=new ArenaCitizenDialogueBridgeV01(citizenDialogueCatalog,ArenaOriginalCitizenDirectionsV01.RequireSection);
            string equipmentShopName="",templeName="",tavernName="";
            // Shop, temple and tavern names are derived only when a source map id is given. Rows
            // are visited in SourceRowIndex order, so the first row of each family sets its name.
            if(!string.IsNullOrWhiteSpace(sourceMapId))
                foreach(var binding in ResolveCitizenBuildingNames(sourceMapId).Values.OrderBy(value=>value.SourceRowIndex))
                {
                    if(!string.Equals(binding.BuildingFamily,"EQUIP",StringComparison.Ordinal)&&!string.Equals(binding.BuildingFamily,"TEMPLE",StringComparison.Ordinal)&&!string.Equals(binding.BuildingFamily,"TAVERN",StringComparison.Ordinal))continue;
                    var pool=ArenaSettlementBuildingNameAuthorityV01.SourcePoolForFamily(binding.BuildingFamily);
                    // For example, citySeed 1000, row 5 and pool 2 give 1000+5+33554432 =
                    // 33555437. That seed is odd, so the owner is female. The uint sum wraps on
                    // overflow.
                    var seed=citySeed+(uint)binding.SourceRowIndex+(uint)(pool<<24);
                    var gender=(seed&1u)==0u?ArenaCitizenDialogueGenderV01.Male:ArenaCitizenDialogueGenderV01.Female;
                    var owner=ArenaCitizenNameRuntimeV01.GenerateHumanName(localRaceId,gender,seed,citizenDialogueCatalog.NameChunks);
                    var resolved=ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(binding.DisplayNameTemplate,owner,cityType);
                    if(string.Equals(binding.BuildingFamily,"EQUIP",StringComparison.Ordinal)&&string.IsNullOrWhiteSpace(equipmentShopName))equipmentShopName=resolved;
                    else if(string.Equals(binding.BuildingFamily,"TEMPLE",StringComparison.Ordinal)&&string.IsNullOrWhiteSpace(templeName))templeName=resolved;
                    else if(string.Equals(binding.BuildingFamily,"TAVERN",StringComparison.Ordinal)&&string.IsNullOrWhiteSpace(tavernName))tavernName=resolved;
                }
            citizenLocalRaceId=localRaceId;
            // Fields with no input here are passed as empty strings, null, 0 or Unknown gender,
            // and the citizen role is fixed to ordinary transient.
            citizenDialogueWorldContext=new ArenaCitizenDialogueWorldContextV01(playerFullName,playerFemale?ArenaCitizenDialogueGenderV01.Female:ArenaCitizenDialogueGenderV01.Male,playerRaceName,"",ArenaCitizenDialogueGenderV01.Unknown,cityName,cityType,provinceName,homeCityName,equipmentShopName,rulerTitle,rulerName,templeName,"","","","","","ORDINARY_TRANSIENT_CITIZEN",null,citySeed,cityQuarter,weatherByQuarter,resolvedProvince,null,0,tavernName);
        }
        public void ClearCitizenDialogueWorldContext()
        {
            // The directions parent context is cleared before the world context is dropped, and
            // any open dialogue is closed last.
            ClearCitizenDirectionsParentContext();
            citizenDialogueWorldContext=null;
            citizenLocalRaceId=0;
            CloseCitizenDialogue();
        }
        public ArenaRegionalDefenseProjectionV02 CurrentRegionalDefense()
        {
            // When unbound, a zero projection with seven armor entries and empty lists is returned
            // instead of throwing.
            if(productRegistry==null||productRpgState==null)return new ArenaRegionalDefenseProjectionV02(new int[7],Array.Empty<string>(),Array.Empty<string>());
            return ArenaRegionalDefenseProductProjectionV02.Project(productRegistry,productRpgState);
        }
        public ArenaEnemyAttackDefenseV01 CurrentEnemyAttackDefense()
        {
            if(productRegistry==null||productRpgState==null)return null;
            var frame=Time.frameCount;
            // The defense is cached per Unity frame. A change to the temple blessing adjustment
            // within that frame forces a rebuild.
            if(enemyAttackDefenseFrame==frame&&cachedEnemyAttackDefense!=null&&cachedEnemyAttackDefense.TempleBlessingAdjustment==productRpgState.TempleBlessingHitThresholdAdjustment)return cachedEnemyAttackDefense;
            var defense=CurrentRegionalDefense();
            // An agility entry missing from the encoded attributes falls back to 128.
            var agility=productRpgState.AttributesEncoded.TryGetValue("Agility",out var encoded)?encoded:(byte)128;
            cachedEnemyAttackDefense=new ArenaEnemyAttackDefenseV01(productRpgState.StoredLevel,agility,productRegistry.Class(productRpgState.ClassId).FullClassCode,defense.RegionalArmor,productRpgState.TempleBlessingHitThresholdAdjustment);
            enemyAttackDefenseFrame=frame;
            return cachedEnemyAttackDefense;
        }
        public ArenaCharacterAbilityProjectionV02 CurrentCharacterAbilities()
        {
            // Unlike the defense projections, abilities require bound product state and throw
            // otherwise.
            if(productRegistry==null||productRpgState==null)throw new InvalidOperationException("UNIVERSAL_PRODUCT_STATE_NOT_BOUND");
            return ArenaCharacterAbilityProductProjectionV02.Project(productRegistry,productRpgState);
        }
    }
}
