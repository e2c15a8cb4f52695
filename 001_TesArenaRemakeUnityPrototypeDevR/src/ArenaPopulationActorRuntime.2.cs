/*
 * Projects one map-imported population actor into Unity and drives it from a deterministic
 * foundation AI. At initialization it builds a profile, either from the bound source fields or
 * from registry lookups, and seeds the foundation state and RNG from the stable instance id. It
 * also wires up the renderers, billboards, per-instance materials and collision. While the actor
 * is unfrozen, alive and not suppressed by the playable controller, Update runs the AI in fixed
 * 1/14-second ticks, moves the transform through the CharacterController and writes the committed
 * position back into the foundation state. Update then picks a camera-relative file direction and
 * an animation frame, drawing either a single sprite or a humanoid composite of body, weapon and
 * shield billboards. InitializeRuntimeProjection must run before the other members, because most
 * of them dereference the foundation state and profile.
 */
using System;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

[DisallowMultipleComponent]
public sealed class ArenaPopulationActorRuntime : MonoBehaviour
{
    /// <summary>
    /// Fixed AI step length. Update drains the accumulator in whole steps, so AI timing does not
    /// depend on frame rate. For example, a 0.2 s frame runs two ticks (about 0.143 s) and carries
    /// about 0.057 s into the next frame.
    /// </summary>
    private const float SimulationTickSeconds = 1f / 14f;
    public string StableInstanceId = "";
    public string ActorTemplateId = "";
    public string SourceRecordId = "";
    public string ActivationState = "";
    public string HostilityFaction = "";
    /// <summary>
    /// These source fields feed the profile only when SourceProfileBound is set; otherwise
    /// CreateProfile ignores them and derives the values from the registries and the template id.
    /// </summary>
    public byte SourceSpeedRaw = 76;
    public int SourceMaximumHealth = 6;
    public int SourceDamageMinimumInclusive = 1;
    public int SourceDamageMaximumExclusive = 4;
    public uint SourceExperienceReward = 65;
    public byte SourceAgilityRaw = 128;
    public int SourceRaceId = -1;
    // Source-generated equipment, carried as the actor's fixed contents.
    public TesArenaRemake.Foundation.Population.ArenaGeneratedHumanoidItemV01[] SourceGeneratedEquipment =
        Array.Empty<TesArenaRemake.Foundation.Population.ArenaGeneratedHumanoidItemV01>();
    // When bound, the exact source object fields are authoritative for the profile.
    public bool SourceProfileBound;
    public byte SourceOriginalDynamicActorType;
    public byte SourceLevelRaw;
    /// <summary>
    /// Only a positive amount adds a gold stack; a zero or negative amount adds nothing.
    /// </summary>
    public int SourceGeneratedGoldAmount;
    /// <summary>
    /// Initial freeze flag, copied into the foundation state at initialization. SetFrozen and
    /// ResetActor keep both copies in step, but Update reads only the foundation copy.
    /// </summary>
    public bool SimulationFrozen = true;
    public ArenaPopulationVisualBindingV01? Visual;
    public GameObject? PrimaryPresentationObject;
    public ArenaHumanoidPresentationRuntimeBindingV01? HumanoidPresentation;
    public GameObject? HumanoidWeaponOverlayObject;
    public GameObject? HumanoidShieldOverlayObject;
    public Transform? CoordinateMapRoot;
    /// <summary>
    /// Readable AI state label refreshed every Update; "FROZEN" overrides the AI state whenever the
    /// simulation is frozen.
    /// </summary>
    public string CurrentState = "FROZEN";
    public int CurrentFrame;
    /// <summary>
    /// Camera-relative file direction: 1..5 for the walking views, and 6 for the non-humanoid death
    /// sequence.
    /// </summary>
    public int CurrentFileDirection = 1;
    public bool CurrentMirrored;
    /// <summary>
    /// Collision trace fields. BeginCollisionTrace resets the last reason and object at the start
    /// of every tick, while the counters keep accumulating until ResetActor.
    /// </summary>
    public string LastCollisionReason = "NOT_QUERIED";
    public string LastCollisionObject = "";
    public int CollisionQueries;
    public int CollisionRejections;
    public int ActorOccupancyRejections;
    public string CurrentPresentationSourceAssetId = "";
    public string CurrentHumanoidPresentationState = "NOT_BOUND";
    /// <summary>
    /// Authoritative simulation state in arena units. It is created at initialization and replaced
    /// wholesale by RestoreFoundationState.
    /// </summary>
    private ArenaActorRuntimeStateV01? foundationState;
    private ArenaActorProfileV01? profile;
    /// <summary>
    /// Recreated from the id seed on initialization and reset, and from the stored state on
    /// restore. After each tick its state and consumption count are copied back into the foundation
    /// state, so a restore resumes the same sequence.
    /// </summary>
    private ArenaRuntimeRng rng;
    private ArenaStartingDungeonPlayableController? playableController;
    /// <summary>
    /// Created lazily by TickFoundation and dropped when the controller binding changes, so the
    /// next tick rebuilds it against the new owner.
    /// </summary>
    private ArenaUnityActorCollisionAdapter? collisionAdapter;
    private MeshRenderer? meshRenderer;
    /// <summary>
    /// Per-actor copy of the base material, so changing its main texture never alters other actors
    /// that share the base material.
    /// </summary>
    private Material? runtimeMaterial;
    private ArenaPopulationBillboardRuntime? billboard;
    private MeshRenderer? weaponOverlayRenderer;
    private MeshRenderer? shieldOverlayRenderer;
    private Material? weaponOverlayMaterial;
    private Material? shieldOverlayMaterial;
    private ArenaPopulationBillboardRuntime? weaponOverlayBillboard;
    private ArenaPopulationBillboardRuntime? shieldOverlayBillboard;
    private CharacterController? controller;
    private SphereCollider? corpseInteractionCollider;
    /// <summary>
    /// Spawn pose captured at initialization. ResetActor returns here, ArenaToWorld takes its
    /// map-local height, and ConstrainToMovementPlane snaps back to that height.
    /// </summary>
    private Vector3 initialPosition;
    private Quaternion initialRotation;
    private float simulationAccumulator;
    /// <summary>
    /// Seconds spent in the current animation state. It is reset to zero on every state change and
    /// only advances in states that animate.
    /// </summary>
    private float animationTime;
    private ArenaAiState previousAnimationState = ArenaAiState.IdleDormant;
    /// <summary>
    /// Maps the eight 45-degree camera buckets onto the five drawn directions. Buckets 5..7 reuse
    /// directions 4, 3 and 2 and are drawn mirrored; for example, bucket 6 (about 270 degrees)
    /// gives direction 3 mirrored.
    /// </summary>
    private static readonly int[] FileDirections = { 1, 2, 3, 4, 5, 4, 3, 2 };
    private Camera? activeCamera;
    /// <summary>
    /// Index of the last death frame reached. It is held for the corpse and dead states.
    /// </summary>
    private int lastDeathFrame;
    /// <summary>
    /// True only when the last tick really changed the arena position after Unity collision. The
    /// walk cycle uses this flag so a blocked actor stands still.
    /// </summary>
    private bool movementCommittedOnLastSimulationTick;
    private bool initialized;
    public ArenaActorRuntimeStateV01? FoundationState => foundationState;
    /// <summary>
    /// These read the profile through a null-forgiving operator, so calling them before
    /// initialization throws a NullReferenceException.
    /// </summary>
    public byte ResolvedSpeedRaw => profile!.SpeedRaw;
    public int ResolvedMaximumHealth => profile!.MaximumHealth;
    public int ResolvedDamageMinimumInclusive => profile!.DamageMinimumInclusive;
    public int ResolvedDamageMaximumExclusive => profile!.DamageMaximumExclusive;
    public byte ResolvedOriginalDynamicActorType => profile!.OriginalDynamicActorType;
    public bool MovementCommittedOnLastSimulationTick => movementCommittedOnLastSimulationTick;
    public bool HumanoidPresentationStateBound => HumanoidPresentation != null;
    /// <summary>
    /// Falls back to the actor's own transform when no billboard was found.
    /// </summary>
    public Transform PresentationTransform => billboard != null ? billboard!.transform : transform;
    /// <summary>
    /// Without a CharacterController, collision probes use fixed fallbacks: a height 0.20 above the
    /// transform and a radius of 0.18.
    /// </summary>
    public float CollisionProbeWorldY => controller != null ? controller!.bounds.center.y : transform.position.y + 0.20f;
    public float CollisionRadiusWorld => controller != null ? controller!.radius : 0.18f;
    /// <summary>
    /// Called at the start of every TickFoundation, so the last reason and object describe only the
    /// most recent tick; the counters are not reset here.
    /// </summary>
    internal void BeginCollisionTrace()
    {
        LastCollisionReason = "CLEAR";
        LastCollisionObject = "";
    }
    internal void RecordCollisionQuery() => CollisionQueries++;
    /// <summary>
    /// An "ACTOR_OCCUPANCY" reason is also counted separately. The comparison is ordinal, so the
    /// case must match exactly.
    /// </summary>
    internal void RecordCollisionRejection(string reason, string objectIdentity)
    {
        CollisionRejections++;
        if (string.Equals(reason, "ACTOR_OCCUPANCY", StringComparison.Ordinal)) ActorOccupancyRejections++;
        LastCollisionReason = reason;
        LastCollisionObject = objectIdentity;
    }
    /// <summary>
    /// InitializeRuntimeProjection is public and guarded, so a caller may run it before Awake,
    /// including outside play mode; Awake then does nothing more.
    /// </summary>
    private void Awake()
    {
        InitializeRuntimeProjection();
    }
    public void InitializeRuntimeProjection()
    {
        // A second call does nothing, so fields changed after initialization are not picked up
        // here.
        if (initialized) return;
        // An empty serialized humanoid binding means no humanoid presentation.
        if (HumanoidPresentation != null
            && string.IsNullOrEmpty(HumanoidPresentation.ResolverId)
            && HumanoidPresentation.WalkDirections.Length == 0)
        {
            HumanoidPresentation = null;
        }
        // Resolved first so a missing map root fails immediately, before WorldToArena needs it
        // below.
        RequireCoordinateMapRoot();
        // May be null; every later use is null-conditional, so the actor still ticks without a
        // controller and targets its own position.
        playableController = GetComponentInParent<ArenaStartingDungeonPlayableController>();
        initialPosition = transform.position;
        initialRotation = transform.rotation;
        // The profile is built before the state, because the state copies maximum health, actor
        // type and reward from it.
        profile = CreateProfile();
        var position = WorldToArena(initialPosition);
        // Seeding from the stable id gives the same instance the same random sequence on every run
        // and after every reset.
        var seed = StableSeed(StableInstanceId);
        // Health starts at the maximum. TargetAcquired starts true only for a hostile actor whose
        // activation state is one of the two active-hostile values.
        foundationState = new ArenaActorRuntimeStateV01
        {
            StableInstanceId = StableInstanceId,
            TemplateId = ActorTemplateId,
            SpawnPosition = position,
            Position = position,
            Heading = HeadingFromRotation(initialRotation),
            MaximumHealth = profile!.MaximumHealth,
            Health = profile.MaximumHealth,
            SimulationFrozen = SimulationFrozen,
            HostileBehavior = IsConfiguredHostileCreature(),
            ActiveHostileBehavior = IsConfiguredHostileCreature(),
            TargetAcquired = StartsAsActiveHostile(),
            RngState = seed,
            OriginalDynamicActorType = profile.OriginalDynamicActorType,
            SourceExperienceReward = profile.SourceExperienceReward
        };
        // Runs after the state exists, because it writes into the state's fixed contents list.
        RebuildSourceFixedContents();
        rng = new ArenaRuntimeRng(seed);
        // Without an explicit presentation object, the renderer and billboard are searched for in
        // children, inactive ones included.
        meshRenderer = PrimaryPresentationObject != null
            ? PrimaryPresentationObject!.GetComponent<MeshRenderer>()
            : GetComponentInChildren<MeshRenderer>(true);
        billboard = PrimaryPresentationObject != null
            ? PrimaryPresentationObject!.GetComponent<ArenaPopulationBillboardRuntime>()
            : GetComponentInChildren<ArenaPopulationBillboardRuntime>(true);
        weaponOverlayRenderer = HumanoidWeaponOverlayObject != null
            ? HumanoidWeaponOverlayObject!.GetComponent<MeshRenderer>()
            : null;
        shieldOverlayRenderer = HumanoidShieldOverlayObject != null
            ? HumanoidShieldOverlayObject!.GetComponent<MeshRenderer>()
            : null;
        weaponOverlayBillboard = HumanoidWeaponOverlayObject != null
            ? HumanoidWeaponOverlayObject!.GetComponent<ArenaPopulationBillboardRuntime>()
            : null;
        shieldOverlayBillboard = HumanoidShieldOverlayObject != null
            ? HumanoidShieldOverlayObject!.GetComponent<ArenaPopulationBillboardRuntime>()
            : null;
        // Anchoring every billboard to the actor transform makes body and overlays face from the
        // same point.
        if (billboard != null)
        {
            billboard!.FacingAnchor = transform;
        }
        if (weaponOverlayBillboard != null)
        {
            weaponOverlayBillboard!.FacingAnchor = transform;
        }
        if (shieldOverlayBillboard != null)
        {
            shieldOverlayBillboard!.FacingAnchor = transform;
        }
        controller = GetComponent<CharacterController>();
        if (controller != null) ArenaPopulationCompilerRuntimeV01.ConfigurePopulationCollision(controller);
        // At most one SphereCollider may sit on the actor: an existing one is reused, none means
        // one is added, and more than one throws.
        var triggers = GetComponents<SphereCollider>();
        if (triggers.Length > 1)
        {
            throw new InvalidOperationException(
                "ACTOR_CORPSE_INTERACTION_COLLIDER_DUPLICATE:" + StableInstanceId);
        }
        corpseInteractionCollider = triggers.Length == 1
            ? triggers[0]
            : gameObject.AddComponent<SphereCollider>();
        // Configured as a small trigger at 0.2 height and left disabled; only
        // CompleteDeathAnimation and RestoreFoundationState enable it, for a corpse.
        corpseInteractionCollider!.isTrigger = true;
        corpseInteractionCollider.radius = 0.25f;
        corpseInteractionCollider.center = new Vector3(0, 0.2f, 0);
        corpseInteractionCollider.enabled = false;
        if (meshRenderer != null)
        {
            if (Visual?.BaseMaterial != null)
            {
                // The copy's name combines the base material name with the instance id, so each
                // actor's material can be told apart.
                runtimeMaterial = new Material(Visual!.BaseMaterial!);
                runtimeMaterial.name = Visual.BaseMaterial!.name + "__" + StableInstanceId;
                // In play mode, assigning .material and reading it back leaves the field holding
                // the instance Unity actually renders. Outside play mode, sharedMaterial is
                // assigned instead, avoiding Unity's per-renderer material instancing in the
                // editor.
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
        }
        // The weapon and shield overlays follow the same material pattern, and only when the
        // binding supplies a source material.
        if (weaponOverlayRenderer != null)
        {
            var source = HumanoidPresentation?.AttackWeaponOverlay?.Visual.BaseMaterial;
            if (source != null)
            {
                weaponOverlayMaterial = new Material(source!);
                weaponOverlayMaterial.name = source!.name + "__WEAPON__" + StableInstanceId;
                if (Application.isPlaying)
                {
                    weaponOverlayRenderer.material = weaponOverlayMaterial;
                    weaponOverlayMaterial = weaponOverlayRenderer.material;
                }
                else
                {
                    weaponOverlayRenderer.sharedMaterial = weaponOverlayMaterial;
                }
            }
        }
        if (shieldOverlayRenderer != null)
        {
            var source = HumanoidPresentation?.ShieldOverlay?.Visual.BaseMaterial;
            if (source != null)
            {
                shieldOverlayMaterial = new Material(source!);
                shieldOverlayMaterial.name = source!.name + "__SHIELD__" + StableInstanceId;
                if (Application.isPlaying)
                {
                    shieldOverlayRenderer.material = shieldOverlayMaterial;
                    shieldOverlayMaterial = shieldOverlayRenderer.material;
                }
                else
                {
                    shieldOverlayRenderer.sharedMaterial = shieldOverlayMaterial;
                }
            }
        }
        // A humanoid binding must use this resolver id and have exactly five walk directions, one
        // per file direction 1..5. It also needs the body renderer and billboard, plus a renderer
        // and billboard for every overlay it declares; otherwise initialization throws with the
        // actor id.
        if (HumanoidPresentation != null
            && (!string.Equals(HumanoidPresentation!.ResolverId, "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01", StringComparison.Ordinal)
                || HumanoidPresentation.WalkDirections.Length != 5
                || meshRenderer == null
                || billboard == null
                || (HumanoidPresentation.AttackWeaponOverlay != null
                    && (weaponOverlayRenderer == null || weaponOverlayBillboard == null))
                || (HumanoidPresentation.ShieldOverlay != null
                    && (shieldOverlayRenderer == null || shieldOverlayBillboard == null))))
        {
            throw new InvalidOperationException(
                "HUMANOID_PRESENTATION_PRODUCT_BINDING_INCOMPLETE:" + StableInstanceId);
        }
        // Synced so the first UpdateAnimation does not see a state transition.
        previousAnimationState = foundationState!.State;
        // Shows frame 0 of direction 1, unmirrored. For a humanoid this becomes the first walk
        // frame.
        ApplyFrame(0, 1, false);
        // Set last, so if any step above throws, the next call retries the whole initialization.
        initialized = true;
    }
    private void Update()
    {
        // Nothing updates before initialization or without a visual binding.
        if (Visual == null || foundationState == null || profile == null) return;
        // A missing controller counts as not suppressed. Time is not accumulated while frozen,
        // dead or suppressed, so no burst of catch-up ticks follows.
        if (!foundationState.SimulationFrozen && foundationState.Alive
            && playableController?.ActorActionsSuppressed(this) != true)
        {
            simulationAccumulator += Time.deltaTime;
            // Several ticks can run in one frame, and the leftover fraction carries over.
            while (simulationAccumulator >= SimulationTickSeconds)
            {
                simulationAccumulator -= SimulationTickSeconds;
                TickFoundation(SimulationTickSeconds);
            }
        }
        // Presentation keeps updating even while the simulation is frozen.
        CurrentState = foundationState.SimulationFrozen
            ? "FROZEN"
            : ToReviewState(foundationState.State);
        // The direction is chosen first, so the animation below uses the fresh
        // CurrentFileDirection.
        UpdateDirection(ResolveActiveCamera());
        UpdateAnimation(Time.deltaTime);
    }
    /// <summary>
    /// Rebinding the same owner keeps the cached collision adapter. A different owner or null drops
    /// it, so the next tick builds one bound to the current controller.
    /// </summary>
    public void BindPlayableController(ArenaStartingDungeonPlayableController? owner)
    {
        if (ReferenceEquals(playableController, owner)) return;
        playableController = owner;
        collisionAdapter = null;
    }
    /// <summary>
    /// Returns whether a runtime controller currently owns this actor.
    /// </summary>
    public bool HasPlayableControllerBinding => playableController != null;
    /// <summary>
    /// ActiveHostileBehavior is recomputed from the configuration rather than taken from the
    /// restored value. The RNG resumes from the stored state and consumption count.
    /// </summary>
    public void RestoreFoundationState(ArenaActorRuntimeStateV01 restored)
    {
        foundationState = restored ?? throw new ArgumentNullException(nameof(restored));
        foundationState!.ActiveHostileBehavior = IsConfiguredHostileCreature();
        rng = new ArenaRuntimeRng(restored.RngState) { ConsumptionCount = restored.RngConsumptionCount };
        // The CharacterController is disabled around the direct position write, so the teleport
        // takes effect. It is then re-enabled only for a living actor.
        if (controller != null) controller!.enabled = false;
        transform.position = ArenaToWorld(restored.Position, initialPosition);
        if (controller != null) controller!.enabled = restored.Alive;
        if (corpseInteractionCollider != null)
            corpseInteractionCollider!.enabled = restored.State == ArenaAiState.CorpseRemnant;
        // A restored corpse holds the last frame of direction 6. For example, 8 death frames give
        // frame 7, and a missing visual gives frame 0.
        if (restored.State == ArenaAiState.CorpseRemnant)
            lastDeathFrame = Math.Max(0, (Visual?.Direction(6).Length ?? 1) - 1);
        // Timing is cleared so the restored actor runs no leftover ticks or animation time.
        simulationAccumulator = 0.0f;
        animationTime = 0.0f;
        previousAnimationState = restored.State;
        movementCommittedOnLastSimulationTick = false;
    }
    /// <summary>
    /// Requires initialization, because the foundation state is dereferenced.
    /// </summary>
    public void SetFrozen(bool frozen)
    {
        SimulationFrozen = frozen;
        foundationState!.SimulationFrozen = frozen;
        CurrentState = frozen ? "FROZEN" : ToReviewState(foundationState.State);
    }
    /// <summary>
    /// Returns the actor to its spawn pose and a full-health dormant state, re-seeded from the id,
    /// so it replays the same random sequence as its first spawn. The profile is kept, and the
    /// controller is re-enabled even when it had been disabled for a corpse.
    /// </summary>
    public void ResetActor(bool frozen)
    {
        if (controller != null) controller!.enabled = false;
        transform.SetPositionAndRotation(initialPosition, initialRotation);
        if (controller != null) controller!.enabled = true;
        foundationState!.SpawnPosition = WorldToArena(initialPosition);
        foundationState.Position = foundationState.SpawnPosition;
        foundationState.Heading = HeadingFromRotation(initialRotation);
        foundationState.State = ArenaAiState.IdleDormant;
        foundationState.Health = foundationState.MaximumHealth;
        foundationState.HostileBehavior = IsConfiguredHostileCreature();
        foundationState.ActiveHostileBehavior = IsConfiguredHostileCreature();
        foundationState.TargetAcquired = StartsAsActiveHostile();
        foundationState.ImpactCommitted = false;
        foundationState.StateSeconds = 0.0;
        foundationState.SimulationFrozen = frozen;
        SimulationFrozen = frozen;
        simulationAccumulator = 0.0f;
        animationTime = 0.0f;
        lastDeathFrame = 0;
        previousAnimationState = foundationState.State;
        movementCommittedOnLastSimulationTick = false;
        var seed = StableSeed(StableInstanceId);
        foundationState.RngState = seed;
        foundationState.RngConsumptionCount = 0;
        foundationState.LastPursuitMetric = 0;
        foundationState.LastTargetPosition = default(ArenaPoint2);
        foundationState.LastRequestedDisplacement = default(ArenaPoint2);
        foundationState.LastAcceptedDisplacement = default(ArenaPoint2);
        foundationState.ConsecutiveZeroProgressUpdates = 0;
        foundationState.TotalMovementCommits = 0;
        foundationState.TotalRejectedMovementUpdates = 0;
        foundationState.TotalAlternateSteps = 0;
        foundationState.TotalDoorRequests = 0;
        foundationState.LastMovementOutcome = "NOT_TICKED";
        RebuildSourceFixedContents();
        rng = new ArenaRuntimeRng(seed);
        if (corpseInteractionCollider != null) corpseInteractionCollider!.enabled = false;
        CurrentFrame = 0;
        CurrentFileDirection = 1;
        CurrentMirrored = false;
        LastCollisionReason = "NOT_QUERIED";
        LastCollisionObject = "";
        CollisionQueries = 0;
        CollisionRejections = 0;
        ActorOccupancyRejections = 0;
        ApplyFrame(0, 1, false);
    }
    /// <summary>
    /// Clears the list and refills it: equipment first in source order, then gold last. Duplicate
    /// equipment entries stay as separate stacks.
    /// </summary>
    private void RebuildSourceFixedContents()
    {
        foundationState!.FixedContents.Clear();
        foreach (var source in SourceGeneratedEquipment)
        {
            foundationState.FixedContents.Add(new ArenaInventoryStackV01
            {
                ItemId = source.ItemDefinitionId,
                Quantity = source.Quantity,
                QualityId = source.QualityId,
                MagicEffectId = source.MagicEffectId
            });
        }
        // Already generated gold amount; zero adds no gold stack.
        if (SourceGeneratedGoldAmount > 0)
        {
            foundationState.FixedContents.Add(new ArenaInventoryStackV01
            {
                ItemId = "ARENA-ITEM-GOLD-V01",
                Quantity = SourceGeneratedGoldAmount
            });
        }
    }
    /// <summary>
    /// Pain is resolved entirely by the foundation AI; the default damage is 1.
    /// </summary>
    public void ApplyPain(int damage = 1)
    {
        ArenaDeterministicEnemyAiV01.ApplyPain(foundationState!, damage);
    }
    /// <summary>
    /// Passes damage equal to the remaining health, with a minimum of 1. For example, health 5
    /// gives damage 5, and health 0 gives damage 1.
    /// </summary>
    public void ApplyDeath()
    {
        ArenaDeterministicEnemyAiV01.ApplyPain(foundationState!, Math.Max(1, foundationState!.Health));
    }
    /// <summary>
    /// Has no effect outside the Dying state, so repeated calls from the animation do nothing.
    /// After the corpse is committed, the controller stops colliding and the interaction trigger
    /// turns on.
    /// </summary>
    public void CompleteDeathAnimation()
    {
        if (foundationState!.State != ArenaAiState.Dying) return;
        ArenaDeterministicEnemyAiV01.CommitCorpse(foundationState!);
        if (controller != null) controller!.enabled = false;
        if (corpseInteractionCollider != null) corpseInteractionCollider!.enabled = true;
    }
    /// <summary>
    /// One AI step: trace reset, AI tick, RNG copy-back, Unity movement, position read-back,
    /// rejection bookkeeping, then impact delivery.
    /// </summary>
    private void TickFoundation(double seconds)
    {
        var startArena = foundationState!.Position;
        BeginCollisionTrace();
        // Cached in the field on first use, then reused until BindPlayableController changes the
        // owner.
        var collisionAdapter = this.collisionAdapter ??= new ArenaUnityActorCollisionAdapter(this, playableController);
        var result = ArenaDeterministicEnemyAiV01.Tick(
            foundationState!,
            profile!,
            playableController?.PlayerPoint() ?? startArena,
            seconds,
            collisionAdapter,
            rng,
            playableController?.CurrentEnemyAttackDefense(),
            playableController?.PlayerTargetSuppressedFor(profile!.OriginalDynamicActorType) == true);
        // Copied back every tick, so a saved foundation state can resume the same random sequence.
        foundationState!.RngState = rng.State;
        foundationState.RngConsumptionCount = rng.ConsumptionCount;
        // The AI's target is converted to world space at the spawn's map-local height.
        // CharacterController.Move applies collision and may stop short; without an enabled
        // controller the actor is placed directly.
        if (result.Moved)
        {
            var targetWorld = ArenaToWorld(result.Position, initialPosition);
            var delta = targetWorld - transform.position;
            if (controller != null && controller!.enabled)
            {
                controller!.Move(delta);
                ConstrainToMovementPlane();
            }
            else
            {
                transform.position = targetWorld;
            }
        }
        // The committed position is read back from Unity. For example, if the AI moves 10 arena
        // units but a wall stops the controller, the committed point equals the start point and
        // the flag stays false.
        var committedArena = WorldToArena(transform.position);
        movementCommittedOnLastSimulationTick = committedArena != startArena;
        foundationState!.Position = committedArena;
        // The AI counted a movement commit that Unity did not honour, so that commit is undone
        // (never below zero) and the update is recorded as rejected.
        if (result.Moved && !movementCommittedOnLastSimulationTick)
        {
            // Unity's controller rejected the displacement, so record it as a
            // non-committed movement update.
            if (foundationState!.TotalMovementCommits > 0) foundationState!.TotalMovementCommits--;
            foundationState!.TotalRejectedMovementUpdates++;
            foundationState!.ConsecutiveZeroProgressUpdates++;
            foundationState!.LastAcceptedDisplacement = default(ArenaPoint2);
            foundationState!.LastMovementOutcome = "UNITY_COLLISION_REJECTED_DISPLACEMENT";
        }
        // An impact reaches the player only when it carries positive damage and a controller is
        // bound.
        if (result.Impact && result.RawDamage > 0)
        {
            playableController?.ReceiveEnemyImpact(this, result.RawDamage);
        }
    }
    /// <summary>
    /// Snaps the actor back to the spawn's map-local height after the controller moves it. The
    /// 0.0001 tolerance skips needless writes, and the controller is disabled during the write so
    /// the position sticks.
    /// </summary>
    private void ConstrainToMovementPlane()
    {
        // Re-project the committed world point onto the map's local horizontal
        // plane after Unity collision.
        var root = RequireCoordinateMapRoot();
        var local = root.InverseTransformPoint(transform.position);
        var expected = root.InverseTransformPoint(initialPosition).y;
        if (Mathf.Abs(local.y - expected) <= 0.0001f) return;
        local.y = expected;
        var constrained = root.TransformPoint(local);
        bool controllerEnabled = controller != null && controller!.enabled;
        if (controllerEnabled) controller!.enabled = false;
        transform.position = constrained;
        if (controllerEnabled) controller!.enabled = true;
    }
    /// <summary>
    /// Heading is stored in 512 ticks per turn, so multiplying by 360/512 gives degrees; for
    /// example, 128 ticks is 90 degrees, facing world +X. The angle from facing to camera is
    /// bucketed to the nearest 45 degrees; 350 degrees rounds to 8, and &amp; 7 wraps it to bucket
    /// 0, direction 1.
    /// </summary>
    private void UpdateDirection(Camera? camera)
    {
        if (camera == null) return;
        Vector3 towardCamera = camera!.transform.position - transform.position;
        towardCamera.y = 0f;
        // With the camera straight above the actor there is no horizontal direction, so the
        // previous direction is kept.
        if (towardCamera.sqrMagnitude < 0.000001f) return;
        const float sourceToUnity = 360f / 512f;
        var headingRad = foundationState!.Heading * sourceToUnity * Mathf.Deg2Rad;
        var forward = new Vector3(Mathf.Sin(headingRad), 0f, Mathf.Cos(headingRad));
        // Positive signed angle is the nearest-45-degree source-heading bucket.
        float angle = Mathf.Repeat(Vector3.SignedAngle(forward, towardCamera, Vector3.up) + 360f, 360f);
        int bucket = Mathf.RoundToInt(angle / 45f) & 7;
        CurrentFileDirection = FileDirections[bucket];
        CurrentMirrored = bucket >= 5;
        if (billboard != null) billboard!.MirrorX = CurrentMirrored;
        if (weaponOverlayBillboard != null) weaponOverlayBillboard!.MirrorX = CurrentMirrored;
        if (shieldOverlayBillboard != null) shieldOverlayBillboard!.MirrorX = CurrentMirrored;
    }
    /// <summary>
    /// Any state change restarts the animation clock. Humanoid actors are diverted to their own
    /// composite path.
    /// </summary>
    private void UpdateAnimation(float deltaTime)
    {
        var state = foundationState!.State;
        if (state != previousAnimationState)
        {
            animationTime = 0;
            previousAnimationState = state;
        }
        if (HumanoidPresentation != null)
        {
            UpdateHumanoidAnimation(state, deltaTime);
            return;
        }
        // Sprite path: starts from the camera-derived direction and overrides it for attack and
        // death states.
        int frame;
        int direction = CurrentFileDirection;
        bool mirrored = CurrentMirrored;
        switch (state)
        {
            case ArenaAiState.Approaching:
                // Source velocity is the authority, never TargetAcquired by itself.
                // This prevents a blocked actor from running in place forever.
                if (movementCommittedOnLastSimulationTick)
                {
                    animationTime += deltaTime;
                    // Twelve frames per second over a six-frame cycle. For example, 0.5 s gives
                    // floor(6) % 6 = frame 0 again.
                    frame = Mathf.FloorToInt(animationTime * 12f) % 6;
                }
                else frame = 0;
                break;
            case ArenaAiState.AttackWindup:
            case ArenaAiState.AttackImpact:
            case ArenaAiState.AttackRecovery:
                // Attack poses use frames 8..11 of direction 1, unmirrored. For example, an
                // AttackFrame of 7 is clamped up to 8.
                frame = Mathf.Clamp(foundationState!.AttackFrame, 8, 11);
                direction = 1;
                mirrored = false;
                break;
            case ArenaAiState.Repositioning:
                frame = 0;
                break;
            // Plays direction 6 at 12 frames per second and holds the last frame. With 5 frames,
            // frame 4 appears at about 0.333 s, and the corpse is committed at 5/12, about 0.417
            // s, once that frame has shown for its full slot.
            case ArenaAiState.Dying:
                direction = 6;
                mirrored = false;
                var deathAnimation = Visual!.Direction(6);
                int deathFrameCount = Math.Max(1, deathAnimation.Length);
                animationTime += deltaTime;
                lastDeathFrame = Mathf.Min(deathFrameCount - 1,
                    Mathf.FloorToInt(animationTime * 12f));
                frame = lastDeathFrame;
                if (lastDeathFrame == deathFrameCount - 1 && animationTime >= deathFrameCount / 12f)
                {
                    CompleteDeathAnimation();
                }
                break;
            case ArenaAiState.CorpseRemnant:
            case ArenaAiState.Dead:
                direction = 6;
                mirrored = false;
                frame = lastDeathFrame;
                break;
            default:
                frame = 0;
                break;
        }
        // Rear directions deliberately mirror file directions 2/3/4.
        ApplyFrame(frame, direction, mirrored && direction != 1 && direction != 6);
    }
    /// <summary>
    /// Walk frames follow the camera-derived direction, mirrored except for direction 1.
    /// AttackFrame 8..10 maps to composite frames 0..2; for example, 11 clamps to 2. Death shows
    /// one flat frame and is committed after 1/12 s.
    /// </summary>
    private void UpdateHumanoidAnimation(ArenaAiState state, float deltaTime)
    {
        switch (state)
        {
            case ArenaAiState.Approaching:
                int walkFrame = 0;
                if (movementCommittedOnLastSimulationTick)
                {
                    animationTime += deltaTime;
                    walkFrame = Mathf.FloorToInt(animationTime * 12f) % 6;
                }
                ApplyHumanoidWalkFrame(walkFrame, CurrentFileDirection,
                    CurrentMirrored && CurrentFileDirection != 1);
                break;
            case ArenaAiState.AttackWindup:
            case ArenaAiState.AttackImpact:
            case ArenaAiState.AttackRecovery:
                ApplyHumanoidAttackFrame(Mathf.Clamp(foundationState!.AttackFrame - 8, 0, 2));
                break;
            case ArenaAiState.Dying:
                animationTime += deltaTime;
                ApplyHumanoidDeathFrame();
                if (animationTime >= 1f / 12f)
                {
                    CompleteDeathAnimation();
                }
                break;
            case ArenaAiState.CorpseRemnant:
            case ArenaAiState.Dead:
                ApplyHumanoidDeathFrame();
                break;
            default:
                ApplyHumanoidWalkFrame(0, CurrentFileDirection,
                    CurrentMirrored && CurrentFileDirection != 1);
                break;
        }
    }

    /// <summary>
    /// File direction 1..5 selects WalkDirections[direction - 1]. The shield appears only when it
    /// has nine frames and the actor shows direction 1; it then uses the walk frame, unmirrored.
    /// </summary>
    private void ApplyHumanoidWalkFrame(int frame, int fileDirection, bool mirrored)
    {
        var resolved = HumanoidPresentation!;
        int directionIndex = Mathf.Clamp(fileDirection, 1, 5) - 1;
        ApplyHumanoidComponent(meshRenderer!, runtimeMaterial!, billboard!,
            resolved.WalkDirections[directionIndex], frame, mirrored, primary: true);
        // Walking shows no weapon overlay. Keep it disabled, not stale.
        SetOverlayActive(HumanoidWeaponOverlayObject, false);
        if (resolved.ShieldOverlay != null
            && resolved.ShieldOverlay.Visual.Direction1.Length == 9
            && fileDirection == 1)
        {
            ApplyHumanoidComponent(shieldOverlayRenderer!, shieldOverlayMaterial!, shieldOverlayBillboard!,
                resolved.ShieldOverlay, frame, mirrored: false, primary: false);
        }
        else
        {
            SetOverlayActive(HumanoidShieldOverlayObject, false);
        }
        CurrentHumanoidPresentationState = "WALK_DIRECTION_" + fileDirection;
        // The reported frame is clamped to the six-frame walk range, even though the component
        // clamps to its own frame count.
        CurrentFrame = Mathf.Clamp(frame, 0, 5);
        CurrentFileDirection = fileDirection;
        CurrentMirrored = mirrored;
    }

    /// <summary>
    /// Body, weapon and shield share the clamped frame 0..2. Any overlay the binding lacks is
    /// hidden, so no stale overlay stays on screen.
    /// </summary>
    private void ApplyHumanoidAttackFrame(int frame)
    {
        var resolved = HumanoidPresentation!;
        int clampedFrame = Mathf.Clamp(frame, 0, 2);
        ApplyHumanoidComponent(meshRenderer!, runtimeMaterial!, billboard!,
            resolved.AttackBody, clampedFrame, mirrored: false, primary: true);
        if (resolved.AttackWeaponOverlay != null)
        {
            ApplyHumanoidComponent(weaponOverlayRenderer!, weaponOverlayMaterial!, weaponOverlayBillboard!,
                resolved.AttackWeaponOverlay, clampedFrame, mirrored: false, primary: false);
        }
        else
        {
            SetOverlayActive(HumanoidWeaponOverlayObject, false);
        }
        if (resolved.ShieldOverlay != null)
        {
            // For a nine-frame shield the defensive band starts at index 6,
            // not at the body attack frame index.
            int shieldFrame = resolved.ShieldOverlay.Visual.Direction1.Length == 9
                    ? clampedFrame + 6
                    : clampedFrame;
            ApplyHumanoidComponent(shieldOverlayRenderer!, shieldOverlayMaterial!, shieldOverlayBillboard!,
                resolved.ShieldOverlay, shieldFrame, mirrored: false, primary: false);
        }
        else
        {
            SetOverlayActive(HumanoidShieldOverlayObject, false);
        }
        CurrentHumanoidPresentationState = "ATTACK_" + resolved.SourceAttackAction;
        CurrentFrame = clampedFrame;
        CurrentFileDirection = 1;
        CurrentMirrored = false;
    }

    /// <summary>
    /// Shows the first direction-1 frame of the death body with its bottom at the local origin, and
    /// hides both overlays.
    /// </summary>
    private void ApplyHumanoidDeathFrame()
    {
        var body = HumanoidPresentation!.DeathBody;
        var texture = body.Direction1[0];
        var componentObject = meshRenderer!.gameObject;
        componentObject.SetActive(true);
        runtimeMaterial!.mainTexture = texture;
        float visualWidth = ArenaPopulationVisualGeometryV01.Width(texture, body);
        float visualHeight = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, body);
        componentObject.transform.localPosition = new Vector3(0, visualHeight * 0.5f, 0);
        componentObject.transform.localScale = new Vector3(visualWidth, visualHeight, 1);
        billboard!.MirrorX = false;
        SetOverlayActive(HumanoidWeaponOverlayObject, false);
        SetOverlayActive(HumanoidShieldOverlayObject, false);
        CurrentPresentationSourceAssetId = body.SourceAssetId;
        CurrentHumanoidPresentationState = "HUMAN_DEATH_FLAT";
        CurrentFrame = 0;
        CurrentFileDirection = 1;
        CurrentMirrored = false;
    }

