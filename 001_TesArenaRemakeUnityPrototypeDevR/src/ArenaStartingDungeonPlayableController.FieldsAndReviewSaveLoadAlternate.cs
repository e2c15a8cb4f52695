/*
 * Holds the playable dungeon controller's runtime fields and its save, load and reset paths, all
 * working on the shared state object. Saving serializes that state and writes it to
 * ReviewSavePath. Loading reads it back, rebuilds the RNG from the stored seed and consumption
 * count, and can also project doors, items, containers and actors onto the scene. Reset destroys
 * dropped-item objects, clears guard, citizen and service bookkeeping, resets scene actors and
 * interactions, then rebuilds state and RNG from BuildInitialState. Equipment checks, nearest
 * where-is target choice, loot provenance recording and an OnGUI review overlay read the same
 * state.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;
using Population=TesArenaRemake.Foundation.Population;

public sealed partial class ArenaStartingDungeonPlayableController:MonoBehaviour{
sealed partial record CitizenWhereIsMenuOptionV01{public string Label{get;init;} public ArenaCitizenWhereIsTargetV01 DirectTarget{get;init;} public CitizenWhereIsMenuOptionV01(string Label,ArenaCitizenWhereIsTargetV01 DirectTarget,IReadOnlyList<ArenaCitizenWhereIsTargetV01> NamedTargets){this.Label=Label;this.DirectTarget=DirectTarget;this.NamedTargets=NamedTargets;}}
/// <summary>
/// Immutable where-is destination. When the caller omits them, cell coordinates default to -1, the
/// level to 0 and ResponseOverride to an empty string.
/// </summary>
sealed class ArenaCitizenWhereIsTargetV01{public string StableTargetId{get;} public string TargetCellId{get;} public int TargetCellX{get;} public int TargetCellY{get;} public int LevelIndex{get;} public string DisplayName{get;} public string Direction{get;} public int ApproximateDistanceCells{get;} public string ResponseOverride{get;} public ArenaCitizenWhereIsTargetV01(string stableTargetId,string targetCellId,string displayName,string direction,int approximateDistanceCells,string responseOverride="",int targetCellX=-1,int targetCellY=-1,int levelIndex=0){StableTargetId=stableTargetId;TargetCellId=targetCellId;TargetCellX=targetCellX;TargetCellY=targetCellY;LevelIndex=levelIndex;DisplayName=displayName;Direction=direction;ApproximateDistanceCells=approximateDistanceCells;ResponseOverride=responseOverride;}}
/// <summary>
/// Maps property names to lower snake case, so a property such as TargetCellId is written as
/// target_cell_id.
/// </summary>
static readonly JsonSerializerOptions PersistentMapJsonOptions=new(){PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower};
public bool ReviewOnlyLoadoutEnabled=true;public bool ReviewPresentationEnabled=true;public ArenaAttackFamilyV02 SelectedAttackFamily=ArenaAttackFamilyV02.Normal;public string ActiveContainerId{get;private set;}="";
IReadOnlyList<ArenaQuestCitizenTopicV01> activeCitizenQuestTopics=Array.Empty<ArenaQuestCitizenTopicV01>();
public string Status="INITIALIZING PLAYABLE RUNTIME";public string LastSave="";public string ReviewSavePath="";
/// <summary>
/// The RNG is seeded with a fixed constant, so a fresh controller draws a repeatable sequence until
/// reset or load replaces it.
/// </summary>
ArenaPlayerAttackRuntimeV01 playerAttack=new();ArenaRuntimeRng rng=new(324508639u);readonly List<string> lastPlayerStrikeRecipientIds=new();int enemyAttackDefenseFrame=-1;string actorNavigationCacheLevelId="";
/// <summary>
/// Navigation caches keyed by cell coordinate tuples, or by a pair of ids for edges. Door ids
/// compare ordinally, so ids that differ only in case are separate keys.
/// </summary>
readonly Dictionary<(int,int),ArenaNormalizedCell> actorNavigationCells=new();readonly Dictionary<(string,string),ArenaNormalizedTopologyEdge> actorNavigationEdges=new();readonly Dictionary<(int,int),string> actorDoorIdsByCell=new();readonly Dictionary<string,int> actorDoorIndices=new(StringComparer.Ordinal);readonly Dictionary<(int,int),string> actorLiquidCells=new();readonly Dictionary<(int,int),float> actorSurfaceElevations=new();int actorPhysicsSyncFrame=-1;
ArenaPopulationActorRuntime[] actorRuntimes=Array.Empty<ArenaPopulationActorRuntime>();ArenaCitizenRuntimeV01[] citizenRuntimes=Array.Empty<ArenaCitizenRuntimeV01>();readonly List<Population.ArenaCitizenStateV01> citizenStateScratch=new();
IReadOnlyList<CitizenWhereIsMenuOptionV01> activeCitizenWhereIsMenuOptions=Array.Empty<CitizenWhereIsMenuOptionV01>();IReadOnlyList<ArenaCitizenWhereIsTargetV01> activeCitizenWhereIsSubmenuTargets=Array.Empty<ArenaCitizenWhereIsTargetV01>();
readonly HashSet<string> fixedCitizenRepeatInteractions=new(StringComparer.Ordinal);readonly HashSet<string> transientGuardIds=new(StringComparer.Ordinal);readonly HashSet<string> noticedTheftGuardReceipts=new(StringComparer.Ordinal);
long canonicalWorldMinutes=346320L;Population.ArenaCitizenTimeBandV01 citizenTimeBand=Population.ArenaCitizenTimeBandV01.Noon;
readonly Dictionary<string,GameObject> materializedDroppedWorldItems=new(StringComparer.Ordinal);string activeMapId="";string activeLevelId="";
/// <summary>
/// Finds the actor by an exact ordinal id match. It returns false when no non-null runtime has that
/// id.
/// </summary>
bool ActorHasWeaponOrArmor(string stableInstanceId)=>actorRuntimes.Any(value=>value!=null&&string.Equals(value.StableInstanceId,stableInstanceId,StringComparison.Ordinal)&&ActorHasWeaponOrArmor(value));
/// <summary>
/// An actor counts as equipped when any generated item sits in either hand or in one of the six
/// armor slots. Items only in other slots return false.
/// </summary>
static bool ActorHasWeaponOrArmor(ArenaPopulationActorRuntime actor)=>actor!=null&&actor.SourceGeneratedEquipment.Any(item=>item.Slot==ArenaEquipmentSlotV01.LeftHand||item.Slot==ArenaEquipmentSlotV01.RightHand||item.Slot==ArenaEquipmentSlotV01.Body||item.Slot==ArenaEquipmentSlotV01.Boots||item.Slot==ArenaEquipmentSlotV01.Gloves||item.Slot==ArenaEquipmentSlotV01.Greaves||item.Slot==ArenaEquipmentSlotV01.Pauldrons||item.Slot==ArenaEquipmentSlotV01.Helmet);
/// <summary>
/// The player counts as equipped if the equipped weapon id is non-blank. Otherwise any of the same
/// eight slots present as a key counts, whatever instance it maps to.
/// </summary>
bool PlayerHasWeaponOrArmorEquipped()=>!string.IsNullOrWhiteSpace(state.Player.EquippedWeaponId)||state.ItemRuntime.Equipment.EquippedInstanceBySlot.Keys.Any(slot=>slot==ArenaEquipmentSlotV01.LeftHand||slot==ArenaEquipmentSlotV01.RightHand||slot==ArenaEquipmentSlotV01.Helmet||slot==ArenaEquipmentSlotV01.Body||slot==ArenaEquipmentSlotV01.Pauldrons||slot==ArenaEquipmentSlotV01.Gloves||slot==ArenaEquipmentSlotV01.Greaves||slot==ArenaEquipmentSlotV01.Boots);
/// <summary>
/// Zero or negative damage never counts, even against an armed actor.
/// </summary>
bool ImpactHitsEquippedActor(ArenaPlayerAttackImpactV01 value)=>value.Damage>0&&ActorHasWeaponOrArmor(value.Target.StableInstanceId);
/// <summary>
/// Picks the smallest ApproximateDistanceCells and breaks ties by ordinal id order. For example,
/// two targets at 3 cells with ids "b" and "a" yield "a". An empty list yields null.
/// </summary>
static ArenaCitizenWhereIsTargetV01 NearestWhereIsTarget(IReadOnlyList<ArenaCitizenWhereIsTargetV01> targets)=>targets.OrderBy(value=>value.ApproximateDistanceCells).ThenBy(value=>value.StableTargetId,StringComparer.Ordinal).FirstOrDefault();
/// <summary>
/// Saving is refused while the weapon is Attacking, Charging, Drawing or Recovering, so no
/// mid-swing weapon state is persisted. The save text is kept in LastSave as well as written to the
/// file.
/// </summary>
public void SaveReviewState(){if(state.Player.WeaponState==ArenaWeaponState.Attacking||state.Player.WeaponState==ArenaWeaponState.Charging||state.Player.WeaponState==ArenaWeaponState.Drawing||state.Player.WeaponState==ArenaWeaponState.Recovering){Status="SAVE BLOCKED — WAIT FOR ATTACK RECOVERY";return;}LastSave=ArenaStartingDungeonPersistenceV01.Save(state,false); File.WriteAllText(ReviewSavePath,LastSave); Status="REVIEW SAVE WRITTEN — "+ReviewSavePath;}
/// <summary>
/// If the file is missing, the LastSave already in memory is used, and only an empty one aborts.
/// The RNG is rebuilt from the saved state and consumption count, so draws after loading continue
/// the saved sequence.
/// </summary>
public void LoadReviewState(bool restoreActiveMapPresentation=true){if(File.Exists(ReviewSavePath))LastSave=File.ReadAllText(ReviewSavePath); if(string.IsNullOrEmpty(LastSave)){Status="NO REVIEW SAVE";return;} state=ArenaStartingDungeonPersistenceV01.Load(LastSave); rng=new ArenaRuntimeRng(state.RngState){ConsumptionCount=state.RngConsumptionCount};
// Each generator door index is paired with the persisted door of the same id. First throws if a
// door or fixed world item is absent from the loaded state. Actors persisted as Sleeping are
// hidden instead of restored. Dropped-item objects are rebuilt last.
if(restoreActiveMapPresentation){RestorePlayerTransform(state.Player.Position,state.Player.FacingHeading); if(MapGenerator!=null)for(var i=0;i<MapGenerator.DoorIds.Length;i++)MapGenerator.SetDoorOpen(i,state.Doors.First(value=>value.StableDoorId==MapGenerator.DoorIds[i]).Open); foreach(var interaction in ActivePopulationComponents<ArenaPopulationInteractionRuntime>())if(interaction.Kind==ArenaPopulationInteractionKind.FixedItem)interaction.gameObject.SetActive(!state.WorldItems.First(value=>value.StableInstanceId==interaction.StableInstanceId).PickedUp); else if(interaction.Kind==ArenaPopulationInteractionKind.Container){state.Containers.First(value=>value.StableInstanceId==interaction.StableInstanceId);var container=state.ItemRuntime.Containers.FirstOrDefault(value=>value.StableInstanceId==interaction.StableInstanceId);interaction.ResetInteraction(); if(container!=null)interaction.ProjectContainer(container);} foreach(var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>()){var persisted=state.Actors.FirstOrDefault(value=>value.StableInstanceId==actor.StableInstanceId);if(persisted!=null){var hidden=persisted.State==ArenaAiState.Sleeping;actor.gameObject.SetActive(!hidden);if(!hidden)actor.RestoreFoundationState(persisted);}} RebuildDroppedWorldPresentation();}
// Transient attack data is not in the save, so it is cleared here. Drawing and Recovering collapse
// to Sheathed so a load never resumes a half-finished draw or recovery. Attacking and Charging are
// left as loaded.
playerAttack=new(); attackTarget=null;activeAttackIsRanged=false;ResetPlayerStrikeTelemetry(); if(state.Player.WeaponState==ArenaWeaponState.Drawing||state.Player.WeaponState==ArenaWeaponState.Recovering){state.Player.WeaponState=ArenaWeaponState.Sheathed;} Viewmodel?.RestoreState(state.Player.EquippedWeaponId,state.Player.WeaponState); Status=restoreActiveMapPresentation?"FRESH REVIEW LOAD RESTORED":"FRESH LOAD STATE HYDRATED";}
public void RestoreCanonicalPlayerTransformProjection()=>RestorePlayerTransform(state.Player.Position,state.Player.FacingHeading);
void RestorePlayerTransform(ArenaPoint2 point,int heading)
{
    // Moves the camera's parent when there is one, otherwise the camera itself. The
    // CharacterController is disabled during the move because an enabled controller overrides
    // direct position writes.
    if(playerCamera==null)return;var transform=playerCamera.transform.parent==null?playerCamera.transform:playerCamera.transform.parent;var body=transform.GetComponent<CharacterController>();if(body!=null)body.enabled=false;
    // Heading uses 512 units per full turn: 128 gives 90 degrees and 256 gives 180. The current Y
    // position is kept.
    transform.position=ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorldPreservingMapLocalY(RequireCoordinateMapRoot(),point.X,point.Y,transform.position);transform.rotation=Quaternion.Euler(0,heading*(360f/512f),0);if(body!=null)body.enabled=true;
}
public void ResetPlayableRuntime()=>ResetPlayableRuntime(projectInitialTransform:true);
/// <summary>
/// Disables the component and zeroes the enable counter before the unprojected reset, so gameplay
/// stays off until EnableBoundGameplayRuntime runs.
/// </summary>
public void ResetPlayableRuntimeWithoutMapProjection(){EnsureRootIndependentRuntimeInitialized();enabled=false;GameplayEnableCountSinceUnboundReset=0;ResetPlayableRuntime(projectInitialTransform:false);}
/// <summary>
/// Throws if the runtime is already enabled or the map binding is incomplete, so each enable must
/// follow a disable. The transform is synced before enabling, so the first frame starts from the
/// projected position.
/// </summary>
public void EnableBoundGameplayRuntime(){if(enabled)throw new InvalidOperationException("PLAYABLE_RUNTIME_ALREADY_ENABLED");if(!HasCompleteActiveMapBinding)throw new InvalidOperationException("PLAYABLE_RUNTIME_COMPLETE_MAP_BINDING_REQUIRED");SynchronizePlayerTransformProjection();enabled=true;GameplayEnableCountSinceUnboundReset++;}
/// <summary>
/// Dropped objects are destroyed first, then population transient objects and dynamic actors are
/// cleared before actor bindings are refreshed. Interactions whose object name starts with
/// PLAYER_DROP__ are not reset. State is rebuilt only after the scene reset, and the RNG is
/// reseeded from the new RngState with no carried consumption count. The map generator resets only
/// when the reset is projected.
/// </summary>
void ResetPlayableRuntime(bool projectInitialTransform)
{foreach(var value in materializedDroppedWorldItems.Values)if(value!=null){value.SetActive(false);UnityEngine.Object.Destroy(value);}materializedDroppedWorldItems.Clear();if(projectInitialTransform)RestorePlayerTransform(initialPlayerPoint,initialPlayerHeading);activePopulationCompiler?.ClearTransientRuntimeObjects();activePopulationCompiler?.ClearDynamicActors();RefreshActiveActorBindings();citizenRuntimes=Array.Empty<ArenaCitizenRuntimeV01>();transientGuardIds.Clear();noticedTheftGuardReceipts.Clear();guardQueue=default;guardResponseCallbackKind=GuardResponseCallbackKindV01.None;guardEventSequence=0;guardResponseOwnsStreetPopulation=false;theftInteractionSequence=0;citizenSimulationAccumulator=0;fixedCitizenRepeatInteractions.Clear();CloseCitizenDialogue();foreach(var actor in ActivePopulationComponents<ArenaPopulationActorRuntime>()){actor.gameObject.SetActive(true);actor.ResetActor(SimulationFrozen);}foreach(var interaction in ActivePopulationComponents<ArenaPopulationInteractionRuntime>())if(!interaction.gameObject.name.StartsWith("PLAYER_DROP__",StringComparison.Ordinal))interaction.ResetInteraction();state=BuildInitialState();rng=new ArenaRuntimeRng(state.RngState);playerAttack=new();attackTarget=null;attackCitizenTarget=null;LastSourceEncounterDispatch=null;activeAttackIsRanged=false;ResetPlayerStrikeTelemetry();SelectedAttackFamily=ArenaAttackFamilyV02.Normal;spellPresentationActive=false;SpellVfx?.ResetPresentation();Viewmodel?.Hide(state.Player.EquippedWeaponId);ActiveContainerId="";CloseActiveService();productRpgState=null;productRegistry=null;productEngines=null;commerceRuntime=null;theftRuntime=null;RandomLootGenerationEvents=0;if(projectInitialTransform)MapGenerator?.ResetGeneratedState();Status=projectInitialTransform?"DETERMINISTIC PLAYABLE RUNTIME RESET":"ROOT-INDEPENDENT PLAYABLE RUNTIME RESET"; }
public string ActiveServiceId{get;private set;}=""; public string ActiveServiceProfileId{get;private set;}="";
public string ActiveCitizenDialogue{get;private set;}=""; public string ActiveCitizenDialogueName{get;private set;}=""; public IReadOnlyList<string> ActiveCitizenDialogueChoices{get;private set;}=Array.Empty<string>();
public string LastOpenedDoorSourceWord{get;private set;}="";

/// <summary>
/// Appends one provenance entry per loot generation, using the caller's prestate and the result's
/// final state and consumption count. Each item's GeneratedOrdinal is its index in Generated. The
/// entry is SOURCE_PROVEN when there are no fail-closed slots and SOURCE_PROVEN_BOUNDED otherwise.
/// </summary>
void RecordLootProvenance(ArenaContainerInstanceV01 container,ulong prestate,ArenaLootGenerationResultV01 generated)
{
    state.LootGenerationProvenance.Add(new ArenaLootGenerationProvenanceV02{
        SpawnInstanceId=container.StableInstanceId,
        GeneratingTableId=container.LootTableId,
        SourceRecordId=container.SourceRecord,
        RngPrestate=prestate,
        RngPoststate=generated.FinalRngState,
        RngConsumptionCount=generated.RngConsumptionCount,
        GeneratedItemDefinitionIds=generated.Generated.Select(item=>item.ItemDefinitionId).ToList(),
        GeneratedItems=generated.Generated.Select((item,ordinal)=>new ArenaGeneratedLootItemProvenanceV02{
            ItemInstanceId=item.ItemInstanceId,ItemDefinitionId=item.ItemDefinitionId,Quantity=item.Quantity,
            CurrentCondition=item.CurrentCondition,MaximumCondition=item.MaximumCondition,
            MaterialOrQualityId=item.QualityId,MagicEffectId=item.MagicEffectId,
            CurrentCharges=item.CurrentCharges,MaximumCharges=item.MaximumCharges,GeneratedOrdinal=ordinal
        }).ToList(),
        AuthorityStatus=generated.FailClosedSlots.Count==0?"SOURCE_PROVEN":"SOURCE_PROVEN_BOUNDED",
        GameSessionGenerationId=state.ItemRuntime.GameSessionGenerationId,MapGenerationId=state.ItemRuntime.MapGenerationId
    });
}
/// <summary>
/// Draws only when ReviewPresentationEnabled is set. HP shows 0 while state is null. Inventory rows
/// step down 22 pixels from y=185. The telemetry box sits 430 pixels from the right screen edge and
/// prints the RNG state as eight hex digits.
/// </summary>
void OnGUI(){if(!ReviewPresentationEnabled)return;GUI.Label(new(12,78,1100,22),$"COMPLETE PLAYABLE COMBAT RUNTIME V01 • TEMPORARY TEST CHARACTER • SOURCE-PROVEN DETERMINISTIC LOOT");GUI.Label(new(12,100,1450,22),$"HP {state?.Player.Health??0}/100 • ATTACK {SelectedAttackFamily} • Q READY/SHEATH • X EQUIP/UNEQUIP REVIEW STAFF • RMB ATTACK • 1-6 FAMILY • I INVENTORY • F2 SAVE • F3 LOAD • F11 TELEMETRY");GUI.Label(new(12,122,1100,22),Status);if(InventoryVisible&&state!=null){GUI.Box(new(20,155,440,250),ReviewBanner);var y=185;foreach(var item in state.Player.Inventory){GUI.Label(new(35,y,400,20),$"{item.ItemId} x{item.Quantity}{(item.ReviewOnly?" [REVIEW ONLY]":"")}");y+=22;}}if(CombatTelemetryVisible&&state!=null)GUI.Box(new(Screen.width-430,20,410,120),$"COMBAT TELEMETRY\nRNG 0x{state.RngState:X8} / {state.RngConsumptionCount}\nRANDOM LOOT EVENTS {state.RandomLootGenerationEvents}\nPLAYER {state.Player.WeaponState}\nACTORS {ActivePopulationComponents<ArenaPopulationActorRuntime>().Length}");}
}
