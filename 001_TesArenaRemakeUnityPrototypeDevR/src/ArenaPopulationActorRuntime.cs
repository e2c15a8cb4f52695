/*
 * Projects one map actor's deterministic simulation state onto a Unity object and its sprite
 * presentation. The first initialization builds a profile from the bound source fields or from a
 * fallback template. It then seeds a per-instance RNG from the stable instance id, rolls spawn
 * vitals and creates the foundation state record that the AI, regeneration and save code all read
 * and write. Update turns frame time into fixed 1/14-second ticks that advance regeneration and
 * the enemy AI, and writes the resulting positions back through the CharacterController and the
 * coordinate map root. After ticking, it picks a sprite file from the camera angle and the actor's
 * heading and draws either plain frames or a humanoid composite of body, weapon and shield.
 * Restore, reset and slot-admission methods rewrite the foundation state, RNG and Unity components
 * together so the presentation keeps matching the simulation.
 */
using System;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Projection-only map ACT after source profile and animation library have been bound on the compiled object.</summary>
    [DisallowMultipleComponent]
    public sealed class ArenaPopulationActorRuntime : MonoBehaviour
    {
        /// <summary>
        /// Fixed simulation step of 14 ticks per second. A 0.1 s frame runs one tick (about 0.0714
        /// s) and carries the remaining 0.0286 s into the next frame.
        /// </summary>
        private const float SimulationTickSeconds = 1f / 14f;
        /// <summary>
        /// Hashed by StableSeed into the RNG seed, so equal ids produce equal spawn rolls. It also
        /// appears in per-instance material names and in exception messages.
        /// </summary>
        public string StableInstanceId = "";
        public string ActorTemplateId = "";
        public string SourceRecordId = "";
        public string ActivationState = "";
        public string HostilityFaction = "";
        /// <summary>
        /// The Source* values below are read by CreateProfile only when SourceProfileBound is true;
        /// otherwise the profile comes from the template registries.
        /// </summary>
        public byte SourceSpeedRaw = 0x4C;
        public int SourceMaximumHealth = 6;
        public int SourceDamageMinimumInclusive = 1;
        public int SourceDamageMaximumExclusive = 4;
        public uint SourceExperienceReward = 65u;
        public byte SourceAgilityRaw = 0x80;
        public int SourceRaceId = -1;
        public int SourceOriginalClassId = -1;
        public ArenaGeneratedHumanoidItemV01[] SourceGeneratedEquipment = Array.Empty<ArenaGeneratedHumanoidItemV01>();
        /// <summary>
        /// Selects the CreateProfile path and also gates the experience backfill in
        /// RestoreFoundationState.
        /// </summary>
        public bool SourceProfileBound;
        /// <summary>
        /// When this is not positive, RollNewSpawnVitals skips the roster roll and uses the maximum
        /// health directly.
        /// </summary>
        public int SourceMinimumHealth;
        /// <summary>
        /// Values below 24, together with a positive minimum health, make the actor use the roster
        /// health roll and experience formula.
        /// </summary>
        public byte SourceOriginalDynamicActorType;
        public byte SourceLevelRaw;
        public byte? SourceWillpowerRaw;
        public ArenaHumanoidGenerationInputsV01? SourceHumanoidGenerationInputs;
        /// <summary>
        /// Turned into a gold stack in the fixed contents only when positive.
        /// </summary>
        public int SourceGeneratedGoldAmount;
        public ArenaPopulationVisualBindingV01 Visual;
        /// <summary>
        /// When null, the primary renderer and billboard are searched among the children, including
        /// inactive ones.
        /// </summary>
        public GameObject PrimaryPresentationObject;
        /// <summary>
        /// A non-null binding switches all animation to the composite humanoid path. An empty
        /// placeholder is cleared during initialization.
        /// </summary>
        public ArenaHumanoidPresentationRuntimeBindingV01 HumanoidPresentation;
        public GameObject HumanoidWeaponOverlayObject;
        public GameObject HumanoidShieldOverlayObject;
        /// <summary>
        /// Filled lazily from the parent map generator. Every arena/world conversion throws without
        /// it.
        /// </summary>
        public Transform CoordinateMapRoot;
        /// <summary>
        /// Copied into foundationState by SetFrozen and ResetActor. Update checks the copy in
        /// foundationState, not this field.
        /// </summary>
        public bool SimulationFrozen = true;
        /// <summary>
        /// The Current* and collision fields below are diagnostic readouts rewritten every frame or
        /// tick. ResetActor clears them.
        /// </summary>
        public string CurrentState = "FROZEN";
        public int CurrentFrame;
        /// <summary>
        /// 1 to 5 are the walk files chosen from FileDirections; 6 is the death file.
        /// </summary>
        public int CurrentFileDirection = 1;
        public bool CurrentMirrored;
        public string LastCollisionReason = "NOT_QUERIED";
        public string LastCollisionObject = "";
        public int CollisionQueries;
        public int CollisionRejections;
        public int ActorOccupancyRejections;
        public string CurrentPresentationSourceAssetId = "";
        public string CurrentHumanoidPresentationState = "NOT_BOUND";

        /// <summary>
        /// The simulation record shared with the AI and the regeneration runtime.
        /// RestoreFoundationState replaces it with a snapshot.
        /// </summary>
        private ArenaActorRuntimeStateV01 foundationState;
        private ArenaActorProfileV01 profile;
        /// <summary>
        /// Created once on the first attribute change and reused afterwards; only its speed and
        /// agility are refreshed on each call.
        /// </summary>
        private ArenaActorProfileV01 effectiveMagicProfile;
        /// <summary>
        /// After every tick its state and consumption count are copied into foundationState, so a
        /// snapshot can resume the same sequence.
        /// </summary>
        private ArenaRuntimeRng rng;
        private ArenaStartingDungeonPlayableController playableController;
        /// <summary>
        /// Built lazily on the first tick with the current controller. BindPlayableController
        /// clears it so the next tick rebuilds it for the new owner.
        /// </summary>
        private ArenaUnityActorCollisionAdapter collisionAdapter;
        private MeshRenderer meshRenderer;
        /// <summary>
        /// Per-instance copy of the visual's base material, so texture swaps do not touch the
        /// shared asset.
        /// </summary>
        private Material runtimeMaterial;
        private ArenaPopulationBillboardRuntime billboard;
        private MeshRenderer weaponOverlayRenderer;
        private MeshRenderer shieldOverlayRenderer;
        private Material weaponOverlayMaterial;
        private Material shieldOverlayMaterial;
        private ArenaPopulationBillboardRuntime weaponOverlayBillboard;
        private ArenaPopulationBillboardRuntime shieldOverlayBillboard;
        private CharacterController controller;
        /// <summary>
        /// Trigger that is enabled only while the actor is a corpse.
        /// </summary>
        private SphereCollider corpseInteractionCollider;
        /// <summary>
        /// Spawn point. It also supplies the map-local height for ArenaToWorld and the resting Y
        /// for ConstrainToMovementPlane.
        /// </summary>
        private Vector3 initialPosition;
        private Quaternion initialRotation;
        private float simulationAccumulator;
        /// <summary>
        /// Time spent in the current animation state. It is reset whenever the AI state changes.
        /// </summary>
        private float animationTime;
        private ArenaAiState previousAnimationState;
        private Camera activeCamera;
        /// <summary>
        /// Maps eight 45-degree camera slots onto five sprite files. Slots 5 to 7 reuse files 4, 3
        /// and 2 and are drawn mirrored.
        /// </summary>
        private static readonly int[] FileDirections = { 1, 2, 3, 4, 5, 4, 3, 2 };
        /// <summary>
        /// Last death frame shown. Corpse and remnant states keep displaying it.
        /// </summary>
        private int lastDeathFrame;
        private bool movementCommittedOnLastSimulationTick;
        private bool initialized;
        /// <summary>
        /// True while a living actor is held out of play by SetDungeonCreatureSlot.
        /// </summary>
        private bool waitingForDungeonCreatureSlot;

        public ArenaActorRuntimeStateV01 FoundationState => foundationState;
        public long SourceSimulationUpdateSequence { get; private set; }
        /// <summary>
        /// The Resolved* values read profile or foundationState, which stay null until
        /// initialization has run.
        /// </summary>
        public byte ResolvedSpeedRaw => profile.SpeedRaw;
        public int ResolvedMaximumHealth => foundationState.MaximumHealth;
        public int ResolvedDamageMinimumInclusive => profile.DamageMinimumInclusive;
        public int ResolvedDamageMaximumExclusive => profile.DamageMaximumExclusive;
        public byte ResolvedOriginalDynamicActorType => profile.OriginalDynamicActorType;
        public bool MovementCommittedOnLastSimulationTick => movementCommittedOnLastSimulationTick;
        public bool HumanoidPresentationStateBound => HumanoidPresentation != null;
        public Transform PresentationTransform => billboard != null ? billboard.transform : transform;
        /// <summary>
        /// Without a controller it falls back to 0.2 above the pivot, the same height used for the
        /// corpse trigger centre.
        /// </summary>
        public float CollisionProbeWorldY => controller != null ? controller.bounds.center.y : transform.position.y + 0.2f;
        public float CollisionRadiusWorld => controller != null
            ? controller.radius
            : 0.18f;

        /// <summary>
        /// Called at the start of every tick, so the Last* fields describe only the latest tick.
        /// </summary>
        internal void BeginCollisionTrace()
        {
            LastCollisionReason = "CLEAR";
            LastCollisionObject = "";
        }

        internal void RecordCollisionQuery() => CollisionQueries++;

        /// <summary>
        /// Every rejection counts. Only the exact ordinal reason "ACTOR_OCCUPANCY" also counts as
        /// an occupancy rejection, and the latest rejection overwrites the previous reason and
        /// object.
        /// </summary>
        internal void RecordCollisionRejection(string reason, string objectIdentity)
        {
            CollisionRejections++;
            if (string.Equals(reason, "ACTOR_OCCUPANCY", StringComparison.Ordinal))
            {
                ActorOccupancyRejections++;
            }
            LastCollisionReason = reason;
            LastCollisionObject = objectIdentity;
        }

        private void Awake()
        {
            // Callers may initialize earlier; the guard inside makes this second call a no-op.
            InitializeRuntimeProjection();
        }

        /// <summary>Populates all Foundation state before this hierarchy becomes Unity-active or visible.</summary>
        public void InitializeRuntimeProjection()
        {
            // Makes the method idempotent, so both an explicit call and Awake can run it safely.
            if (initialized)
            {
                return;
            }

            // A binding with no resolver id and no walk directions counts as absent, so the
            // validation below does not throw for it.
            if (HumanoidPresentation != null &&
                string.IsNullOrEmpty(HumanoidPresentation.ResolverId) && HumanoidPresentation.WalkDirections.Length == 0)
            {
                HumanoidPresentation = null;
            }
            // Resolved before any state is built, so a missing map root fails before half of the
            // fields are set.
            RequireCoordinateMapRoot();
            playableController = GetComponentInParent<ArenaStartingDungeonPlayableController>();
            initialPosition = transform.position;
            initialRotation = transform.rotation;
            // The profile must exist before RollNewSpawnVitals reads its health range.
            profile = CreateProfile();
            var spawn = WorldToArena(initialPosition);
            // Deterministic per instance: the same id gives the same rolls here and in ResetActor.
            uint seed = StableSeed(StableInstanceId);
            rng = new ArenaRuntimeRng(seed);
            // The vitals roll consumes the RNG first, so the RngState stored below is the
            // post-roll state.
            var vitals = RollNewSpawnVitals();
            foundationState = new ArenaActorRuntimeStateV01
            {
                StableInstanceId = StableInstanceId,
                TemplateId = ActorTemplateId,
                SpawnPosition = spawn,
                Position = spawn,
                Heading = HeadingFromRotation(initialRotation),
                MaximumHealth = vitals.Health,
                Health = vitals.Health,
                SimulationFrozen = SimulationFrozen,
                HostileBehavior = IsConfiguredHostileCreature(),
                ActiveHostileBehavior = IsConfiguredHostileCreature(),
                TargetAcquired = StartsAsActiveHostile(),
                RngState = rng.State,
                RngConsumptionCount = rng.ConsumptionCount,
                OriginalDynamicActorType = profile.OriginalDynamicActorType,
                SourceExperienceReward = vitals.ExperienceReward,
                HumanoidGenerationInputs = SourceHumanoidGenerationInputs
            };
            // Regeneration bookkeeping is set up on the new record before anything can tick it.
            ArenaOriginalMonsterRegenerationRuntimeV01.Initialize(foundationState);
            // Fills fixed contents from the retained equipment and gold inputs.
            RebuildSourceFixedContents();
            meshRenderer = PrimaryPresentationObject != null
                ? PrimaryPresentationObject.GetComponent<MeshRenderer>()
                : GetComponentInChildren<MeshRenderer>(true);
            billboard = PrimaryPresentationObject != null
                ? PrimaryPresentationObject.GetComponent<ArenaPopulationBillboardRuntime>()
                : GetComponentInChildren<ArenaPopulationBillboardRuntime>(true);
            weaponOverlayRenderer = HumanoidWeaponOverlayObject != null ? HumanoidWeaponOverlayObject.GetComponent<MeshRenderer>() : null;
            shieldOverlayRenderer = HumanoidShieldOverlayObject != null ? HumanoidShieldOverlayObject.GetComponent<MeshRenderer>() : null;
            weaponOverlayBillboard = HumanoidWeaponOverlayObject != null ? HumanoidWeaponOverlayObject.GetComponent<ArenaPopulationBillboardRuntime>() : null;
            shieldOverlayBillboard = HumanoidShieldOverlayObject != null ? HumanoidShieldOverlayObject.GetComponent<ArenaPopulationBillboardRuntime>() : null;
            // Each billboard is told to face relative to the actor transform rather than its own
            // child transform.
            if (billboard != null)
            {
                billboard.FacingAnchor = transform;
            }
            if (weaponOverlayBillboard != null)
            {
                weaponOverlayBillboard.FacingAnchor = transform;
            }
            if (shieldOverlayBillboard != null)
            {
                shieldOverlayBillboard.FacingAnchor = transform;
            }
            controller = GetComponent<CharacterController>();
            if (controller != null)
            {
                ArenaPopulationCompilerRuntimeV01.ConfigurePopulationCollision(controller);
            }
            // At most one sphere collider is allowed: an existing one is reused, none causes one
            // to be added, and two or more throw.
            var corpseColliders = GetComponents<SphereCollider>();
            if (corpseColliders.Length > 1)
            {
                throw new InvalidOperationException($"ACTOR_CORPSE_INTERACTION_COLLIDER_DUPLICATE:{StableInstanceId}");
            }
            corpseInteractionCollider = corpseColliders.Length == 1
                ? corpseColliders[0]
                : gameObject.AddComponent<SphereCollider>();
            // The trigger is configured to a fixed size and kept disabled until
            // CompleteDeathAnimation or a corpse restore enables it.
            corpseInteractionCollider.isTrigger = true;
            corpseInteractionCollider.radius = 0.25f;
            corpseInteractionCollider.center = new Vector3(0f, 0.2f, 0f);
            corpseInteractionCollider.enabled = false;
            // Without a base material or renderer, runtimeMaterial stays null and ApplyFrame later
            // draws nothing.
            if (meshRenderer != null && Visual?.BaseMaterial != null)
            {
                runtimeMaterial = new Material(Visual.BaseMaterial)
                {
                    name = $"{Visual.BaseMaterial.name}__{StableInstanceId}"
                };
                // In play mode the renderer's material is read back after assignment, so the field
                // holds the instance the renderer actually uses. Edit mode assigns sharedMaterial
                // instead.
                if (Application.isPlaying)
                {
                    meshRenderer.material = runtimeMaterial;
                    runtimeMaterial = meshRenderer.material;
                }
                else
                {
                    meshRenderer.sharedMaterial = runtimeMaterial;
                }
            }
            // Overlay materials follow the same per-instance copy pattern, named with WEAPON or
            // SHIELD markers.
            if (weaponOverlayRenderer != null && HumanoidPresentation?.AttackWeaponOverlay?.Visual.BaseMaterial != null)
            {
                var material = HumanoidPresentation.AttackWeaponOverlay.Visual.BaseMaterial;
                weaponOverlayMaterial = new Material(material) { name = $"{material.name}__WEAPON__{StableInstanceId}" };
                if (Application.isPlaying) { weaponOverlayRenderer.material = weaponOverlayMaterial; weaponOverlayMaterial = weaponOverlayRenderer.material; }
                else { weaponOverlayRenderer.sharedMaterial = weaponOverlayMaterial; }
            }
            if (shieldOverlayRenderer != null && HumanoidPresentation?.ShieldOverlay?.Visual.BaseMaterial != null)
            {
                var material = HumanoidPresentation.ShieldOverlay.Visual.BaseMaterial;
                shieldOverlayMaterial = new Material(material) { name = $"{material.name}__SHIELD__{StableInstanceId}" };
                if (Application.isPlaying) { shieldOverlayRenderer.material = shieldOverlayMaterial; shieldOverlayMaterial = shieldOverlayRenderer.material; }
                else { shieldOverlayRenderer.sharedMaterial = shieldOverlayMaterial; }
            }
            // A real humanoid binding must have the expected resolver id, exactly five walk
            // directions, and a primary renderer and billboard. Each declared overlay also needs
            // its own renderer and billboard; otherwise initialization throws.
            if (HumanoidPresentation != null &&
                (!string.Equals(HumanoidPresentation.ResolverId, "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01", StringComparison.Ordinal) ||
                    HumanoidPresentation.WalkDirections.Length != 5 ||
                    meshRenderer == null || billboard == null ||
                    (HumanoidPresentation.AttackWeaponOverlay != null &&
                        (weaponOverlayRenderer == null || weaponOverlayBillboard == null)) ||
                    (HumanoidPresentation.ShieldOverlay != null &&
                        (shieldOverlayRenderer == null || shieldOverlayBillboard == null))))
            {
                throw new InvalidOperationException(
                    $"HUMANOID_PRESENTATION_PRODUCT_BINDING_INCOMPLETE:{StableInstanceId}");
            }
            // Matches the current state so the first UpdateAnimation does not treat it as a
            // change.
            previousAnimationState = foundationState.State;
            // Shows frame 0 of file 1 right away, so the actor is visible before its first Update.
            ApplyFrame(0, 1, false);
            // Set only at the end, so an exception above leaves the actor uninitialized and a
            // later call runs everything again.
            initialized = true;
        }

        private void Update()
        {
            // Does nothing until a visual is bound and initialization has produced state and
            // profile.
            if (Visual == null || foundationState == null || profile == null)
            {
                return;
            }
            if (!foundationState.SimulationFrozen)
            {
                // Dead actors keep accumulating ticks only while regeneration is active, which
                // lets a corpse revive.
                bool tickOriginalRegeneration = foundationState.Alive || foundationState.OriginalRegenerationActive;
                if (tickOriginalRegeneration)
                {
                    simulationAccumulator += Time.deltaTime;
                    // Long frames run several ticks. A 0.2 s frame runs two ticks (about 0.1428 s)
                    // and keeps about 0.057 s.
                    while (simulationAccumulator >= SimulationTickSeconds)
                    {
                        simulationAccumulator -= SimulationTickSeconds;
                        var regenerationTick = ArenaOriginalMonsterRegenerationRuntimeV01.Advance(
                            foundationState,
                            SimulationTickSeconds);
                        // A revive re-enables the controller and hides the corpse trigger before
                        // the AI ticks again.
                        if (regenerationTick.Revived)
                        {
                            RestoreRevivedPresentation();
                        }
                        // The AI ticks only for living actors. The "!= true" comparison treats a
                        // missing controller as not suppressing.
                        if (foundationState.Alive &&
                            playableController?.ActorActionsSuppressed(this) != true)
                        {
                            TickFoundation(SimulationTickSeconds);
                        }
                    }
                }
            }
            // Presentation runs every frame, even when the simulation is frozen.
            CurrentState = foundationState.SimulationFrozen ? "FROZEN" : ToReviewState(foundationState.State);
            UpdateDirection(ResolveActiveCamera());
            UpdateAnimation(Time.deltaTime);
        }

        public void BindPlayableController(ArenaStartingDungeonPlayableController owner)
        {
            // Rebinding the same owner keeps the existing collision adapter.
            if (ReferenceEquals(playableController, owner))
            {
                return;
            }
            playableController = owner;
            // The adapter was built with the previous owner, so it is dropped and rebuilt lazily
            // on the next tick.
            collisionAdapter = null;
        }

        public bool HasPlayableControllerBinding => playableController != null;

        public void RestoreFoundationState(ArenaActorRuntimeStateV01 restored)
        {
            if (restored == null)
            {
                throw new ArgumentNullException(nameof(restored));
            }
            // A snapshot may omit the generation inputs, in which case the source inputs fill the
            // gap. Differing inputs throw.
            if (restored.HumanoidGenerationInputs != null &&
                restored.HumanoidGenerationInputs != SourceHumanoidGenerationInputs)
            {
                throw new InvalidOperationException($"RESTORED_HUMANOID_GENERATION_INPUTS_MISMATCH:{StableInstanceId}");
            }
            restored.HumanoidGenerationInputs ??= SourceHumanoidGenerationInputs;
            foundationState = restored;
            // A restored actor starts outside the slot-waiting state.
            waitingForDungeonCreatureSlot = false;
            // Backfills experience for a living source-roster snapshot saved with zero reward,
            // using the restored maximum health rather than a new roll.
            if (restored.Alive &&
                restored.SourceExperienceReward == 0u &&
                SourceProfileBound &&
                SourceOriginalDynamicActorType < 24 &&
                restored.MaximumHealth > 0)
            {
                restored.SourceExperienceReward = ArenaCreatureExperienceAuthorityV01.ForSpawn(
                    SourceOriginalDynamicActorType,
                    restored.MaximumHealth);
            }
            // Regeneration is reinitialized on the adopted record, and hostility is recomputed
            // from the current configuration instead of the snapshot.
            ArenaOriginalMonsterRegenerationRuntimeV01.Initialize(foundationState);
            foundationState.ActiveHostileBehavior = IsConfiguredHostileCreature();
            // The RNG resumes from the saved state and count, so later rolls continue the saved
            // sequence.
            rng = new ArenaRuntimeRng(restored.RngState) { ConsumptionCount = restored.RngConsumptionCount };
            // The controller is off during the direct position write and comes back only for
            // living actors.
            if (controller != null)
            {
                controller.enabled = false;
            }
            transform.position = ArenaToWorld(restored.Position, initialPosition);
            if (controller != null)
            {
                controller.enabled = restored.Alive;
            }
            if (corpseInteractionCollider != null)
            {
                // The corpse trigger is enabled only when the restored state is a corpse.
                corpseInteractionCollider.enabled = restored.State == ArenaAiState.CorpseOrRemnant;
            }
            if (restored.State == ArenaAiState.CorpseOrRemnant)
            {
                // A corpse shows the last frame of death file 6. For example, five death frames
                // give frame 4; with no visual the frame is 0.
                lastDeathFrame = Math.Max(0, (Visual?.Direction(6).Length ?? 1) - 1);
            }
            // Tick and animation timers start fresh, so no partial tick or animation time carries
            // over from before the restore.
            simulationAccumulator = 0f;
            animationTime = 0f;
            previousAnimationState = restored.State;
            movementCommittedOnLastSimulationTick = false;
        }

        /// <summary>
        /// Replaces the live RNG and the stored copy together so they stay in step.
        /// </summary>
        public void AdoptMagicRng(uint state, ulong consumptionCount)
        {
            rng.State = state;
            rng.ConsumptionCount = consumptionCount;
            foundationState.RngState = state;
            foundationState.RngConsumptionCount = consumptionCount;
        }

        internal void SetDungeonCreatureSlot(bool admitted)
        {
            // wasAdmitted is true only for a living actor that is not admitted, meaning it must
            // wait for a slot; dead actors never wait.
            bool wasAdmitted = foundationState.Alive && !admitted;
            // Repeated calls with an unchanged outcome do nothing.
            if (waitingForDungeonCreatureSlot == wasAdmitted)
            {
                return;
            }
            waitingForDungeonCreatureSlot = wasAdmitted;
            // On entering the wait, the actor is returned to an idle, untargeted state, with any
            // attack and movement progress cleared.
            if (wasAdmitted)
            {
                foundationState.TargetAcquired = false;
                foundationState.State = ArenaAiState.Dormant;
                foundationState.StateSeconds = 0d;
                foundationState.AttackFrame = 0;
                foundationState.ImpactCommitted = false;
                foundationState.LastRequestedDisplacement = default;
                foundationState.LastAcceptedDisplacement = default;
                foundationState.ConsecutiveZeroProgressUpdates = 0;
                foundationState.LastMovementOutcome = "AWAITING_DUNGEON_CREATURE_SLOT";
                simulationAccumulator = 0f;
                animationTime = 0f;
            }
            // Spawn remnants keep their object state; any other actor is hidden while waiting and
            // shown again otherwise.
            if (foundationState.State != ArenaAiState.SpawnRemnant)
            {
                gameObject.SetActive(!wasAdmitted);
            }
        }

        public void SetFrozen(bool frozen)
        {
            SimulationFrozen = frozen;
            foundationState.SimulationFrozen = frozen;
            CurrentState = frozen ? "FROZEN" : ToReviewState(foundationState.State);
        }

        /// <summary>
        /// Returns the actor to its initial spawn. Reseeding from the id reproduces the same health
        /// and reward rolled at first initialization.
        /// </summary>
        public void ResetActor(bool frozen)
        {
            // The controller is disabled around the teleport and then re-enabled regardless of
            // whether the actor was dead before.
            if (controller != null)
            {
                controller.enabled = false;
            }
            transform.SetPositionAndRotation(initialPosition, initialRotation);
            if (controller != null)
            {
                controller.enabled = true;
            }
            waitingForDungeonCreatureSlot = false;
            foundationState.SourceDefeatKeyGranted = false;
            foundationState.SpawnPosition = WorldToArena(initialPosition);
            foundationState.Position = foundationState.SpawnPosition;
            foundationState.Heading = HeadingFromRotation(initialRotation);
            foundationState.State = ArenaAiState.Dormant;
            // A fresh RNG from the id seed, so the vitals rolled next repeat the original spawn
            // roll.
            rng = new ArenaRuntimeRng(StableSeed(StableInstanceId));
            var vitals = RollNewSpawnVitals();
            foundationState.MaximumHealth = vitals.Health;
            foundationState.Health = vitals.Health;
            foundationState.SourceExperienceReward = vitals.ExperienceReward;
            foundationState.HostileBehavior = IsConfiguredHostileCreature();
            foundationState.ActiveHostileBehavior = IsConfiguredHostileCreature();
            foundationState.TargetAcquired = StartsAsActiveHostile();
            foundationState.ImpactCommitted = false;
            foundationState.StateSeconds = 0d;
            foundationState.SimulationFrozen = frozen;
            SimulationFrozen = frozen;
            simulationAccumulator = 0f;
            animationTime = 0f;
            lastDeathFrame = 0;
            previousAnimationState = foundationState.State;
            movementCommittedOnLastSimulationTick = false;
            // Stores the post-roll RNG state, as initialization does.
            foundationState.RngState = rng.State;
            foundationState.RngConsumptionCount = rng.ConsumptionCount;
            foundationState.LastPursuitMetric = 0;
            foundationState.LastTargetPosition = default;
            foundationState.LastRequestedDisplacement = default;
            foundationState.LastAcceptedDisplacement = default;
            foundationState.ConsecutiveZeroProgressUpdates = 0;
            foundationState.TotalMovementCommits = 0;
            foundationState.TotalRejectedMovementUpdates = 0;
            foundationState.TotalAlternateSteps = 0;
            foundationState.TotalDoorRequests = 0;
            foundationState.LastMovementOutcome = "NOT_TICKED";
            // Regeneration state is reset before the fixed contents are rebuilt.
            ArenaOriginalMonsterRegenerationRuntimeV01.Reset(foundationState);
            RebuildSourceFixedContents();
            if (corpseInteractionCollider != null)
            {
                corpseInteractionCollider.enabled = false;
            }
            CurrentFrame = 0;
            CurrentFileDirection = 1;
            CurrentMirrored = false;
            LastCollisionReason = "NOT_QUERIED";
            LastCollisionObject = "";
            CollisionQueries = 0;
            CollisionRejections = 0;
            ActorOccupancyRejections = 0;
            // Redraws frame 0 of file 1 after all diagnostics are cleared.
            ApplyFrame(0, 1, false);
        }

        /// <summary>
        /// Rebuilds ordinary fixed contents and gold from the retained Population Manifest inputs.
        /// </summary>
        private void RebuildSourceFixedContents()
        {
            // Cleared first, so repeated calls from initialization and reset never duplicate
            // stacks.
            foundationState.FixedContents.Clear();
            foreach (var generated in SourceGeneratedEquipment)
            {
                foundationState.FixedContents.Add(new ArenaInventoryStackV01
                {
                    ItemId = generated.ItemId,
                    Quantity = generated.Quantity,
                    QualityId = generated.QualityId,
                    MagicEffectId = generated.MagicEffectId
                });
            }
            // The gold stack is appended after the equipment and only for a positive amount.
            if (SourceGeneratedGoldAmount > 0)
            {
                foundationState.FixedContents.Add(new ArenaInventoryStackV01
                {
                    ItemId = "ARENA-ITEM-GOLD-V01",
                    Quantity = SourceGeneratedGoldAmount
                });
            }
        }

        public void ApplyPain(int damage = 1)
        {
            // Physical damage goes straight to the AI, while magical damage below goes through the
            // regeneration runtime.
            ArenaDeterministicEnemyAiV01.ApplyPain(foundationState, damage);
        }

        public void ApplyMagicalPain(int damage = 1)
        {
            ArenaOriginalMonsterRegenerationRuntimeV01.ApplyMagicalPain(foundationState, damage);
        }

        public void ApplyDeath()
        {
            // Deals damage equal to the current health, but at least 1. For example, health 7
            // deals 7 and health 0 deals 1.
            ArenaDeterministicEnemyAiV01.ApplyPain(
                foundationState,
                Math.Max(1, foundationState.Health));
        }

        public void CompleteDeathAnimation()
        {
            // Only the Dying state can become a corpse, so repeated calls from the animation code
            // have no effect.
            if (foundationState.State != ArenaAiState.Dying)
            {
                return;
            }
            // After the corpse is committed, the controller is disabled and the corpse trigger is
            // enabled so the remains can be interacted with.
            ArenaDeterministicEnemyAiV01.CommitCorpse(foundationState);
            if (controller != null)
            {
                controller.enabled = false;
            }
            if (corpseInteractionCollider != null)
            {
                corpseInteractionCollider.enabled = true;
            }
        }

        /// <summary>
        /// Undoes the corpse presentation and restarts animation timing in the revived state.
        /// </summary>
        private void RestoreRevivedPresentation()
        {
            if (controller != null)
            {
                controller.enabled = true;
            }
            if (corpseInteractionCollider != null)
            {
                corpseInteractionCollider.enabled = false;
            }
            animationTime = 0f;
            lastDeathFrame = 0;
            previousAnimationState = foundationState.State;
            movementCommittedOnLastSimulationTick = false;
        }

        private ArenaActorProfileV01 EffectiveMagicProfile()
        {
            // Without a controller no attribute effects exist, so the base profile is returned.
            if (playableController == null)
            {
                return profile;
            }
            byte speedRaw = playableController.EffectiveActorAttribute(this, "Speed", profile.SpeedRaw);
            byte agilityRaw = playableController.EffectiveActorAttribute(this, "Agility", profile.AgilityRaw);
            // Unchanged attributes return the base profile itself rather than the cached copy.
            if (speedRaw == profile.SpeedRaw && agilityRaw == profile.AgilityRaw)
            {
                return profile;
            }

            // The other fields are copied only when the cache is first created.
            effectiveMagicProfile ??= new ArenaActorProfileV01
            {
                TemplateId = profile.TemplateId,
                MinimumHealth = profile.MinimumHealth,
                MaximumHealth = profile.MaximumHealth,
                DamageMinimumInclusive = profile.DamageMinimumInclusive,
                DamageMaximumExclusive = profile.DamageMaximumExclusive,
                AnimationRegistryId = profile.AnimationRegistryId,
                OriginalDynamicActorType = profile.OriginalDynamicActorType,
                SourceExperienceReward = profile.SourceExperienceReward,
                LevelRaw = profile.LevelRaw,
                WillpowerRaw = profile.WillpowerRaw,
                RaceId = profile.RaceId
            };
            // Only speed and agility are refreshed on each call; the remaining cached fields stay
            // as first copied.
            effectiveMagicProfile.SpeedRaw = speedRaw;
            effectiveMagicProfile.AgilityRaw = agilityRaw;
            return effectiveMagicProfile;
        }

        private void TickFoundation(double seconds)
        {
            // The position before the tick, used to tell whether Unity actually moved the actor.
            var before = foundationState.Position;
            BeginCollisionTrace();
            // The adapter is created lazily with the current controller.
            ArenaUnityActorCollisionAdapter collision =
                collisionAdapter ??= new ArenaUnityActorCollisionAdapter(this, playableController);
            // Without a controller the actor targets its own position, with no defense data and no
            // suppression.
            var tick = ArenaDeterministicEnemyAiV01.Tick(
                foundationState,
                EffectiveMagicProfile(),
                playableController?.PlayerPoint() ?? before,
                seconds,
                collision,
                rng,
                playableController?.CurrentEnemyAttackDefense(),
                playableController?.PlayerTargetSuppressedFor(profile.OriginalDynamicActorType) ?? false,
                playableController?.ActorSpellSuppressed(this) ?? false);
            // Mirrors the RNG after the AI has consumed it, so a snapshot taken now resumes
            // correctly.
            foundationState.RngState = rng.State;
            foundationState.RngConsumptionCount = rng.ConsumptionCount;
            if (tick.Moved)
            {
                // The target arena point is converted to world space, keeping the spawn's
                // map-local height.
                var world = ArenaToWorld(tick.Position, initialPosition);
                var move = world - transform.position;
                // The CharacterController applies Unity collision to the move; the actor is then
                // snapped back to its resting plane.
                if (controller != null && controller.enabled)
                {
                    controller.Move(move);
                    ConstrainToMovementPlane();
                }
                else
                {
                    // Detached tests/review proxies have no controller. The source coordinate is already collision-validated.
                    transform.position = world;
                }
            }

            // The committed position is read back from the transform, so it is wherever Unity
            // actually left the actor.
            var committed = WorldToArena(transform.position);
            movementCommittedOnLastSimulationTick = committed != before;
            foundationState.Position = committed;
            // A move the AI reported but Unity did not realize is recounted as a rejected,
            // zero-progress update.
            if (tick.Moved && !movementCommittedOnLastSimulationTick)
            {
                if (foundationState.TotalMovementCommits > 0)
                {
                    // Foundation optimistically counts every nonzero source request. If Unity/controller integration
                    // cannot realize that request, remove this attempt from accepted commit statistics too.
                    foundationState.TotalMovementCommits--;
                }
                foundationState.TotalRejectedMovementUpdates++;
                foundationState.ConsecutiveZeroProgressUpdates++;
                foundationState.LastAcceptedDisplacement = default;
                foundationState.LastMovementOutcome = "UNITY_COLLISION_REJECTED_DISPLACEMENT";
            }
            // Impacts are forwarded only with positive damage, and spells only for a spell id of
            // zero or more.
            if (tick.Impact && tick.RawDamage > 0)
            {
                playableController?.ReceiveEnemyImpact(this, tick.RawDamage);
            }
            if (tick.SpellId >= 0)
            {
                playableController?.ReceiveEnemySpell(this, tick.SpellId);
            }
            // Counts completed AI ticks; ticks skipped as dead or suppressed do not count.
            SourceSimulationUpdateSequence++;
        }

        /// <summary>
        /// Removes any vertical drift caused by CharacterController.Move by restoring the spawn's
        /// map-local Y.
        /// </summary>
        private void ConstrainToMovementPlane()
        {
            Transform root = RequireCoordinateMapRoot();
            Vector3 local = root.InverseTransformPoint(transform.position);
            float restingY = root.InverseTransformPoint(initialPosition).y;
            // Drift within 0.0001 local units is left alone, which avoids toggling the controller
            // every tick.
            if (Mathf.Abs(local.y - restingY) <= 0.0001f)
            {
                return;
            }
            local.y = restingY;
            Vector3 constrained = root.TransformPoint(local);
            // The controller is toggled only if it was enabled, and is disabled only for the
            // direct position write.
            bool enabledController = controller != null && controller.enabled;
            if (enabledController)
            {
                controller.enabled = false;
            }
            transform.position = constrained;
            if (enabledController)
            {
                controller.enabled = true;
            }
        }

        private void UpdateDirection(Camera camera)
        {
            if (camera == null)
            {
                return;
            }
            // Direction from the actor to the camera, flattened onto the ground plane. A camera
            // directly overhead gives no usable direction and keeps the previous file.
            Vector3 cameraCaller = camera.transform.position - transform.position;
            cameraCaller.y = 0f;
            if (cameraCaller.sqrMagnitude < 0.000001f)
            {
                return;
            }
            // Heading runs from 0 to 511 over a full turn; for example, 128 becomes 90 degrees.
            float headingDegrees = foundationState.Heading * 360f / 512f;
            Vector3 forward = new Vector3(
                Mathf.Sin(headingDegrees * Mathf.Deg2Rad),
                0f,
                Mathf.Cos(headingDegrees * Mathf.Deg2Rad));
            // Signed angle from the actor's facing to the camera, wrapped into 0 to 360.
            float angle = Mathf.Repeat(
                Vector3.SignedAngle(forward, cameraCaller, Vector3.up) + 360f,
                360f);
            // Rounds to the nearest 45-degree slot, and & 7 folds slot 8 back to 0. For example,
            // 200 degrees gives 4.44, slot 4, file 5 unmirrored; 250 degrees gives 5.56, slot 6,
            // file 3 mirrored.
            int slot = Mathf.RoundToInt(angle / 45f) & 7;
            CurrentFileDirection = FileDirections[slot];
            CurrentMirrored = slot >= 5;
            // The mirror flag is pushed to every billboard, including the overlays.
            if (billboard != null)
            {
                billboard.MirrorX = CurrentMirrored;
            }
            if (weaponOverlayBillboard != null)
            {
                weaponOverlayBillboard.MirrorX = CurrentMirrored;
            }
            if (shieldOverlayBillboard != null)
            {
                shieldOverlayBillboard.MirrorX = CurrentMirrored;
            }
        }

        private void UpdateAnimation(float deltaTime)
        {
            var state = foundationState.State;
            // A state change restarts animation time, so each state's animation begins at its
            // first frame.
            if (state != previousAnimationState)
            {
                animationTime = 0f;
                previousAnimationState = state;
            }
            // Humanoid composites use their own frame rules.
            if (HumanoidPresentation != null)
            {
                UpdateHumanoidAnimation(state, deltaTime);
                return;
            }
            int frame;
            int fileDirection = CurrentFileDirection;
            bool mirrored = CurrentMirrored;
            switch (state)
            {
                // Walk frames advance at 12 per second over six frames, but only while the last
                // tick moved the actor. For example, 0.3 s gives floor(3.6) = frame 3.
                case ArenaAiState.MoveTowardTarget:
                    if (movementCommittedOnLastSimulationTick)
                    {
                        animationTime += deltaTime;
                        frame = Mathf.FloorToInt(animationTime * 12f) % 6;
                    }
                    else
                    {
                        frame = 0;
                    }
                    break;
                case ArenaAiState.AttackWindup:
                case ArenaAiState.AttackImpact:
                case ArenaAiState.AttackRecovery:
                    // Attack frames are clamped to 8 to 11 and always use the unmirrored front
                    // file.
                    frame = Mathf.Clamp(foundationState.AttackFrame, 8, 11);
                    fileDirection = 1;
                    mirrored = false;
                    break;
                case ArenaAiState.PainReaction:
                    frame = 0;
                    break;
                // Death plays file 6 at 12 frames per second and holds the last frame.
                case ArenaAiState.Dying:
                    fileDirection = 6;
                    mirrored = false;
                    var deathFrames = Visual.Direction(6);
                    int frameCount = Math.Max(1, deathFrames.Length);
                    animationTime += deltaTime;
                    lastDeathFrame = Mathf.Min(frameCount - 1, Mathf.FloorToInt(animationTime * 12f));
                    frame = lastDeathFrame;
                    // Finishes once the last frame has been shown for its full time. For example,
                    // four frames finish at 4/12, about 0.333 s.
                    if (lastDeathFrame == frameCount - 1 &&
                        animationTime >= frameCount / 12f)
                    {
                        CompleteDeathAnimation();
                    }
                    break;
                // Corpses and remnants keep showing the held death frame.
                case ArenaAiState.CorpseOrRemnant:
                case ArenaAiState.SpawnRemnant:
                    fileDirection = 6;
                    mirrored = false;
                    frame = lastDeathFrame;
                    break;
                default:
                    frame = 0;
                    break;
            }
            // Mirroring survives only for files 2 to 5; the front file 1 and the death file 6 are
            // never flipped.
            ApplyFrame(
                frame,
                fileDirection,
                mirrored && fileDirection != 1 &&
                    fileDirection != 6);
        }

        /// <summary>
        /// The same state rules as UpdateAnimation, but frames are drawn from the humanoid
        /// bindings.
        /// </summary>
        private void UpdateHumanoidAnimation(ArenaAiState state, float deltaTime)
        {
            switch (state)
            {
                case ArenaAiState.MoveTowardTarget:
                    int walkFrame = 0;
                    if (movementCommittedOnLastSimulationTick)
                    {
                        animationTime += deltaTime;
                        walkFrame = Mathf.FloorToInt(animationTime * 12f) % 6;
                    }
                    ApplyHumanoidWalkFrame(
                        walkFrame,
                        CurrentFileDirection,
                        CurrentMirrored && CurrentFileDirection != 1);
                    return;
                case ArenaAiState.AttackWindup:
                case ArenaAiState.AttackImpact:
                case ArenaAiState.AttackRecovery:
                    // Attack frames 8 to 10 map onto composite frames 0 to 2. For example,
                    // AttackFrame 10 gives 2 and 11 is clamped to 2.
                    ApplyHumanoidAttackFrame(Mathf.Clamp(
                        foundationState.AttackFrame - 8,
                        0,
                        2));
                    return;
                case ArenaAiState.Dying:
                    // The humanoid death is a single flat image, so Dying completes after one
                    // frame time (1/12 s).
                    animationTime += deltaTime;
                    ApplyHumanoidDeathFrame();
                    if (animationTime >= 1f / 12f)
                    {
                        CompleteDeathAnimation();
                    }
                    break;
                case ArenaAiState.CorpseOrRemnant:
                case ArenaAiState.SpawnRemnant:
                    ApplyHumanoidDeathFrame();
                    return;
                default:
                    // Idle and other states show walk frame 0 in the current direction.
                    ApplyHumanoidWalkFrame(0, CurrentFileDirection, CurrentMirrored && CurrentFileDirection != 1);
                    break;
            }
        }

        private void ApplyHumanoidWalkFrame(int frame, int fileDirection, bool mirrored)
        {
            var present = HumanoidPresentation;
            // Files 1 to 5 map onto indexes 0 to 4 of the five walk directions checked at
            // initialization.
            int direction = Mathf.Clamp(fileDirection, 1, 5) - 1;
            ApplyHumanoidComponent(meshRenderer, runtimeMaterial, billboard, present.WalkDirections[direction], frame, mirrored, true);
            // The weapon overlay is hidden while walking. The shield shows only facing the front
            // file, when its strip has nine frames.
            SetOverlayActive(HumanoidWeaponOverlayObject, false);
            if (present.ShieldOverlay != null &&
                present.ShieldOverlay.Visual.Direction1.Length == 9 &&
                fileDirection == 1)
            {
                ApplyHumanoidComponent(shieldOverlayRenderer, shieldOverlayMaterial, shieldOverlayBillboard,
                    present.ShieldOverlay, frame, false, false);
            }
            else
            {
                SetOverlayActive(HumanoidShieldOverlayObject, false);
            }
            CurrentHumanoidPresentationState = "WALK_DIRECTION_" + fileDirection;
            // The recorded frame is clamped to the six walk frames even if the texture strip
            // differs.
            CurrentFrame = Mathf.Clamp(frame, 0, 5);
            CurrentFileDirection = fileDirection;
            CurrentMirrored = mirrored;
        }

        private void ApplyHumanoidAttackFrame(int frame)
        {
            var present = HumanoidPresentation;
            // Attack frames are limited to 0 to 2 and are always unmirrored.
            int clamped = Mathf.Clamp(frame, 0, 2);
            ApplyHumanoidComponent(meshRenderer, runtimeMaterial, billboard, present.AttackBody, clamped, false, true);
            if (present.AttackWeaponOverlay != null)
            {
            ApplyHumanoidComponent(weaponOverlayRenderer, weaponOverlayMaterial, weaponOverlayBillboard,
                present.AttackWeaponOverlay, clamped, false, false);
            }
            else
            {
                SetOverlayActive(HumanoidWeaponOverlayObject, false);
            }
            if (present.ShieldOverlay != null)
            {
                // A nine-frame shield strip keeps its attack frames at 6 to 8, so attack frame 1
                // uses 7; shorter strips use 0 to 2.
                int presentationDirection = present.ShieldOverlay.Visual.Direction1.Length == 9
                        ? 6 + clamped
                        : clamped;
                ApplyHumanoidComponent(shieldOverlayRenderer, shieldOverlayMaterial, shieldOverlayBillboard,
                    present.ShieldOverlay, presentationDirection, false, false);
            }
            else
            {
                SetOverlayActive(HumanoidShieldOverlayObject, false);
            }
            CurrentHumanoidPresentationState = "ATTACK_" + present.SourceAttackAction;
            CurrentFrame = clamped;
            CurrentFileDirection = 1;
            CurrentMirrored = false;
        }

        /// <summary>
        /// Uses only the first death texture, centred above the pivot with no composite offset, and
        /// hides both overlays.
        /// </summary>
        private void ApplyHumanoidDeathFrame()
        {
            var death = HumanoidPresentation.DeathBody;
            Texture2D texture = death.Direction1[0];
            GameObject primaryObject = meshRenderer.gameObject;
            primaryObject.SetActive(true);
            runtimeMaterial.mainTexture = texture;
            float width = ArenaPopulationVisualGeometryV01.Width(texture, death);
            float height = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, death);
            primaryObject.transform.localPosition = new Vector3(0f, height * 0.5f, 0f);
            primaryObject.transform.localScale = new Vector3(width, height, 1f);
            billboard.MirrorX = false;
            SetOverlayActive(HumanoidWeaponOverlayObject, false);
            SetOverlayActive(HumanoidShieldOverlayObject, false);
            CurrentPresentationSourceAssetId = death.SourceAssetId;
            CurrentHumanoidPresentationState = "HUMAN_DEATH_FLAT";
            CurrentFrame = 0;
            CurrentFileDirection = 1;
            CurrentMirrored = false;
        }

        private void ApplyHumanoidComponent(MeshRenderer renderer, Material material,
            ArenaPopulationBillboardRuntime componentBillboard,
            ArenaHumanoidPresentationComponentBindingV01 component, int frame, bool mirrored,
            bool primary)
        {
            // During attack states the attack body replaces the normal anchor, so overlays line up
            // with the attack artwork.
            var anchor = HumanoidPresentation.Anchor;
            if (foundationState.State == ArenaAiState.AttackWindup ||
                foundationState.State == ArenaAiState.AttackImpact ||
                foundationState.State == ArenaAiState.AttackRecovery)
            {
                anchor = HumanoidPresentation.AttackBody;
            }
            var frames = component.Visual.Direction1;
            // The frame is clamped to the strip length, so out-of-range requests show the nearest
            // end frame.
            int clamped = Mathf.Clamp(frame, 0, frames.Length - 1);
            Texture2D texture = frames[clamped];
            var basis = anchor.Visual.Direction1[0];
            // The horizontal offset is the distance between the centres of the component and the
            // anchor in source pixels, divided by 128. For example, an anchor at 10 with width 40
            // (centre 30) and a component at 20 with width 30 (centre 35) give 5/128, about 0.039.
            float centerX = anchor.SourceXOffset + basis.width * 0.5f;
            float horizontalUnits = (component.SourceXOffset + texture.width * 0.5f - centerX)
                / 128f;
            if (mirrored)
            {
                horizontalUnits = -horizontalUnits;
            }
            // Vertical placement compares bottom edges (offset plus height). For example, 5+60
            // against 15+40 gives 10/128, about 0.078, before AnimatedVerticalOffset adjusts it.
            float baselineY = (float)anchor.SourceYOffset + basis.height;
            float componentBaselineY = (float)component.SourceYOffset + texture.height;
            float baselineOffset = ArenaPopulationVisualGeometryV01.AnimatedVerticalOffset(
                (baselineY - componentBaselineY) /
                128f);
            float width = ArenaPopulationVisualGeometryV01.Width(texture, component.Visual);
            float height = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, component.Visual);
            var componentObject = renderer.gameObject;
            componentObject.SetActive(true);
            // The object is centred half its height above the adjusted baseline, shifted sideways
            // along the camera's right direction.
            componentObject.transform.localPosition = HumanoidCompositeLocalPosition(
                horizontalUnits, baselineOffset + height * 0.5f);
            componentObject.transform.localScale = new Vector3(width, height, 1f);
            componentBillboard.MirrorX = mirrored;
            material.mainTexture = texture;
            // Only the primary body updates the reported source asset id.
            if (primary)
            {
                CurrentPresentationSourceAssetId = component.Visual.SourceAssetId;
            }
        }

        // Source X is a screen-space Canvas offset. Map one complete unit along the camera's true
        // right vector into actor-local space; never negate artwork horizontally for this composite.
        private Vector3 HumanoidCompositeLocalPosition(float horizontalOffset, float centerY)
        {
            Camera camera = ResolveActiveCamera();
            // Without a camera the offset falls back to the actor's local X axis.
            if (camera == null)
            {
                return new Vector3(horizontalOffset, centerY, 0f);
            }
            Vector3 cameraRight = ArenaPopulationBillboardRuntime.CameraFacingRotation(camera) * Vector3.right;
            Vector3 localRight = transform.InverseTransformDirection(cameraRight);
            // Camera right in actor-local space, flattened; a near-vertical result falls back to
            // local right.
            localRight.y = 0f;
            if (localRight.sqrMagnitude <= 0.000001f)
            {
                localRight = Vector3.right;
            }
            else
            {
                localRight.Normalize();
            }
            return localRight * horizontalOffset + Vector3.up * centerY;
        }

        private Camera ResolveActiveCamera()
        {
            // The cached camera is refreshed from Camera.main when missing or inactive, and the
            // result may still be null.
            if (activeCamera == null || !activeCamera.isActiveAndEnabled)
            {
                activeCamera = Camera.main;
            }
            return activeCamera;
        }

        private static void SetOverlayActive(GameObject value, bool active)
        {
            // Null objects are ignored, and the active flag is written only when it actually
            // changes.
            if (value != null && value.activeSelf != active)
            {
                value.SetActive(active);
            }
        }

        /// <summary>A spawned or respawned monster rolls its source range once; save/load snapshots do not reroll.</summary>
        private (int Health, uint ExperienceReward) RollNewSpawnVitals()
        {
            // Roster creatures need a type below 24 and a positive minimum health; all others take
            // their maximum health and profile reward unchanged.
            bool hasSourceRoster = profile.OriginalDynamicActorType < 24 &&
                profile.MinimumHealth > 0;
            // The roster roll consumes the actor's RNG, which is why callers reseed before calling
            // this.
            int health = hasSourceRoster
                ? ArenaCreatureSpawnHealthAuthorityV01.Roll(
                    profile.MinimumHealth,
                    profile.MaximumHealth,
                    rng)
                : profile.MaximumHealth;
            uint reward = hasSourceRoster
                ? ArenaCreatureExperienceAuthorityV01.ForSpawn(
                    profile.OriginalDynamicActorType,
                    health)
                : profile.SourceExperienceReward;
            return (health, reward);
        }

        private ArenaActorProfileV01 CreateProfile()
        {
            if (!SourceProfileBound)
            {
                // Only the two authored ACT templates are currently supported legacy/test profiles.
                var movementAuthority =
                    ArenaCreatureMovementAuthorityRegistryV01.Require(ActorTemplateId);
                var combatAuthority =
                    ArenaCreatureCombatAuthorityRegistryV01.Require(ActorTemplateId);
                bool isRat = ActorTemplateId.Contains("RAT", StringComparison.OrdinalIgnoreCase);
                bool isGoblin = ActorTemplateId.Contains("GOBLIN", StringComparison.OrdinalIgnoreCase);
                if (!isRat && !isGoblin)
                {
                    throw new InvalidOperationException($"Actor source profile was not compiled: {ActorTemplateId}");
                }
                // A goblin gets 8 health and damage below 5, with reward 60 + 8 × 5 = 100; a rat
                // gets 6 health and damage below 4, with reward 35 + 6 × 5 = 65.
                int maximumHealth = isGoblin ? 8 : 6;
                return new ArenaActorProfileV01
                {
                    TemplateId = ActorTemplateId,
                    SpeedRaw = movementAuthority.SpeedRaw,
                    MinimumHealth = 1,
                    MaximumHealth = maximumHealth,
                    DamageMinimumInclusive = 1,
                    DamageMaximumExclusive = isGoblin ? 5 : 4,
                    AnimationRegistryId = Visual?.StableVisualId ?? "",
                    OriginalDynamicActorType = movementAuthority.OriginalDynamicActorType,
                    SourceExperienceReward = checked((uint)(
                        (isGoblin ? 60 : 35) +
                        maximumHealth * 5)),
                    LevelRaw = combatAuthority.LevelRaw,
                    AgilityRaw = combatAuthority.AgilityRaw
                };
            }
            // A bound profile copies the compiled source fields unchanged.
            return new ArenaActorProfileV01
            {
                TemplateId = ActorTemplateId,
                SpeedRaw = SourceSpeedRaw,
                MinimumHealth = SourceMinimumHealth,
                MaximumHealth = SourceMaximumHealth,
                DamageMinimumInclusive = SourceDamageMinimumInclusive,
                DamageMaximumExclusive = SourceDamageMaximumExclusive,
                AnimationRegistryId = Visual?.StableVisualId ?? "",
                OriginalDynamicActorType = SourceOriginalDynamicActorType,
                SourceExperienceReward = SourceExperienceReward,
                LevelRaw = SourceLevelRaw,
                AgilityRaw = SourceAgilityRaw,
                WillpowerRaw = SourceWillpowerRaw,
                RaceId = SourceRaceId
            };
        }

        private bool IsConfiguredHostileCreature()
        {
            // An explicit faction decides hostility on its own, compared case-insensitively; only
            // a blank faction falls back to the template id prefix.
            if (!string.IsNullOrWhiteSpace(HostilityFaction))
            {
                return string.Equals(HostilityFaction, "HOSTILE_CREATURE", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(HostilityFaction, "HOSTILE_HUMANOID", StringComparison.OrdinalIgnoreCase);
            }
            return ActorTemplateId.StartsWith("ARENA-ACTOR-", StringComparison.OrdinalIgnoreCase);
        }

        private bool StartsAsActiveHostile()
        {
            // Starts targeting only if it is hostile and its activation state is one of the two
            // active-hostile values.
            return IsConfiguredHostileCreature() &&
                   (string.Equals(ActivationState, "ACTIVE_HOSTILE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ActivationState, "ACTIVE_HOSTILE_PLAYER_TARGET_BOUND", StringComparison.OrdinalIgnoreCase));
        }

        private ArenaPoint2 WorldToArena(Vector3 world)
        {
            // The arena point takes its X and Y from the bridge's result for the map root.
            var bridge = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(
                RequireCoordinateMapRoot(),
                world);
            return new ArenaPoint2(bridge.X, bridge.Y);
        }

        private Vector3 ArenaToWorld(ArenaPoint2 point, Vector3 heightSourceWorld)
        {
            return ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorldPreservingMapLocalY(
                RequireCoordinateMapRoot(),
                point.X,
                point.Y,
                heightSourceWorld);
        }

        /// <summary>
        /// Uses the current X/Z and the given world Y as the height source, so collision probes can
        /// be converted at a chosen height.
        /// </summary>
        internal Vector3 ArenaToCollisionWorld(ArenaPoint2 point, float worldY)
        {
            Vector3 heightSource = transform.position;
            heightSource.y = worldY;
            return ArenaToWorld(point, heightSource);
        }

        private Transform RequireCoordinateMapRoot()
        {
            // Looked up from the parent map generator on first use and cached. Throws if it is
            // still missing.
            CoordinateMapRoot ??= GetComponentInParent<NormalizedMapUnityGenerator>()?.GeneratedRoot;
            return CoordinateMapRoot
                ?? throw new InvalidOperationException("ACTOR_COORDINATE_MAP_ROOT_REQUIRED");
        }

        private static int HeadingFromRotation(Quaternion rotation)
        {
            // Degrees are scaled to 512 units per turn and wrapped with & 511. For example, 90°
            // gives 128, and 359.9° rounds to 512, which wraps to 0.
            float normalized = Mathf.Repeat(rotation.eulerAngles.y, 360f);
            return Mathf.RoundToInt(normalized * 512f / 360f) & 511;
        }

        private static string ToReviewState(ArenaAiState state)
        {
            switch (state)
            {
                case ArenaAiState.Dormant: return "DORMANT_OR_IDLE";
                case ArenaAiState.ActivationCheck: return "ACTIVATION_CHECK";
                case ArenaAiState.TargetAcquired: return "TARGET_ACQUIRED";
                case ArenaAiState.PositionForAttack: return "POSITION_FOR_ATTACK";
                case ArenaAiState.AttackWindup: return "ATTACK_WINDUP";
                case ArenaAiState.AttackImpact: return "ATTACK_IMPACT";
                case ArenaAiState.AttackRecovery: return "ATTACK_RECOVERY";
                case ArenaAiState.ReturnToIdle: return "RETURN_OR_IDLE";
                case ArenaAiState.CorpseOrRemnant: return "CORPSE_OR_REMNANT";
                // Unlisted states use their enum name in upper case; for example, MoveTowardTarget
                // becomes "MOVETOWARDTARGET".
                default: return state.ToString().ToUpperInvariant();
            }
        }

        private static uint StableSeed(string value)
        {
            // FNV-1a style 32-bit hash over each UTF-16 char, with multiplication wrapping in
            // unchecked arithmetic.
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in value)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // A zero hash is replaced by 1, so the seed is never zero.
                return hash == 0 ? 1u : hash;
            }
        }

        private void ApplyFrame(int frame, int fileDirection, bool mirrored)
        {
            // Without a visual or a per-instance material nothing is drawn, and the Current*
            // fields keep their old values.
            if (Visual == null || runtimeMaterial == null)
            {
                return;
            }
            if (HumanoidPresentation != null)
            {
                ApplyHumanoidWalkFrame(frame, fileDirection, mirrored);
                return;
            }
            var frames = Visual.Direction(fileDirection);
            // A missing direction falls back to the front strip; if that is also empty, nothing
            // changes.
            if (frames.Length == 0) frames = Visual.Direction1;
            if (frames.Length == 0)
            {
                return;
            }
            int clamped = Mathf.Clamp(frame, 0, frames.Length - 1);
            Texture2D texture = frames[clamped];
            runtimeMaterial.mainTexture = texture;
            if (meshRenderer != null)
            {
                float width = ArenaPopulationVisualGeometryV01.Width(texture, Visual);
                float height = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, Visual);
                // Scales the quad to the texture and lifts it half its height, so its bottom sits
                // at the pivot. For example, height 1.2 gives local Y 0.6; local X and Z are kept.
                var t = meshRenderer.transform;
                t.localScale = new Vector3(width, height, 1f);
                var local = t.localPosition;
                local.y = height * 0.5f;
                t.localPosition = local;
            }
            CurrentFrame = clamped;
            CurrentFileDirection = fileDirection;
            CurrentMirrored = mirrored;
            if (billboard != null)
            {
                billboard.MirrorX = mirrored;
            }
        }
    }
}