    /// <summary>
    /// Places one composite layer relative to the shared stance anchor's centre. For example, an
    /// anchor xOffset of 10 with width 40 has its centre at 30, and a component xOffset of 20 with
    /// width 30 has its centre at 35, giving an offset of 5/128, about 0.039.
    /// </summary>
    private void ApplyHumanoidComponent(
        MeshRenderer renderer,
        Material material,
        ArenaPopulationBillboardRuntime componentBillboard,
        ArenaHumanoidPresentationComponentBindingV01 component,
        int frame,
        bool mirrored,
        bool primary)
    {
        var anchor = HumanoidPresentation!.Anchor;
        var componentFrames = component.Visual.Direction1;
        // The frame is clamped to the frames this component actually has.
        int frameIndex = Mathf.Clamp(frame, 0, componentFrames.Length - 1);
        var componentTexture = componentFrames[frameIndex];
        var anchorTexture = anchor.Visual.Direction1[0];
        // The xOffset is the frame's left edge. This is the centre of the shared
        // stance anchor, then the component's centre, converted from pixel units.
        float anchorCenterX = anchor.SourceXOffset + anchorTexture.width * 0.5f;
        float horizontalOffset = ((component.SourceXOffset + componentTexture.width * 0.5f)
            - anchorCenterX) / 128f;
        if (mirrored) horizontalOffset = -horizontalOffset;
        // Source bottom alignment: same shared bottom, different per-state top.
        float sourceAnchorBottom = anchor.SourceYOffset + anchorTexture.height;
        float sourceComponentBottom = component.SourceYOffset + componentTexture.height;
        float verticalOffset = ArenaPopulationVisualGeometryV01.AnimatedVerticalOffset(
            (sourceAnchorBottom - sourceComponentBottom)
            / 128f);
        float width = ArenaPopulationVisualGeometryV01.Width(componentTexture, component.Visual);
        float height = ArenaPopulationVisualGeometryV01.AnimatedHeight(componentTexture, component.Visual);
        var sourceMapRootObject = renderer.gameObject;
        sourceMapRootObject.SetActive(true);
        // The billboard owns depth orientation; keep the source Y floor offset only.
        sourceMapRootObject.transform.localPosition = HumanoidCompositeLocalPosition(
            horizontalOffset, verticalOffset + height * 0.5f);
        sourceMapRootObject.transform.localScale = new Vector3(width, height, 1);
        componentBillboard.MirrorX = mirrored;
        material.mainTexture = componentTexture;
        // Only the primary body layer reports its source asset id; overlays never overwrite it.
        if (primary)
        {
            CurrentPresentationSourceAssetId = component.Visual.SourceAssetId;
        }
    }

