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
    /// <summary>
    /// The controller's state: the bound map runtime (generator, population, persistent map
    /// state), the product RPG state and engines, the scene references, the shell's handlers, and
    /// the binding of a loaded map to the playable runtime.
    /// </summary>
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>Source record id given to equipment the player drops into the world.</summary>
        private const string DroppedEquipmentSourceRecord = "PLAYER_DROPPED_EQUIPMENT";
        /// <summary>Citizens are simulated in fixed steps of this many seconds.</summary>
        private const float CitizenSimulationTickSeconds = 1f / 60f;
        /// <summary>At most this many dungeon creatures are simulated at once; the rest wait frozen.</summary>
        private const int DungeonCreatureSlotCount = 8;
        /// <summary>Creatures farther than this (Arena units, 128 per cell) never take a slot.</summary>
        private const int DungeonCreatureSlotRange = 128 * 24;

        // Scene references. The camera, viewmodel and spell effects may be set in the inspector;
        // Awake looks for them under this object otherwise.
        [SerializeField] private Camera playerCamera;
        public ArenaFirstPersonViewmodelRuntime Viewmodel;
        public ArenaSpellVfxRuntime SpellVfx;
        /// <summary>The generator of the bound map; set by BindActiveMapRuntime.</summary>
        public NormalizedMapUnityGenerator MapGenerator;

        // Shell switches.
        public bool ExternalProductInput;
        public bool InventoryVisible;
        public bool CombatTelemetryVisible;

        // Handlers the shell installs; null while no shell is attached.
        public Action<string> CombatAudioEventHandler;
        public Action<string> DoorAudioEventHandler;
        public Action<string> SpellAudioEventHandler;
        public Action<string> GuardResponseAudioEventHandler;
        public Func<ArenaQuestAnchorProductInteractionV01, bool> QuestItemInteractionHandler;
        public Func<ArenaQuestActorProductInteractionV01, bool> QuestActorInteractionHandler;
        public Func<ArenaQuestRoleProductInteractionV01, bool> QuestRoleInteractionHandler;
        public Func<ArenaQuestRoleProductInteractionV01, bool> QuestRumorInteractionHandler;
        public Func<ArenaQuestRoleProductInteractionV01, bool> QuestWorkRumorInteractionHandler;
        public Func<IReadOnlyList<ArenaQuestCitizenTopicV01>> QuestTopicProvider;
        public Func<string, ArenaCitizenDialogueRequestV01, ArenaCitizenRngV01, string> QuestTopicResponseHandler;

        // Telemetry of the last player strike and impacts.
        public int LastPlayerStrikeRecipientCount { get; private set; }
        public int LastPlayerStrikeHitCount { get; private set; }
        public int LastPlayerCriticalStrikeCount { get; private set; }
        public bool LastPlayerImpactWasRanged { get; private set; }
        public bool LastPlayerImpactUsesWeaponOrArmorSound { get; private set; }
        public bool LastEnemyImpactUsesWeaponOrArmorSound { get; private set; }
        public ArenaRandEncounterProductDispatchResultV01 LastSourceEncounterDispatch { get; private set; }
        public int RandomLootGenerationEvents { get; private set; }
        public bool SimulationFrozen { get; private set; }
        public int GameplayEnableCountSinceUnboundReset { get; private set; }
        public ArenaCitizenConversationStageV01 ActiveCitizenConversationStage { get; private set; }

        // Runtime and product state.
        private ArenaStartingDungeonStateV01 state;
        private ArenaGlobalRpgStateV01 productRpgState;
        private ArenaGlobalRpgRegistryV01 productRegistry;
        private ArenaUniversalEngineStateV01 productEngines;
        private ArenaCommerceRuntimeV01 commerceRuntime;
        private ArenaTheftRuntimeV01 theftRuntime;
        private ArenaItemCatalogV01 itemCatalog;
        private ArenaCreatureLootProfileRegistryV01 creatureLootProfiles;
        private ArenaWorldLootCompilerV02 itemLootCompiler;
        private bool rootIndependentRuntimeInitialized;

        // The bound map.
        private ArenaPopulationCompilerRuntimeV01 activePopulationCompiler;
        private ArenaPersistentMapStateV01 activePersistentMapState;
        private ArenaNormalizedMapPackage actorNavigationCachePackage;
        private IList<ArenaAutomapAnnotationV01> activeAutomapAnnotations;
        private ArenaPoint2 initialPlayerPoint;
        private int initialPlayerHeading;

        // Combat and magic.
        private bool activeAttackIsRanged;
        private ArenaActorRuntimeStateV01 attackTarget;
        private ArenaCitizenRuntimeV01 attackCitizenTarget;
        private ArenaEnemyAttackDefenseV01 cachedEnemyAttackDefense;
        private ArenaTerrainMagicPendingOperationV01 pendingTerrainMagic;
        private bool spellPresentationActive;

        // Citizens, dialogue and guards.
        private float citizenSimulationAccumulator;
        private int currentCitizenWeatherDisplayCode;
        private int citizenLocalRaceId;
        private ArenaCitizenDialogueCatalogV01 citizenDialogueCatalog;
        private ArenaCitizenDialogueBridgeV01 citizenDialogueBridge;
        private ArenaCitizenDialogueWorldContextV01 citizenDialogueWorldContext;
        private ArenaCitizenDialogueRequestV01 activeCitizenDialogueRequest;
        private ArenaCitizenRuntimeV01 activeCitizenDialogueRuntime;
        private bool activeCitizenDialogueIsOrdinary;
        private bool activeCitizenDialogueIsInnRumor;
        private ArenaNormalizedMapPackage citizenDirectionsParentPackage;
        private ArenaPersistentMapStateV01 citizenDirectionsParentState;
        private ArenaPoint2? citizenDirectionsExteriorOrigin;
        private ArenaGuardQueueStateV01 guardQueue;
        private GuardResponseCallbackKindV01 guardResponseCallbackKind;
        private bool guardResponseOwnsStreetPopulation;
        private long guardEventSequence;
        private int guardOriginCellX;
        private int guardOriginCellY;
        private long theftInteractionSequence;

        public ArenaStartingDungeonStateV01 State => state;
        public ArenaItemCatalogV01 ItemCatalog => itemCatalog;
        public IReadOnlyList<ArenaItemInstanceV01> CanonicalInventory =>
            state?.ItemRuntime.Inventory.Items ?? (IReadOnlyList<ArenaItemInstanceV01>)Array.Empty<ArenaItemInstanceV01>();
        public IReadOnlyList<ArenaPopulationActorRuntime> ActiveActorRuntimes => actorRuntimes;
        public string ActiveMapId => activeMapId;
        public long CanonicalWorldMinutes => canonicalWorldMinutes;
        public bool SpellPresentationActive => spellPresentationActive;
        /// <summary>True while the spell presentation shows a cast rather than the ready hand.</summary>
        public bool SpellCastPresentationActive { get; private set; }

        /// <summary>The container the player has open, or null.</summary>
        public ArenaContainerInstanceV01 ActiveContainer =>
            state == null || string.IsNullOrEmpty(ActiveContainerId)
                ? null
                : state.ItemRuntime.Containers.FirstOrDefault(value =>
                    string.Equals(value.StableInstanceId, ActiveContainerId, StringComparison.Ordinal));

        /// <summary>The service the player has open, or null.</summary>
        public ArenaServiceInstanceStateV01 ActiveService =>
            productEngines == null || string.IsNullOrEmpty(ActiveServiceId)
                ? null
                : productEngines.Commerce.Services.TryGetValue(ActiveServiceId, out var service) ? service : null;

        /// <summary>Paralysis (condition 2) on the product RPG state suppresses player actions.</summary>
        public bool PlayerActionsSuppressed =>
            productRpgState != null && ArenaConditionIdentityV01.HasActive(productRpgState, 2);

        public byte CurrentStrengthEncoded => CurrentAttributeEncoded("Strength");
        public byte CurrentSpeedEncoded => CurrentAttributeEncoded("Speed");
        public int CurrentCarriedWeightSourceUnits => state == null ? 0 : CurrentEncumbrance();

        /// <summary>An encounter can be placed only on a bound, enabled map with product state.</summary>
        public bool CanDispatchSourceEncounter =>
            enabled && HasCompleteActiveMapBinding && productRpgState != null
            && activePopulationCompiler.AssetCatalog != null;

        private bool HasCompleteActiveMapBinding =>
            state != null && MapGenerator != null && MapGenerator.LoadedPackage != null
            && activePopulationCompiler != null && activePopulationCompiler.GeneratedRoot != null
            && activePersistentMapState != null && !string.IsNullOrEmpty(activeMapId)
            && !string.IsNullOrEmpty(activeLevelId);

        /// <summary>Directions are answered from the parent settlement while inside one of its interiors.</summary>
        private bool UsesCitizenDirectionsParent =>
            citizenDirectionsParentPackage != null
            && string.Equals(citizenDirectionsInteriorMapId, activeMapId, StringComparison.Ordinal);

        /// <summary>Dungeon maps (neither a settlement nor the wilderness) share a fixed number of creature slots.</summary>
        private bool UsesDungeonCreatureSlots =>
            MapGenerator?.LoadedPackage != null
            && !MapGenerator.LoadedPackage.Identity.MapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal)
            && !string.Equals(MapGenerator.LoadedPackage.Identity.MapFamily, "WILDERNESS_COMPOSITION_BASE", StringComparison.Ordinal);

        private int ActiveTransientGuardCount =>
            actorRuntimes.Count(value => value != null && transientGuardIds.Contains(value.StableInstanceId)
                && value.gameObject.activeInHierarchy && value.FoundationState.Alive);

        private string ReviewBanner =>
            Status + "\n" +
            (state == null
                ? "NO STATE"
                : $"HP {state.Player.Health}/{state.Player.MaximumHealth}  WEAPON {state.Player.WeaponState}  {SelectedAttackFamily}\n"
                  + $"MAP {activeMapId} / {activeLevelId}  ACTORS {actorRuntimes.Length}  CITIZENS {citizenRuntimes.Length}\n"
                  + $"LAST STRIKE {LastPlayerStrikeHitCount}/{LastPlayerStrikeRecipientCount}  CRITICAL {LastPlayerCriticalStrikeCount}");

        void Awake()
        {
            if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>() ?? Camera.main;
            if (Viewmodel == null) Viewmodel = GetComponentInChildren<ArenaFirstPersonViewmodelRuntime>();
            if (SpellVfx == null) SpellVfx = GetComponentInChildren<ArenaSpellVfxRuntime>();
            EnsureRootIndependentRuntimeInitialized();
        }

        /// <summary>
        /// Loads what the runtime needs whatever map is bound: the item catalog, creature loot
        /// profiles, the loot compiler, and a first state. Runs once.
        /// </summary>
        private void EnsureRootIndependentRuntimeInitialized()
        {
            if (rootIndependentRuntimeInitialized) return;
            itemCatalog ??= ArenaItemUnityAdapterV01.LoadCatalog();
            creatureLootProfiles ??= ArenaItemUnityAdapterV01.LoadCreatureLootProfiles();
            itemLootCompiler ??= new ArenaWorldLootCompilerV02(itemCatalog);
            // An inspector-assigned generator that already built its map gives the initial
            // transform; otherwise the first bound map's arrival does.
            if (MapGenerator?.GeneratedRoot != null)
            {
                initialPlayerPoint = PlayerPoint();
                initialPlayerHeading = CameraHeading();
            }
            state ??= BuildInitialState();
            rng = new ArenaRuntimeRng(state.RngState) { ConsumptionCount = state.RngConsumptionCount };
            rootIndependentRuntimeInitialized = true;
        }

        /// <summary>
        /// A fresh state for the bound map: the player at the initial point, the bound actors'
        /// foundation states, the generator's doors, and the persistent map's RNG.
        /// </summary>
        private ArenaStartingDungeonStateV01 BuildInitialState()
        {
            var built = new ArenaStartingDungeonStateV01();
            built.Player.Position = initialPlayerPoint;
            built.Player.FacingHeading = initialPlayerHeading;
            foreach (var actor in actorRuntimes)
                if (actor != null) built.Actors.Add(actor.FoundationState);
            if (MapGenerator != null)
                for (int index = 0; index < MapGenerator.DoorIds.Length; index++)
                    built.Doors.Add(new ArenaDoorStateV01 { StableDoorId = MapGenerator.DoorIds[index], Open = MapGenerator.IsDoorOpen(index) });
            if (activePersistentMapState != null)
            {
                built.RngState = activePersistentMapState.RngState;
                built.RngConsumptionCount = activePersistentMapState.RngConsumptionCount;
                built.ItemRuntime.MapGenerationId = activePersistentMapState.MapGenerationId;
                built.ItemRuntime.WorldGenerationId = activePersistentMapState.WorldGenerationId;
                built.ItemRuntime.GameSessionGenerationId = activePersistentMapState.GameSessionGenerationId;
            }
            return built;
        }

        /// <summary>Components of type T under the bound population root, inactive ones included.</summary>
        private T[] ActivePopulationComponents<T>() where T : Component =>
            activePopulationCompiler == null || activePopulationCompiler.GeneratedRoot == null
                ? Array.Empty<T>()
                : activePopulationCompiler.GeneratedRoot.GetComponentsInChildren<T>(true);

        /// <summary>Re-reads the actor runtimes of the bound population and binds them to this controller.</summary>
        private void RefreshActiveActorBindings()
        {
            actorRuntimes = ActivePopulationComponents<ArenaPopulationActorRuntime>();
            foreach (var actor in actorRuntimes) actor.BindPlayableController(this);
            dungeonCreatureSlots.RemoveWhere(value => value == null || !actorRuntimes.Contains(value));
            // The actor id to runtime mapping changed, so the physics sync runs again next frame.
            actorPhysicsSyncFrame = -1;
        }

        /// <summary>Re-reads the citizen runtimes of the bound population, in stable id order.</summary>
        private void RefreshCitizenRuntimes()
        {
            citizenRuntimes = ActivePopulationComponents<ArenaCitizenRuntimeV01>()
                .Where(value => value.State != null)
                .OrderBy(value => value.StableCitizenId, StringComparer.Ordinal)
                .ToArray();
            foreach (var citizen in citizenRuntimes) citizen.SetFrozen(SimulationFrozen);
        }

        /// <summary>
        /// Gives the nearest living creatures of the active level a simulation slot; creatures
        /// without one stay frozen until the player comes closer.
        /// </summary>
        private void RefreshDungeonCreatureSlots(ArenaPoint2 player)
        {
            dungeonCreatureCandidates.Clear();
            foreach (var actor in actorRuntimes)
            {
                if (actor == null || !actor.gameObject.activeInHierarchy || !actor.FoundationState.Alive) continue;
                int distance = ArenaCitizenAuthorityV01.ApproximateDistance(player.X, player.Y,
                    actor.FoundationState.Position.X, actor.FoundationState.Position.Y);
                if (distance > DungeonCreatureSlotRange) continue;
                dungeonCreatureCandidates.Add((actor, actor.SourceLevelRaw, distance));
            }
            var chosen = dungeonCreatureCandidates
                .OrderBy(value => value.Distance)
                .ThenBy(value => value.Runtime.StableInstanceId, StringComparer.Ordinal)
                .Take(DungeonCreatureSlotCount)
                .Select(value => value.Runtime)
                .ToHashSet();
            foreach (var actor in actorRuntimes)
            {
                if (actor == null) continue;
                bool slotted = chosen.Contains(actor);
                if (slotted == dungeonCreatureSlots.Contains(actor)) continue;
                if (slotted) dungeonCreatureSlots.Add(actor);
                else dungeonCreatureSlots.Remove(actor);
                actor.SetFrozen(!slotted);
            }
        }

        /// <summary>
        /// The corpse container of an actor, keyed by the actor id plus ":corpse". A restore reads
        /// the persisted container when there is one; otherwise a new, unlooted one is made.
        /// </summary>
        private ArenaContainerInstanceV01 RestoreOrCreateCorpseContainer(
            ArenaPopulationActorRuntime actor,
            ArenaPersistentMapStateV01 persistent,
            bool restoreExistingState)
        {
            if (actor == null) throw new ArgumentNullException(nameof(actor));
            if (persistent == null) throw new ArgumentNullException(nameof(persistent));
            string id = actor.StableInstanceId + ":corpse";
            if (restoreExistingState && persistent.ContainerStateById.TryGetValue(id, out var json))
                return JsonSerializer.Deserialize<ArenaContainerInstanceV01>(json, PersistentMapJsonOptions)
                    ?? throw new InvalidOperationException("CORPSE_CONTAINER_STATE_INVALID:" + id);
            return new ArenaContainerInstanceV01
            {
                StableInstanceId = id,
                WorldGenerationId = persistent.WorldGenerationId,
                MapGenerationId = persistent.MapGenerationId,
                MapId = activeMapId,
                LevelId = activeLevelId,
                SourceRecord = actor.SourceRecordId,
                Kind = ArenaContainerKindV01.EnemyCorpse,
                LootSeed = StableSeed(id, persistent.MapGenerationId),
            };
        }

        /// <summary>
        /// Binds a loaded map: its generator, population and persistent state become the active
        /// map runtime, saved actor and container state is restored when asked, citizens are
        /// placed, and a disabled controller is enabled when asked.
        /// </summary>
        public void BindActiveMapRuntime(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 population,
            ArenaPersistentMapStateV01 persistent,
            bool restoreExistingState,
            bool enableControllerAfterBind = false,
            IReadOnlyList<ArenaCitizenStateV01> wildernessCitizenHandoff = null)
        {
            if (generator == null) throw new ArgumentNullException(nameof(generator));
            if (population == null) throw new ArgumentNullException(nameof(population));
            if (persistent == null) throw new ArgumentNullException(nameof(persistent));
            var package = generator.LoadedPackage ?? throw new InvalidOperationException("PLAYABLE_BIND_PACKAGE_REQUIRED");
            if (!string.Equals(package.Identity.MapId, persistent.MapId, StringComparison.Ordinal))
                throw new InvalidOperationException("PLAYABLE_BIND_PERSISTENT_MAP_MISMATCH");
            EnsureRootIndependentRuntimeInitialized();
            CloseCitizenDialogue();
            ActiveContainerId = "";
            CloseActiveService();

            MapGenerator = generator;
            activePopulationCompiler = population;
            activePersistentMapState = persistent;
            activeMapId = package.Identity.MapId;
            activeLevelId = !string.IsNullOrEmpty(persistent.LastLevelId)
                ? persistent.LastLevelId
                : package.Levels.First().LevelId;
            // A deterministic reset returns the player to where this map was entered.
            initialPlayerPoint = new ArenaPoint2(persistent.PlayerPosition.X, persistent.PlayerPosition.Y);
            initialPlayerHeading = persistent.PlayerFacing;
            actorNavigationCachePackage = null;
            dungeonCreatureSlots.Clear();
            citizenRuntimes = Array.Empty<ArenaCitizenRuntimeV01>();
            transientGuardIds.Clear();
            RefreshActiveActorBindings();

            // The state keeps the player and the inventory; actors, doors, containers and the RNG
            // follow the bound map.
            state ??= BuildInitialState();
            state.Actors.Clear();
            state.ItemRuntime.Containers.RemoveAll(value => !string.Equals(value.MapId, activeMapId, StringComparison.Ordinal));
            foreach (var actor in actorRuntimes)
            {
                if (restoreExistingState && persistent.ActorStateById.TryGetValue(actor.StableInstanceId, out var actorJson))
                {
                    var restored = JsonSerializer.Deserialize<ArenaActorRuntimeStateV01>(actorJson, PersistentMapJsonOptions);
                    bool dead = restored.State == ArenaAiState.Dead;
                    actor.gameObject.SetActive(!dead);
                    if (!dead) actor.RestoreFoundationState(restored);
                }
                actor.SetFrozen(SimulationFrozen);
                state.Actors.Add(actor.FoundationState);
                if (!state.ItemRuntime.Containers.Any(value => string.Equals(value.StableInstanceId, actor.StableInstanceId + ":corpse", StringComparison.Ordinal)))
                    state.ItemRuntime.Containers.Add(RestoreOrCreateCorpseContainer(actor, persistent, restoreExistingState));
            }
            state.Doors.Clear();
            for (int index = 0; index < generator.DoorIds.Length; index++)
                state.Doors.Add(new ArenaDoorStateV01 { StableDoorId = generator.DoorIds[index], Open = generator.IsDoorOpen(index) });
            state.ItemRuntime.MapGenerationId = persistent.MapGenerationId;
            state.RngState = persistent.RngState;
            state.RngConsumptionCount = persistent.RngConsumptionCount;
            rng = new ArenaRuntimeRng(state.RngState) { ConsumptionCount = state.RngConsumptionCount };
            PreserveLegacyMapStateForMigration(population.GeneratedRoot, persistent, restoreExistingState);

            citizenSimulationAccumulator = 0f;
            // The loader places the player after binding, so citizens gather around the arrival point.
            MaterializeTransientCitizens(package, persistent, initialPlayerPoint, wildernessCitizenHandoff);
            // A controller that is already running (a rebind after a failed load) stays enabled.
            if (enableControllerAfterBind && !enabled) EnableBoundGameplayRuntime();
        }

        /// <summary>Drops the bound map. The controller stays disabled until the next bind.</summary>
        public void UnbindActiveMapRuntime()
        {
            enabled = false;
            CloseCitizenDialogue();
            ClearCitizenDirectionsParentContext();
            ActiveContainerId = "";
            CloseActiveService();
            pendingTerrainMagic = null;
            attackTarget = null;
            attackCitizenTarget = null;
            MapGenerator = null;
            activePopulationCompiler = null;
            activePersistentMapState = null;
            activeMapId = "";
            activeLevelId = "";
            actorNavigationCachePackage = null;
            actorRuntimes = Array.Empty<ArenaPopulationActorRuntime>();
            citizenRuntimes = Array.Empty<ArenaCitizenRuntimeV01>();
            dungeonCreatureSlots.Clear();
            transientGuardIds.Clear();
            GameplayEnableCountSinceUnboundReset = 0;
        }

        /// <summary>Writes the live actor, container and item state and the RNG into the persistent map state.</summary>
        public void CaptureActiveMapState(ArenaPersistentMapStateV01 target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (state == null || !string.Equals(target.MapId, activeMapId, StringComparison.Ordinal)) return;
            foreach (var actor in actorRuntimes)
                if (actor != null)
                    target.ActorStateById[actor.StableInstanceId] = JsonSerializer.Serialize(actor.FoundationState, PersistentMapJsonOptions);
            foreach (var container in state.ItemRuntime.Containers.Where(value => string.Equals(value.MapId, activeMapId, StringComparison.Ordinal)))
                target.ContainerStateById[container.StableInstanceId] = JsonSerializer.Serialize(container, PersistentMapJsonOptions);
            foreach (var item in state.ItemRuntime.WorldItems)
                target.ItemStateById[item.StableInstanceId] = JsonSerializer.Serialize(item, PersistentMapJsonOptions);
            target.RngState = state.RngState;
            target.RngConsumptionCount = state.RngConsumptionCount;
            target.LastLevelId = activeLevelId;
        }

        /// <summary>
        /// Living citizens of the bound map, copied, for the map that is loaded next. Nothing is
        /// handed over when no map is bound or the destination is the bound map itself.
        /// </summary>
        public IReadOnlyList<ArenaCitizenStateV01> CaptureWildernessCitizenHandoff(string destinationMapId, int destinationLevelIndex)
        {
            if (!HasCompleteActiveMapBinding || string.Equals(destinationMapId, activeMapId, StringComparison.Ordinal))
                return Array.Empty<ArenaCitizenStateV01>();
            return citizenRuntimes
                .Where(value => value != null && value.IsAlive && value.State != null)
                .Select(value => value.State.Clone())
                .ToArray();
        }

        /// <summary>
        /// Runs one encounter callback: the encounter RNG decides whether creatures come, and an
        /// accepted roll places them through SpawnSourceEncounter.
        /// </summary>
        public ArenaRandEncounterProductDispatchResultV01 DispatchSourceEncounter(
            ArenaRandEncounterCallbackKindV01 callbackKind,
            long worldMinutes,
            bool restInterruption)
        {
            if (!CanDispatchSourceEncounter) throw new InvalidOperationException("RAND_ENCOUNTER_ACTIVE_PRODUCT_RUNTIME_REQUIRED");
            var sourceRng = new ArenaRandEncounterRngV01(state.RngState, state.RngConsumptionCount);
            var dispatch = ArenaRandEncounterDispatchResultV01.Roll(
                callbackKind,
                worldMinutes,
                restInterruption,
                MapGenerator.LoadedPackage.Identity.MapFamily,
                8 - LiveDynamicEncounterActorCount(),
                sourceRng);
            ArenaRandEncounterProductSpawnResultV01 spawn = null;
            if (dispatch.Triggered)
                spawn = SpawnSourceEncounter(dispatch.EncounterTableIndex, dispatch.SpecialLevelFloorEnabled, sourceRng);
            else
                CommitSourceEncounterRng(sourceRng, Status);
            LastSourceEncounterDispatch = new ArenaRandEncounterProductDispatchResultV01(dispatch, spawn);
            return LastSourceEncounterDispatch;
        }

        /// <summary>
        /// Orders line, room and building ids by the number they end with, so "GATE_2" comes
        /// before "GATE_10"; ids without a trailing number come last.
        /// </summary>
        private static int FamilyRank(string id)
        {
            if (string.IsNullOrEmpty(id)) return int.MaxValue;
            int end = id.Length;
            int start = end;
            while (start > 0 && char.IsDigit(id[start - 1])) start--;
            return start < end && int.TryParse(id.Substring(start, end - start), out int rank) ? rank : int.MaxValue;
        }

        /// <summary>
        /// Placeholder target for a direction with nothing to point at, for example "Nearest Inn"
        /// gives id "UNRESOLVED:NEAREST_INN", cell -1,-1, level 0 and a fixed fallback reply.
        /// </summary>
        private static ArenaCitizenWhereIsTargetV01 Unresolved(string label)
            => new ArenaCitizenWhereIsTargetV01(
                "UNRESOLVED:" + label.ToUpperInvariant().Replace(' ', '_'),
                "",
                label,
                "",
                0,
                "I'm not sure. Try asking someone outside.",
                -1,
                -1,
                0);

        /// <summary>The closest of the targets (stable id breaks ties), or null when there is none.</summary>
        private static ArenaCitizenWhereIsTargetV01 Nearest(IReadOnlyList<ArenaCitizenWhereIsTargetV01> targets) =>
            targets?
                .OrderBy(value => value.ApproximateDistanceCells)
                .ThenBy(value => value.StableTargetId, StringComparer.Ordinal)
                .FirstOrDefault();

        /// <summary>
        /// True while the player carries an active spell effect whose registry name is
        /// Levitation; the gameplay adapter mirrors it into movement.
        /// </summary>
        public bool LevitationActive =>
            productRpgState != null && productRegistry != null &&
            productRpgState.ActiveEffects.Any(effect => effect != null && effect.RemainingTicks != 0 &&
                productRegistry.Effects.Any(definition => definition.OriginalId == effect.EffectId &&
                    definition.OriginalName.Contains("Levitat", StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// A response whose Back either returns to the conversation's menus (keepMainOnBack) or
        /// closes the dialogue.
        /// </summary>
        private void ShowCitizenResponse(string choice, bool keepMainOnBack, bool retainText = false)
        {
            activeCitizenDialogueIsOrdinary = keepMainOnBack;
            ShowCitizenResponse(choice, retainText);
        }

        /// <summary>
        /// The display name of a landmark anchor (guild, palace): a source building name bound to
        /// the anchor's line id when it needs no generated name, otherwise the fallback noun.
        /// </summary>
        private static string CitizenBuildingDisplayName(
            string lineId,
            string fallbackDisplayName,
            IReadOnlyDictionary<string, ArenaSettlementBuildingNameBindingV01> sourceNames)
        {
            if (!string.IsNullOrEmpty(lineId) && sourceNames != null &&
                sourceNames.TryGetValue(lineId, out var binding) &&
                !string.IsNullOrWhiteSpace(binding.DisplayNameTemplate) &&
                !binding.DisplayNameTemplate.Contains('%'))
                return binding.DisplayNameTemplate;
            return fallbackDisplayName;
        }

        private byte CurrentAttributeEncoded(string attribute) =>
            productRpgState != null && productRpgState.AttributesEncoded.TryGetValue(attribute, out var encoded)
                ? encoded
                : (byte)128;
    }
}