    /// <summary>
    /// Lays the horizontal offset along the camera's right, taken into the actor's local space, so
    /// layers separate sideways on screen whatever the actor's rotation. Without a usable camera
    /// direction it falls back to local X.
    /// </summary>
    private Vector3 HumanoidCompositeLocalPosition(float horizontalOffset, float centerY)
    {
        var camera = ResolveActiveCamera();
        if (camera == null) return new Vector3(horizontalOffset, centerY, 0);
        Vector3 towardCamera = camera.transform.position - transform.position;
        towardCamera.y = 0;
        if (towardCamera.sqrMagnitude <= 0.000001f)
        {
            return new Vector3(horizontalOffset, centerY, 0);
        }
        // LookRotation along the reversed camera direction faces the way the camera looks, so its
        // right axis is the screen's right.
        Vector3 cameraRight = Quaternion.LookRotation(
            -towardCamera.normalized, Vector3.up) * Vector3.right;
        Vector3 localRight = transform.InverseTransformDirection(cameraRight);
        localRight.y = 0;
        // If the camera's right has no horizontal part in local space, local X is used instead.
        if (localRight.sqrMagnitude <= 0.000001f) localRight = Vector3.right;
        else localRight.Normalize();
        return localRight * horizontalOffset + Vector3.up * centerY;
    }

    /// <summary>
    /// Camera.main is queried again only when the cached camera is missing, destroyed or disabled.
    /// </summary>
    private Camera? ResolveActiveCamera()
    {
        if (activeCamera == null || !activeCamera!.isActiveAndEnabled) activeCamera = Camera.main;
        return activeCamera;
    }

    /// <summary>
    /// Null is ignored, and SetActive is called only when the state actually changes.
    /// </summary>
    private static void SetOverlayActive(GameObject? value, bool active)
    {
        if (value != null && value!.activeSelf != active) value.SetActive(active);
    }
    /// <summary>
    /// Without a bound source profile, both registry lookups must succeed and the template id must
    /// contain RAT or GOBLIN, case-insensitively; GOBLIN wins when both appear. A goblin gets
    /// health 8, damage 1 to 5 exclusive and reward 60 + 8*5 = 100; a rat gets 6, 1 to 4 and 35 +
    /// 6*5 = 65. RaceId is set only on the bound path.
    /// </summary>
    private ArenaActorProfileV01 CreateProfile()
    {
        if (!SourceProfileBound)
        {
            var movement = TesArenaRemake.Foundation.PlayableRuntime.ArenaCreatureMovementAuthorityRegistryV01.Require(ActorTemplateId);
            var combat = TesArenaRemake.Foundation.PlayableRuntime.ArenaCreatureCombatAuthorityRegistryV01.Require(ActorTemplateId);
            bool goblin = ActorTemplateId.Contains("GOBLIN", StringComparison.OrdinalIgnoreCase);
            if (!ActorTemplateId.Contains("RAT", StringComparison.OrdinalIgnoreCase) && !goblin)
            {
                throw new InvalidOperationException(
                    "Actor source profile was not compiled: " + ActorTemplateId);
            }
            int computedMaximum = goblin ? 8 : 6;
            return new ArenaActorProfileV01
            {
                TemplateId = ActorTemplateId,
                SpeedRaw = movement.SpeedRaw,
                MaximumHealth = computedMaximum,
                DamageMinimumInclusive = 1,
                DamageMaximumExclusive = goblin ? 5 : 4,
                AnimationRegistryId = Visual?.StableVisualId ?? "",
                OriginalDynamicActorType = movement.OriginalDynamicActorType,
                SourceExperienceReward = (uint)((goblin ? 60 : 35) + computedMaximum * 5),
                LevelRaw = combat.LevelRaw,
                AgilityRaw = combat.AgilityRaw
            };
        }
        return new ArenaActorProfileV01
        {
            TemplateId = ActorTemplateId,
            SpeedRaw = SourceSpeedRaw,
            MaximumHealth = SourceMaximumHealth,
            DamageMinimumInclusive = SourceDamageMinimumInclusive,
            DamageMaximumExclusive = SourceDamageMaximumExclusive,
            AnimationRegistryId = Visual?.StableVisualId ?? "",
            OriginalDynamicActorType = SourceOriginalDynamicActorType,
            SourceExperienceReward = SourceExperienceReward,
            LevelRaw = SourceLevelRaw,
            AgilityRaw = SourceAgilityRaw,
            RaceId = SourceRaceId
        };
    }
    /// <summary>
    /// A non-blank faction decides alone: only the two hostile values count. With no faction, the
    /// template id prefix decides.
    /// </summary>
    private bool IsConfiguredHostileCreature()
    {
        if (!string.IsNullOrWhiteSpace(HostilityFaction))
        {
            return string.Equals(HostilityFaction, "HOSTILE_CREATURE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(HostilityFaction, "HOSTILE_HUMANOID", StringComparison.OrdinalIgnoreCase);
        }
        return ActorTemplateId.StartsWith("ARENA-ACTOR-", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Hostile, and with an activation state that starts pursuit immediately; the comparison is
    /// case-insensitive.
    /// </summary>
    private bool StartsAsActiveHostile()
    {
        return IsConfiguredHostileCreature()
            && (string.Equals(ActivationState, "ACTIVE_HOSTILE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ActivationState, "ACTIVE_HOSTILE_PLAYER_TARGET_BOUND", StringComparison.OrdinalIgnoreCase));
    }
    private ArenaPoint2 WorldToArena(Vector3 world)
    {
        var arena = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(RequireCoordinateMapRoot(), world);
        return new ArenaPoint2(arena.X, arena.Y);
    }
    /// <summary>
    /// The result keeps the map-local height of the height source point, so arena movement never
    /// changes the actor's height.
    /// </summary>
    private Vector3 ArenaToWorld(ArenaPoint2 point, Vector3 heightSourceWorld)
    {
        var root = RequireCoordinateMapRoot();
        return ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorldPreservingMapLocalY(
            root, point.X, point.Y, heightSourceWorld);
    }
    /// <summary>
    /// Uses the actor's current position with its Y replaced by the given world height as the
    /// height source, so the returned point sits at that probe height.
    /// </summary>
    internal Vector3 ArenaToCollisionWorld(ArenaPoint2 point, float worldY)
    {
        var source = transform.position;
        source.y = worldY;
        return ArenaToWorld(point, source);
    }
    /// <summary>
    /// Resolved lazily from a parent map generator and cached; it throws when neither an assigned
    /// root nor a generator root exists.
    /// </summary>
    private Transform RequireCoordinateMapRoot()
    {
        CoordinateMapRoot ??= GetComponentInParent<NormalizedMapUnityGenerator>()?.GeneratedRoot;
        return CoordinateMapRoot
            ?? throw new InvalidOperationException("ACTOR_COORDINATE_MAP_ROOT_REQUIRED");
    }
    /// <summary>
    /// For example, yaw 90 degrees gives 128. Yaw 359.9 rounds to 512, and &amp; 511 wraps it to 0,
    /// keeping the value in range.
    /// </summary>
    private static int HeadingFromRotation(Quaternion rotation)
    {
        // Store 0..511 source ticks.
        float yaw = Mathf.Repeat(rotation.eulerAngles.y, 360f);
        return Mathf.RoundToInt(yaw * 512f / 360f) & 511;
    }
    /// <summary>
    /// States not listed fall back to their enum name in upper case.
    /// </summary>
    private static string ToReviewState(ArenaAiState state) => state switch
    {
        ArenaAiState.IdleDormant => "DORMANT_OR_IDLE",
        ArenaAiState.ActivationCheck => "ACTIVATION_CHECK",
        ArenaAiState.TargetAcquired => "TARGET_ACQUIRED",
        ArenaAiState.PositionForAttack => "POSITION_FOR_ATTACK",
        ArenaAiState.AttackWindup => "ATTACK_WINDUP",
        ArenaAiState.AttackImpact => "ATTACK_IMPACT",
        ArenaAiState.AttackRecovery => "ATTACK_RECOVERY",
        ArenaAiState.LeaveOrIdle => "RETURN_OR_IDLE",
        ArenaAiState.CorpseRemnant => "CORPSE_OR_REMNANT",
        _ => state.ToString().ToUpperInvariant()
    };
    /// <summary>
    /// XORs each character into the hash, then multiplies with unsigned wraparound. A zero result
    /// is mapped to 1, so the seed is never zero.
    /// </summary>
    private static uint StableSeed(string value)
    {
        uint hash = 2166136261u;
        foreach (char ch in value)
        {
            hash ^= ch;
            hash *= 16777619u;
        }
        return hash == 0 ? 1u : hash;
    }
    /// <summary>
    /// Does nothing without a visual or a per-actor material; humanoids are delegated to the walk
    /// composite. An empty requested direction falls back to direction 1, the frame is clamped to
    /// the frames available, and the quad is scaled and lifted by half its height so its bottom
    /// edge stays at the origin.
    /// </summary>
    private void ApplyFrame(int frame, int fileDirection, bool mirrored)
    {
        if (Visual == null || runtimeMaterial == null) return;
        if (HumanoidPresentation != null)
        {
            ApplyHumanoidWalkFrame(frame, fileDirection, mirrored);
            return;
        }
        Texture2D[] directionFrames = Visual!.Direction(fileDirection);
        if (directionFrames.Length == 0) directionFrames = Visual.Direction1;
        if (directionFrames.Length == 0) return;
        int clampedFrame = Mathf.Clamp(frame, 0, directionFrames.Length - 1);
        var texture = directionFrames[clampedFrame];
        runtimeMaterial!.mainTexture = texture;
        if (meshRenderer != null)
        {
            float width = ArenaPopulationVisualGeometryV01.Width(texture, Visual);
            float height = ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, Visual);
            var meshTransform = meshRenderer.transform;
            meshTransform.localScale = new Vector3(width, height, 1f);
            // Keep the bottom edge at the local origin, not the centre.
            var localPosition = meshTransform.localPosition;
            localPosition.y = height * 0.5f;
            meshTransform.localPosition = localPosition;
        }
        CurrentFrame = clampedFrame;
        CurrentFileDirection = fileDirection;
        CurrentMirrored = mirrored;
        if (billboard != null) billboard.MirrorX = mirrored;
    }
}
