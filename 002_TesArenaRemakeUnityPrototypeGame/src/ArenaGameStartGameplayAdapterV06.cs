/*
 * Drives first-person movement and world interaction for the game-start session, on top of a Unity
 * CharacterController, the operator's camera and the playable controller's shared player state.
 * Each Move call picks one motion mode: boat, wet chasm with climb-out, levitation, dry chasm
 * climb, or walking with gravity. It then runs that motion through a clearance pass that treats
 * flat fixtures as point obstacles, and updates lava, fatigue and terrain context. A new generated
 * map root resets body state and rebinds boats and flats. TryInspect and TryInteract cast from the
 * camera to name or act on the first recognised target, and boat state persists through keys in
 * the shared route-state dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The constructor captures the controller's dry shape before changing it, so later restores
    /// return to those captured values. BindInspectionRegistry is optional; when it is not called,
    /// actor labels fall back to template-based names.
    /// </summary>
    public sealed class ArenaGameStartGameplayAdapterV06
    {
        /// <summary>
        /// A scored target for the interaction assist. Delta runs from the camera to the collider
        /// point nearest the look ray, LateralDistance is how far that point sits off the ray, and
        /// ForwardDistance is how far the collider centre lies along the ray.
        /// </summary>
        private readonly struct InteractionSurfaceCandidate
        {
            public ArenaPopulationInteractionRuntime Value { get; }
            public Vector3 Delta { get; }
            public float LateralDistance { get; }
            public float ForwardDistance { get; }

            public InteractionSurfaceCandidate(
                ArenaPopulationInteractionRuntime value,
                Vector3 delta,
                float lateralDistance,
                float forwardDistance)
            {
                Value = value;
                Delta = delta;
                LateralDistance = lateralDistance;
                ForwardDistance = forwardDistance;
            }
        }

        /// <summary>
        /// Gravity and JumpVelocity are per-second rates applied in ResolveOrdinaryDryMotion. With
        /// these values a jump from rest rises for 3.2 / 20 = 0.16 s and peaks about 3.2² / 40 =
        /// 0.256 units above take-off, ignoring the -2 grounded clamp.
        /// </summary>
        public const float Gravity = -20f;
        public const float JumpVelocity = 3.2f;
        /// <summary>
        /// InteractionRange bounds every ray, sphere cast and assist search from the camera.
        /// InteractionRadius is both the sphere-cast radius in TryInteract and the overlap radius
        /// used to find a palace entrance the camera already sits inside.
        /// </summary>
        public const float InteractionRange = 1.75f;
        public const float InteractionRadius = 0.18f;
        /// <summary>
        /// The largest distance an assist candidate's nearest collider point may lie off the look
        /// ray before FindInteractionSurface rejects it.
        /// </summary>
        public const float InteractionSurfaceAssistRadius = 0.65f;
        /// <summary>
        /// The number of water animation frames; SourceWaterPresentationFrameAt wraps its frame
        /// index modulo this count.
        /// </summary>
        public const int SourceWaterPresentationFrameCount = 5;
        /// <summary>
        /// The time the player must keep pushing forward against a dry chasm wall before climbing
        /// starts. At 60 frames per second that is three frames of 1/60 s, helped by the 0.000001
        /// tolerance in the gather check.
        /// </summary>
        public const float SourceDryChasmClimbGatherSeconds = 1f / 20f;
        /// <summary>
        /// The base vertical climb rate, scaled by SourceClimbAllowanceArenaUnits / 6.
        /// SourceDryChasmExitPushSpeed is the horizontal push rate along the exit direction once
        /// the climb has reached the top.
        /// </summary>
        public const float SourceDryChasmClimbSpeed = 0.78125f;
        public const float SourceDryChasmExitPushSpeed = 2f;
        /// <summary>
        /// A fixed tick used both for stepping levitation state and as the interval between lava
        /// damage pulses.
        /// </summary>
        public const float LevitationPresentationUpdateSeconds = 1f / 16f;

        private readonly DevRoomOperatorController operatorController;
        private readonly ArenaStartingDungeonPlayableController playableController;
        private readonly CharacterController characterController;
        private readonly Dictionary<string, string> productRouteStates;
        private ArenaGlobalRpgRegistryV01 inspectionRegistry;
        private readonly int runExtraDeductions;
        private readonly int raceId;
        private readonly byte fullClassCode;
        /// <summary>
        /// An index of flat fixtures that have a player point collider, keyed by map cell (x, y).
        /// RebindSourceFlatColliders builds it, and SourceFlatBlocksPoint reads the 3x3 cells
        /// around a point.
        /// </summary>
        private readonly Dictionary<(int, int), List<ArenaFixtureBillboardRuntime>> sourceFlatCells = new Dictionary<(int, int), List<ArenaFixtureBillboardRuntime>>();
        private ArenaFixtureBillboardRuntime[] sourceFlatFixtures = Array.Empty<ArenaFixtureBillboardRuntime>();
        /// <summary>
        /// Parallel to sourceFlatFixtures: the ignore-collision flag each collider had before point
        /// mode was switched on, written back when point mode is switched off.
        /// </summary>
        private bool[] sourceFlatPreviousIgnores = Array.Empty<bool>();
        /// <summary>
        /// True while the controller ignores collisions with flat fixture colliders; movement is
        /// then tested point by point against the flat cell index instead.
        /// </summary>
        private bool sourceFlatPointMode;
        /// <summary>
        /// Fractional fatigue carried between frames by ArenaRunFatigueRuntimeV02.Advance through
        /// its ref parameter.
        /// </summary>
        private double fatigueRemainder;
        /// <summary>
        /// Raised by BeginInteraction before the target handler runs, so it counts committed
        /// attempts, including those whose handler then returns false.
        /// </summary>
        private long interactionTransaction;
        /// <summary>
        /// Vertical speed for ordinary dry motion. Every other motion mode and a map change clear
        /// it, so a fall does not resume after wet, boat or levitation movement.
        /// </summary>
        private float verticalVelocity;
        /// <summary>
        /// The dry fields hold the controller shape and camera local position captured at
        /// construction. RestoreDryBodyProperties writes them back, and RaisedSupportCapsuleIsClear
        /// can test against them while the wet shape is applied.
        /// </summary>
        private float dryControllerHeight;
        private float dryControllerRadius;
        private Vector3 dryControllerCenter;
        private float dryControllerStepOffset;
        private float dryControllerSkinWidth;
        private Vector3 dryCameraLocalPosition;
        /// <summary>
        /// A reused buffer for OverlapCapsuleNonAlloc, created on first use with 32 slots.
        /// </summary>
        private Collider[] clearanceHits;
        /// <summary>
        /// The generated map root seen by the last Move. A mismatch triggers the full per-map reset
        /// and rebind, and ResetForSessionBoundary clears this field to force one.
        /// </summary>
        private Transform observedMapRoot;
        /// <summary>
        /// True while the controller has the wet shape. RestoreDryBodyState and CommitDryExit are
        /// the paths back to the dry shape, and both clear it.
        /// </summary>
        private bool wetBodyApplied;
        /// <summary>
        /// Climb-out of wet chasms has two steps. First, climbingOut holds while the eye rises to
        /// dryExitTargetEyeLocalY. Then dryExitReady holds while the player may walk toward
        /// dryExitDirection, until leaving the wet cell commits the feet to dryExitTargetFeetY.
        /// </summary>
        private bool climbingOut;
        private bool dryExitReady;
        private float dryExitTargetFeetY;
        private float dryExitTargetEyeLocalY;
        private Vector3 dryExitDirection;
        /// <summary>
        /// The unscaled time at which the wet shape was applied. WetPresentationFrameAt measures
        /// the water animation from here, and the value returns to 0 whenever the dry shape
        /// returns.
        /// </summary>
        private float wetPresentationStartedAt;
        /// <summary>
        /// Dry chasm climb state, in order: the gather timer, then climbing up to
        /// dryChasmTargetFeetY, then pushing along dryChasmExitDirection. ResetDryChasmClimb clears
        /// all of it.
        /// </summary>
        private float dryChasmClimbGatheredSeconds;
        /// <summary>
        /// The planar distance actually moved in the last Move. A value below 0.0002 while grounded
        /// counts as being blocked against a dry chasm wall.
        /// </summary>
        private float previousPlanarDistance;
        private bool dryChasmClimbing;
        private bool dryChasmExitReady;
        private float dryChasmTargetFeetY;
        private Vector3 dryChasmExitDirection;
        private ArenaOriginalLevitationTraversalStateV01 levitationState;
        /// <summary>
        /// Time left over after whole levitation ticks, and separately after lava pulses; each is
        /// measured against LevitationPresentationUpdateSeconds.
        /// </summary>
        private float levitationUpdateAccumulator;
        private float lavaDamageAccumulator;
        private bool levitationActive;
        /// <summary>
        /// onBoat can also be restored from PLAYER_ON_BOAT in the route states. boardedBoat is the
        /// fixture carried with the player, unparented and inactive, and boardedBoatMapId names the
        /// map whose keys record it when it is set down.
        /// </summary>
        private bool onBoat;
        private ArenaFixtureBillboardRuntime boardedBoat;
        private string boardedBoatMapId = "";

        public long InteractionTransactionCount => interactionTransaction;
        /// <summary>
        /// The kind and id of the last target TryInteract committed to. They keep their values
        /// across calls and start as NONE and empty.
        /// </summary>
        public string LastInteractionTargetKind { get; private set; } = "NONE";
        public string LastInteractionTargetId { get; private set; } = "";
        public string LastInspectionMessage { get; private set; } = "";
        /// <summary>
        /// The movement rate and encoded encumbrance modifier from the most recent Move; 30 is only
        /// the value before the first call.
        /// </summary>
        public int LastSourceMovementRate { get; private set; } = 30;
        public byte LastEncumbranceModifierEncoded { get; private set; }
        public bool WetBodyApplied => wetBodyApplied;
        public bool OnBoat => onBoat;
        public bool ClimbingOut => climbingOut;
        public bool DryExitReady => dryExitReady;
        public bool DryChasmClimbing => dryChasmClimbing;
        public bool DryChasmExitReady => dryChasmExitReady;
        /// <summary>
        /// The camera's local height, or 0 with no camera. Wet and climb logic compare this against
        /// profile eye heights, so without a camera those comparisons run against 0.
        /// </summary>
        public float CurrentEyeLocalY => operatorController.ViewCamera?.transform.localPosition.y ?? 0f;
        public int RaceId => raceId;
        public byte FullClassCode => fullClassCode;
        /// <summary>
        /// Climb capability comes from the full class code and the race id. The climb speed scales
        /// the base rate by allowance / 6, so an allowance of 6 gives 0.78125 units per second and
        /// 12 gives 1.5625.
        /// </summary>
        public bool EnhancedClimbCapability => ArenaOriginalClimbCapabilityV01.HasEnhancedCapability(fullClassCode, raceId);
        public int SourceClimbAllowanceArenaUnits => ArenaOriginalClimbCapabilityV01.VerticalAllowanceArenaUnits(fullClassCode, raceId);
        public float SourceClimbSpeedUnityUnitsPerSecond => SourceDryChasmClimbSpeed * (SourceClimbAllowanceArenaUnits / 6f);
        public bool LevitationActive => levitationActive;
        public ArenaOriginalLevitationTraversalStateV01 LevitationState => levitationState;

        /// <summary>
        /// The submerged view requires the wet shape applied, no boat, no climb-out or exit-ready,
        /// and the eye lowered to within 0.001 of the profile's wet eye height. While the eye is
        /// still sinking from dry height this stays false.
        /// </summary>
        public bool WetPresentationActive
        {
            get
            {
                if (onBoat || !wetBodyApplied || climbingOut || dryExitReady)
                {
                    return false;
                }
                ArenaWetChasmTraversalRuntime runtime = CurrentMapWetTraversal;
                if (runtime == null)
                {
                    return false;
                }
                return CurrentEyeLocalY <= runtime.RequiredProfileForProduct.WetPlayerEyeLocalY + 0.001f;
            }
        }

        /// <summary>
        /// Adds two conditions to WetPresentationActive: the runtime reports lava at the player
        /// position, and the loaded map's family resolves to a non-outdoor environment.
        /// </summary>
        public bool LavaPresentationActive
        {
            get
            {
                if (!WetPresentationActive)
                {
                    return false;
                }

                ArenaNormalizedMapPackage package = playableController.MapGenerator?.LoadedPackage;
                ArenaWetChasmTraversalRuntime runtime = CurrentMapWetTraversal;
                return package != null
                    && runtime != null
                    && runtime.IsLavaAt(operatorController.transform.position)
                    && !ArenaMapEnvironmentContractV01.Resolve(package.Identity.MapFamily).IsOutdoor;
            }
        }

        public ArenaGameStartGameplayAdapterV06(
            DevRoomOperatorController operatorController,
            ArenaStartingDungeonPlayableController playableController,
            int classId = -1,
            int raceId = -1,
            Dictionary<string, string> productRouteStates = null)
        {
            // A null operator or playable controller throws at once, and so does a missing
            // CharacterController on the operator object.
            this.operatorController = operatorController ?? throw new ArgumentNullException(nameof(operatorController));
            this.playableController = playableController ?? throw new ArgumentNullException(nameof(playableController));
            characterController = operatorController.GetComponent<CharacterController>()
                ?? throw new InvalidOperationException("GameStart movement requires the accepted player CharacterController.");
            // Set to zero so that the tiny per-frame moves from slow climbs and short frames are
            // not dropped by the controller's minimum move distance.
            characterController.minMoveDistance = 0f;
            this.productRouteStates = productRouteStates;
            // Only a case-insensitive TRUE under PLAYER_ON_BOAT marks the player as already
            // boarded. The carried fixture itself is found when Move first rebinds the map.
            onBoat = productRouteStates != null
                && productRouteStates.TryGetValue("PLAYER_ON_BOAT", out string boat)
                && string.Equals(boat, "TRUE", StringComparison.OrdinalIgnoreCase);
            this.raceId = raceId;
            // Class id 9 maps to full class code 201. Every other id, including the default -1,
            // maps to 0. The code feeds the climb capability queries.
            fullClassCode = classId == 9
                ? (byte)201
                : (byte)0;
            // The dry shape is captured before the step offset changes. The step offset is
            // re-captured afterwards, so restores bring back the capped value.
            dryControllerHeight = characterController.height;
            dryControllerRadius = characterController.radius;
            dryControllerCenter = characterController.center;
            dryControllerStepOffset = characterController.stepOffset;
            dryControllerSkinWidth = characterController.skinWidth;
            dryCameraLocalPosition = operatorController.ViewCamera?.transform.localPosition ?? Vector3.zero;
            // Caps stepping at 0.25 units or 49% of the controller height, whichever is lower;
            // 0.25 matches the largest rise CommitSourceRaisedSupportStep will snap onto. Example:
            // height 2 gives min(0.25, 0.98) = 0.25, and height 0.4 gives 0.196.
            characterController.stepOffset = Mathf.Min(
                0.25f,
                characterController.height * 0.49f);
            dryControllerStepOffset = characterController.stepOffset;
            // Class id 7 passes 12 extra run deductions to the fatigue runtime; every other class
            // passes 30.
            runExtraDeductions = classId == 7 ? 12 : 30;
            // Syncs levitation with the playable controller from the start, which also sets the
            // camera to the levitation or the dry eye height.
            SetLevitationActive(playableController.LevitationActive);
        }

        public void BindInspectionRegistry(ArenaGlobalRpgRegistryV01 registry)
        {
            // Without a registry, ActorInspectionSemantic skips the class-name lookup.
            inspectionRegistry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        public ArenaWetChasmTraversalRuntime CurrentMapWetTraversal => ResolveCurrentMapWetTraversal(playableController);

        /// <summary>
        /// Returns the runtime on the generated root only while that root is active in the
        /// hierarchy and the component is active and enabled; otherwise it returns null. A null
        /// playable throws.
        /// </summary>
        public static ArenaWetChasmTraversalRuntime ResolveCurrentMapWetTraversal(ArenaStartingDungeonPlayableController playable)
        {
            if (playable == null)
            {
                throw new ArgumentNullException(nameof(playable));
            }
            Transform root = playable.MapGenerator?.GeneratedRoot;
            if (root == null || !root.gameObject.activeInHierarchy)
            {
                return null;
            }
            ArenaWetChasmTraversalRuntime runtime = root.GetComponent<ArenaWetChasmTraversalRuntime>();
            if (runtime == null || !runtime.isActiveAndEnabled)
            {
                return null;
            }
            return runtime;
        }

        public static bool IsCurrentMapWetAt(ArenaStartingDungeonPlayableController playable, Vector3 worldPosition)
        {
            ArenaWetChasmTraversalRuntime runtime = ResolveCurrentMapWetTraversal(playable);
            return runtime != null && runtime.IsWetAt(worldPosition);
        }

        /// <summary>
        /// Gives the water animation frame index. Example: 0.7 s elapsed with 0.125 s frames gives
        /// floor(5.6) = 5, which wraps to 0. A negative elapsed time counts as 0, and a
        /// non-positive frame duration throws.
        /// </summary>
        public static int SourceWaterPresentationFrameAt(float elapsedSeconds, float frameDuration)
        {
            if (frameDuration <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(frameDuration));
            }
            return Mathf.FloorToInt(Mathf.Max(0f, elapsedSeconds) / frameDuration) % SourceWaterPresentationFrameCount;
        }

        /// <summary>
        /// Returns 0 whenever the submerged view is off. Frames count from the moment the wet shape
        /// was applied, so each entry restarts the animation at frame 0.
        /// </summary>
        public int WetPresentationFrameAt(float unscaledTime)
        {
            if (!WetPresentationActive)
            {
                return 0;
            }
            ArenaWetChasmTraversalRuntime runtime = CurrentMapWetTraversal;
            if (runtime == null)
            {
                return 0;
            }
            return SourceWaterPresentationFrameAt(
                unscaledTime - wetPresentationStartedAt,
                runtime.RequiredProfileForProduct.WaterFrameDuration);
        }

        /// <summary>
        /// Returns the adapter to a dry, unboarded, non-levitating state between sessions. Clearing
        /// observedMapRoot makes the next Move rebind boats and flat fixtures for whatever root
        /// exists then.
        /// </summary>
        public void ResetForSessionBoundary()
        {
            // Point mode is turned off before the fixture array is replaced, so the old colliders
            // get their previous ignore flags back.
            SetSourceFlatPointMode(false);
            sourceFlatCells.Clear();
            sourceFlatFixtures = Array.Empty<ArenaFixtureBillboardRuntime>();
            // The carried boat sits outside the map hierarchy while boarded, so it is destroyed
            // here explicitly. The route keys that would recreate it on the next rebind are
            // removed below.
            if (boardedBoat != null)
            {
                UnityEngine.Object.Destroy(boardedBoat.gameObject);
            }
            boardedBoat = null;
            boardedBoatMapId = "";
            onBoat = false;
            productRouteStates?.Remove("PLAYER_ON_BOAT");
            productRouteStates?.Remove("PLAYER_BOAT_ANCHOR");
            productRouteStates?.Remove("PLAYER_BOAT_MAP");
            RestoreDryBodyState();
            var playerState = playableController.State;
            if (playerState != null)
            {
                playerState.Player.Wet = false;
            }
            observedMapRoot = null;
            verticalVelocity = 0f;
            climbingOut = false;
            dryExitReady = false;
            dryExitTargetFeetY = 0f;
            dryExitTargetEyeLocalY = 0f;
            dryExitDirection = Vector3.zero;
            wetPresentationStartedAt = 0f;
            ResetDryChasmClimb();
            SetLevitationActive(false);
            previousPlanarDistance = 0f;
        }

        public ArenaPlayerMovementStepV02 Move(
            float strafe,
            float forward,
            bool run,
            float deltaSeconds,
            bool jumpPressed = false,
            int selectedSpeedTier = 8,
            bool maximumSpeedOverride = false)
        {
            // Input is zeroed while player actions are suppressed, but the body, hazards and
            // fatigue are still updated for this frame.
            if (playableController.PlayerActionsSuppressed)
            {
                strafe = 0f;
                forward = 0f;
                run = false;
                jumpPressed = false;
            }

            Transform sessionRoot = playableController.MapGenerator?.GeneratedRoot;
            // A changed map root, including one becoming null, restores the dry body, ends
            // levitation and every climb, and rebuilds the boat and flat-fixture bindings. All of
            // this happens before any motion is resolved against the new map.
            if (sessionRoot != observedMapRoot)
            {
                RestoreDryBodyState();
                SetLevitationActive(false);
                observedMapRoot = sessionRoot;
                verticalVelocity = 0f;
                lavaDamageAccumulator = 0f;
                climbingOut = false;
                dryExitReady = false;
                ResetDryChasmClimb();
                previousPlanarDistance = 0f;
                RebindBoatFixtures(sessionRoot);
                RebindSourceFlatColliders(sessionRoot);
            }

            // Jump doubles as the leave-boat key. On a boat it disembarks and is consumed, so the
            // same press never also starts a jump.
            if (jumpPressed && onBoat)
            {
                ExitBoat();
                jumpPressed = false;
            }

            bool runtimeLevitationActive = playableController.LevitationActive;
            // Levitation follows the playable controller. While levitating, any wet shape is
            // dropped and any climb-out in progress is cancelled.
            if (runtimeLevitationActive != levitationActive)
            {
                SetLevitationActive(runtimeLevitationActive);
            }
            if (levitationActive && wetBodyApplied)
            {
                RestoreDryBodyState();
                climbingOut = false;
                dryExitReady = false;
            }

            ArenaWetChasmTraversalRuntime wetTraversal = CurrentMapWetTraversal;
            // Standing on a wet cell alone does not start wet traversal. The player must also be
            // on a boat, already wet in body or in saved state, grounded on wilderness water, or
            // have feet at or below the wet body height. Levitation always overrides all of these.
            bool currentWetTraversal = !levitationActive
                && wetTraversal != null
                && wetTraversal.IsWetAt(operatorController.transform.position)
                && (onBoat
                    || wetBodyApplied
                    || playableController.State.Player.Wet
                    || (wetTraversal.UsesSourceWildernessWater && characterController.isGrounded)
                    || operatorController.transform.position.y <= WetBodyWorldY(wetTraversal));
            // A boat rides at its own height, so any wet shape left from before boarding is
            // dropped.
            if (onBoat && wetBodyApplied)
            {
                RestoreDryBodyState();
            }
            // Captured before the flag is rewritten below. ApplyWetBodyState uses it to tell a
            // reloaded wet state, which snaps straight to the wet eye height, from a fresh entry,
            // which keeps the eye where it was.
            bool previousWetState = playableController.State.Player.Wet;
            // Leaving the wet cell after a completed climb commits the raised feet height. Leaving
            // it any other way just restores the dry shape where the player stands.
            if (!currentWetTraversal && dryExitReady)
            {
                CommitDryExit();
                dryExitReady = false;
            }
            else if (!currentWetTraversal && wetBodyApplied)
            {
                RestoreDryBodyState();
                climbingOut = false;
                dryExitReady = false;
            }
            // Wet physics stay on during climb-out and exit-ready even if the wet test failed, and
            // are always off on a boat.
            bool wetPhysicsState = !onBoat
                && (currentWetTraversal || climbingOut || dryExitReady);
            if (wetPhysicsState && wetTraversal != null && !wetBodyApplied)
            {
                ApplyWetBodyState(wetTraversal, previousWetState);
            }
            playableController.State.Player.Wet = wetPhysicsState;
            // Encumbrance comes from current strength and carried weight, and is fed into step
            // resolution together with fatigue and speed.
            LastEncumbranceModifierEncoded = ArenaSourceMovementAuthorityV03.EncumbranceModifier(
                playableController.CurrentStrengthEncoded,
                playableController.CurrentCarriedWeightSourceUnits);
            ArenaPlayerMovementStepV02 step = ArenaPlayerMovementRuntimeV02.Resolve(
                new ArenaPlayerMovementIntentV02(
                    strafe,
                    forward,
                    run,
                    wetPhysicsState,
                    selectedSpeedTier,
                    maximumSpeedOverride,
                    raceId),
                playableController.State.Player.Fatigue,
                playableController.CurrentSpeedEncoded,
                LastEncumbranceModifierEncoded);
            LastSourceMovementRate = step.SourceMovementRate;

            // Builds a world direction from the step's local axes and flattens it, so body tilt
            // never adds vertical movement.
            Vector3 planar = operatorController.transform.right * step.LocalX
                + operatorController.transform.forward * step.LocalZ;
            planar.y = 0f;
            LastJumpAccepted = false;
            Vector3 motion;
            // On a boat over wet ground the player glides at step speed, with no gravity.
            if (onBoat && currentWetTraversal && wetTraversal != null)
            {
                verticalVelocity = 0f;
                motion = planar * step.Speed * Math.Max(0f, deltaSeconds);
            }
            else if (wetPhysicsState && wetTraversal != null)
            {
                verticalVelocity = 0f;
                // climbStep is the most the eye may move this frame, at the runtime's climb speed.
                float climbStep = wetTraversal.ClimbSpeed * Math.Max(0f, deltaSeconds);
                // Climb-out starts only when three things hold. The eye has settled at the wet
                // height, the runtime offers a dry exit for the current planar intent, and the dry
                // capsule fits both at the target height and just outside the cell.
                if (!climbingOut
                    && !dryExitReady
                    && Mathf.Abs(CurrentEyeLocalY - wetTraversal.RequiredProfileForProduct.WetPlayerEyeLocalY) < 0.001f
                    && wetTraversal.TryGetDryExit(
                        operatorController.transform.position,
                        planar,
                        out Vector3 exitDirection,
                        out float targetFeetY)
                    && DryExitHasClearance(wetTraversal, exitDirection, targetFeetY))
                {
                    climbingOut = true;
                    dryExitDirection = exitDirection;
                    dryExitTargetFeetY = targetFeetY;
                    // This target eye height, local to the still-lowered body, is where the dry
                    // camera will sit after the feet move up. Example: feet at 0, target feet 0.5
                    // and dry camera local y 0.6 give 0.5 + 0.6 - 0 = 1.1.
                    dryExitTargetEyeLocalY = targetFeetY + dryCameraLocalPosition.y - operatorController.transform.position.y;
                }

                // While rising, planar motion is dropped and the eye moves toward the target.
                // Reaching it within 0.000001 switches to exit-ready.
                if (climbingOut)
                {
                    planar = Vector3.zero;
                    SetWetEyeLocalY(Mathf.MoveTowards(CurrentEyeLocalY, dryExitTargetEyeLocalY, climbStep));
                    if (Mathf.Abs(CurrentEyeLocalY - dryExitTargetEyeLocalY) < 0.000001f)
                    {
                        climbingOut = false;
                        dryExitReady = true;
                    }
                }
                else if (dryExitReady)
                {
                    // Moving more than 60 degrees away from the exit direction (a dot product
                    // below 0.5) cancels exit-ready and starts lowering the eye again. Standing
                    // still keeps exit-ready.
                    if (planar.sqrMagnitude > 0.0001f && Vector3.Dot(planar.normalized, dryExitDirection) < 0.5f)
                    {
                        dryExitReady = false;
                        SetWetEyeLocalY(
                            Mathf.MoveTowards(
                                CurrentEyeLocalY,
                                wetTraversal.RequiredProfileForProduct.WetPlayerEyeLocalY,
                                climbStep));
                    }
                }
                else
                {
                    // Plain wet movement eases the eye toward the profile wet height; this is how
                    // a fresh entry sinks from dry height to the submerged view.
                    SetWetEyeLocalY(
                        Mathf.MoveTowards(
                            CurrentEyeLocalY,
                            wetTraversal.RequiredProfileForProduct.WetPlayerEyeLocalY,
                            climbStep));
                }
                motion = planar * step.Speed * Math.Max(0f, deltaSeconds);
            }
            else if (levitationActive)
            {
                // Levitation moves horizontally at step speed with no gravity, while levitation
                // ticks set the eye height.
                verticalVelocity = 0f;
                ResetDryChasmClimb();
                AdvanceLevitation(deltaSeconds);
                motion = planar * step.Speed * Math.Max(0f, deltaSeconds);
            }
            else if (wetTraversal != null
                && TryResolveDryChasmClimbMotion(
                    wetTraversal,
                    planar,
                    forward,
                    deltaSeconds,
                    out motion))
            {
                verticalVelocity = 0f;
            }
            else
            {
                motion = ResolveOrdinaryDryMotion(planar, step, jumpPressed, deltaSeconds);
            }

            // After ordinary or chasm-climb motion, a rise of up to 0.25 just ahead may snap the
            // feet up onto it. If that happened, downward motion this frame is dropped so gravity
            // does not pull the player back off.
            if (!wetPhysicsState
                && !levitationActive
                && wetTraversal != null
                && CommitSourceRaisedSupportStep(
                    wetTraversal,
                    new Vector3(motion.x, 0f, motion.z))
                && motion.y < 0f)
            {
                motion.y = 0f;
                verticalVelocity = 0f;
            }

            Vector3 beforeMotion = operatorController.transform.position;
            // In exit-ready, the motion is checked with the dry capsule at the committed feet
            // height. If the dry body would not fit there, the player does not move, so the next
            // frame's commit cannot land inside geometry.
            if (wetPhysicsState && dryExitReady)
            {
                Vector3 resolvedDryPosition = beforeMotion + motion;
                resolvedDryPosition.y = dryExitTargetFeetY;
                if (!RaisedSupportCapsuleIsClear(resolvedDryPosition - beforeMotion, restoreDryBody: true))
                {
                    motion = Vector3.zero;
                }
            }

            // Flat-fixture point tests apply to dry and levitating motion; the raised-capsule
            // checks apply only to dry motion.
            CollisionFlags motionCollisionFlags = MoveWithClearance(
                motion,
                !wetPhysicsState && !levitationActive);

            ArenaMapTransitionRuntimeV01[] transitionRuntimes = playableController.MapGenerator?.TransitionRuntimes
                ?? Array.Empty<ArenaMapTransitionRuntimeV01>();
            // Every transition is re-armed from the controller before any can fire. Then only
            // forward input that touched something sideways may activate one, and the first
            // transition that accepts ends the search.
            foreach (ArenaMapTransitionRuntimeV01 transitionRuntime in transitionRuntimes)
            {
                transitionRuntime.RefreshForwardCollisionRearm(characterController);
            }

            if (forward > 0f
                && (motionCollisionFlags & CollisionFlags.CollidedSides) != 0)
            {
                foreach (ArenaMapTransitionRuntimeV01 transitionRuntime in transitionRuntimes)
                {
                    if (transitionRuntime.TryActivateFromForwardCollision(
                        characterController,
                        operatorController.transform.forward,
                        forward))
                    {
                        break;
                    }
                }
            }

            // Measured from the real position change, so blocked or reverted moves count as zero;
            // this feeds the dry chasm block test on the next frame.
            Vector3 actualMotion = operatorController.transform.position - beforeMotion;
            previousPlanarDistance = new Vector2(actualMotion.x, actualMotion.z).magnitude;
            bool isMoving = new Vector2(actualMotion.x, actualMotion.z).sqrMagnitude
                > 0.0000001f;
            // Lava damage needs wet physics, no levitation, no boat, and lava at the new position.
            // Pulses come every 1/16 s, and the modulo means a long frame still gives one pulse.
            // Example: 0.2 s accumulated fires once and keeps 0.2 % 0.0625 = 0.0125.
            bool standingInLava = wetPhysicsState
                && !levitationActive
                && !onBoat
                && wetTraversal != null
                && wetTraversal.IsLavaAt(operatorController.transform.position);
            if (standingInLava)
            {
                lavaDamageAccumulator += Math.Max(0f, deltaSeconds);
                if (lavaDamageAccumulator
                    >= LevitationPresentationUpdateSeconds)
                {
                    lavaDamageAccumulator %= LevitationPresentationUpdateSeconds;
                    playableController.ApplyLavaHazardPulse();
                }
            }
            else
            {
                lavaDamageAccumulator = 0f;
            }
            // Fatigue drains only for actual planar movement, at the running rate when the step
            // was a run.
            playableController.State.Player.Fatigue = ArenaRunFatigueRuntimeV02.Advance(
                playableController.State.Player.Fatigue,
                playableController.State.Player.MaximumFatigue,
                step.Running && isMoving,
                isMoving,
                deltaSeconds,
                ref fatigueRemainder,
                runExtraDeductions);
            playableController.SynchronizeCanonicalVitals();

            // Terrain context receives the camera position (or the body position when there is no
            // camera) and the body position.
            playableController.MapGenerator?.UpdateTerrainTypeContext(
                operatorController.ViewCamera != null
                    ? operatorController.ViewCamera.transform.position
                    : operatorController.transform.position,
                operatorController.transform.position);
            return step;
        }

        /// <summary>
        /// Rebuilds levitation state from scratch and clears the tick accumulator on every call, on
        /// or off. Turning it on forces a dry, non-wet, non-climbing state before lifting the eye.
        /// Turning it off restores the dry camera only when no wet shape is active, so a wet eye
        /// height is left alone.
        /// </summary>
        private void SetLevitationActive(bool active)
        {
            levitationActive = active;
            levitationState = ArenaOriginalLevitationTraversalV01.Reconstruct(active);
            levitationUpdateAccumulator = 0f;
            if (active)
            {
                if (wetBodyApplied)
                {
                    RestoreDryBodyState();
                }
                playableController.State.Player.Wet = false;
                verticalVelocity = 0f;
                climbingOut = false;
                dryExitReady = false;
                ResetDryChasmClimb();
                ApplyLevitationEyeHeight();
            }
            else if (!wetBodyApplied)
            {
                Camera camera = operatorController.ViewCamera;
                if (camera != null)
                {
                    camera.transform.localPosition = dryCameraLocalPosition;
                }
            }
        }

        private void AdvanceLevitation(float deltaSeconds)
        {
            // Runs whole ticks of 1/16 s, with a 0.0000001 tolerance for float drift. Example: 0.2
            // s gives three ticks (0.1875) and keeps 0.0125 for the next frame.
            levitationUpdateAccumulator += Math.Max(0f, deltaSeconds);
            while (levitationUpdateAccumulator + 0.0000001f
                >= LevitationPresentationUpdateSeconds)
            {
                levitationUpdateAccumulator -= LevitationPresentationUpdateSeconds;
                levitationState = ArenaOriginalLevitationTraversalV01.Advance(levitationState, true);
            }
            ApplyLevitationEyeHeight();
        }

        private void ApplyLevitationEyeHeight()
        {
            Camera camera = operatorController.ViewCamera;
            if (camera == null)
            {
                return;
            }
            // The eye offset above the dry camera position is (VerticalArenaUnits - 60) / 128.
            // Example: 188 units gives +1.0, 60 gives 0, and smaller values lower the eye.
            float absoluteWorldHeight = (levitationState.VerticalArenaUnits - 60) / 128f;
            camera.transform.localPosition = dryCameraLocalPosition + Vector3.up * absoluteWorldHeight;
        }

        public bool LastJumpAccepted { get; private set; }

        /// <summary>
        /// Ordinary walking. When grounded, a falling speed is clamped to -2 so the controller
        /// stays pressed to the floor. A jump needs ground contact and positive fatigue. Gravity is
        /// then added before the whole velocity is scaled by the frame time.
        /// </summary>
        private Vector3 ResolveOrdinaryDryMotion(
            Vector3 planar,
            ArenaPlayerMovementStepV02 step,
            bool jumpPressed,
            float deltaSeconds)
        {
            if (characterController.isGrounded && verticalVelocity < 0f)
            {
                verticalVelocity = -2f;
            }
            if (jumpPressed
                && characterController.isGrounded
                && playableController.State.Player.Fatigue > 0)
            {
                verticalVelocity = JumpVelocity;
                LastJumpAccepted = true;
            }
            verticalVelocity += Gravity * Math.Max(0f, deltaSeconds);
            return (planar * step.Speed + Vector3.up * verticalVelocity) * Math.Max(0f, deltaSeconds);
        }

        /// <summary>
        /// Dry chasm climbing has three phases. Gather: forward input, grounded, blocked last
        /// frame, and an exit found one skin width ahead, held for 1/20 s. Climb: straight up at
        /// the class climb speed until within 1/4096 of the target feet height. Exit: a push along
        /// the exit direction at 2 units per second.
        /// </summary>
        private bool TryResolveDryChasmClimbMotion(
            ArenaWetChasmTraversalRuntime runtime,
            Vector3 planar,
            float forward,
            float deltaSeconds,
            out Vector3 motion)
        {
            motion = Vector3.zero;

            bool exitThrusting = forward > 0f
                && planar.sqrMagnitude > 0.0001f;
            bool exitDirectionAccepted = (!dryChasmClimbing && !dryChasmExitReady)
                || (exitThrusting
                    && Vector3.Dot(planar.normalized, dryChasmExitDirection) >= 0.5f);
            // Once committed, continuing requires forward input within 60 degrees of the stored
            // exit direction. Otherwise the climb is abandoned and ordinary motion takes over this
            // frame.
            if ((dryChasmClimbing || dryChasmExitReady) && (!exitThrusting || !exitDirectionAccepted))
            {
                ResetDryChasmClimb();
                return false;
            }
            if (!runtime.IsDryChasmAt(operatorController.transform.position))
            {
                ResetDryChasmClimb();
                return false;
            }

            if (!dryChasmClimbing && !dryChasmExitReady)
            {
                // Example at 60 frames per second: three frames of 1/60 s reach 0.05, and the
                // 0.000001 tolerance lets the third frame start climbing. Any frame that fails
                // these checks restarts the timer.
                bool wasBlocked = characterController.isGrounded && previousPlanarDistance < 0.0002f;
                Vector3 probePosition = operatorController.transform.position + planar.normalized * characterController.skinWidth;
                if (!exitThrusting
                    || !wasBlocked
                    || !runtime.TryGetChasmExit(probePosition, planar, out Vector3 exitDirection, out float targetFeetY))
                {
                    dryChasmClimbGatheredSeconds = 0f;
                    return false;
                }
                dryChasmExitDirection = exitDirection;
                dryChasmTargetFeetY = targetFeetY;
                dryChasmClimbGatheredSeconds += Math.Max(0f, deltaSeconds);
                if (dryChasmClimbGatheredSeconds + 0.000001f
                    < SourceDryChasmClimbGatherSeconds)
                {
                    return false;
                }
                dryChasmClimbing = true;
                dryChasmClimbGatheredSeconds = 0f;
            }

            if (dryChasmClimbing)
            {
                float verticalDistance = dryChasmTargetFeetY - operatorController.transform.position.y;
                // Example: a target 0.5 above the feet, with an allowance of 6 and 1/60 s frames,
                // climbs about 0.0130 per frame. That takes 39 frames, the last one clipped to the
                // remaining distance.
                if (verticalDistance > 1f / 4096f)
                {
                    motion = Vector3.up * Math.Min(
                        verticalDistance,
                        SourceClimbSpeedUnityUnitsPerSecond * Math.Max(0f, deltaSeconds));
                    return true;
                }
                dryChasmClimbing = false;
                dryChasmExitReady = true;
            }

            // The exit phase keeps returning true with a horizontal push. It ends only through the
            // resets above, such as leaving the dry chasm cell or letting go of forward.
            motion = dryChasmExitDirection * (SourceDryChasmExitPushSpeed * Math.Max(0f, deltaSeconds));
            return true;
        }

        private void ResetDryChasmClimb()
        {
            dryChasmClimbGatheredSeconds = 0f;
            dryChasmClimbing = false;
            dryChasmExitReady = false;
            dryChasmTargetFeetY = 0f;
            dryChasmExitDirection = Vector3.zero;
        }

        /// <summary>
        /// Snaps the feet up onto a raised surface just ahead. The probe sits the capsule radius
        /// plus skin width beyond the move, and the rise must be above 0.000001 and at most
        /// 0.250001. The capsule must fit both raised in place and raised plus moved. Example: a
        /// surface 0.2 above passes; one 0.3 above is refused.
        /// </summary>
        private bool CommitSourceRaisedSupportStep(ArenaWetChasmTraversalRuntime runtime, Vector3 planarMotion)
        {
            if (planarMotion.sqrMagnitude <= 0.0000001f)
            {
                return false;
            }
            Vector3 position = operatorController.transform.position;
            Vector3 contactProbe = position + planarMotion + planarMotion.normalized
                * (characterController.radius + characterController.skinWidth);
            if (!runtime.TryGetRaisedSurfaceWorldYAt(contactProbe, out float targetY))
            {
                return false;
            }

            float rise = targetY - position.y;
            if (rise <= 0.000001f
                || rise > 0.250001f)
            {
                return false;
            }
            Vector3 offset = Vector3.up * rise;
            if (!RaisedSupportCapsuleIsClear(offset)
                || !RaisedSupportCapsuleIsClear(offset + planarMotion))
            {
                return false;
            }

            // The controller is disabled while the transform is written, so it does not override
            // the direct position write. SyncTransforms then updates physics so that later overlap
            // queries this frame see the new height.
            bool restoreCharacterController = characterController.enabled;
            if (restoreCharacterController)
            {
                characterController.enabled = false;
            }
            operatorController.transform.position = new Vector3(position.x, targetY, position.z);
            if (restoreCharacterController)
            {
                characterController.enabled = true;
            }
            Physics.SyncTransforms();
            return true;
        }

        /// <summary>
        /// Rebuilds the flat fixture index for a new root. Boats are excluded, only fixtures with a
        /// player point collider are kept (inactive ones included), and each is filed under the map
        /// cell of its position.
        /// </summary>
        private void RebindSourceFlatColliders(Transform root)
        {
            SetSourceFlatPointMode(false);
            sourceFlatCells.Clear();
            sourceFlatFixtures = root == null
                ? Array.Empty<ArenaFixtureBillboardRuntime>()
                : root.GetComponentsInChildren<ArenaFixtureBillboardRuntime>(true)
                    .Where(f => f.SourcePlayerPointCollider != null && !IsSourceBoat(f))
                    .ToArray();
            // The ignore-flag array is resized to match the new fixtures, which is why point mode
            // is forced off first.
            sourceFlatPreviousIgnores = new bool[sourceFlatFixtures.Length];
            if (root == null)
            {
                return;
            }
            foreach (ArenaFixtureBillboardRuntime fixture in sourceFlatFixtures)
            {
                Vector2Int cell = ArenaUnityCoordinateBridgeV01.UnityWorldToCell(root, fixture.transform.position);
                if (!sourceFlatCells.TryGetValue((cell.x, cell.y), out List<ArenaFixtureBillboardRuntime> fixtures))
                {
                    sourceFlatCells.Add((cell.x, cell.y), fixtures = new List<ArenaFixtureBillboardRuntime>());
                }
                fixtures.Add(fixture);
            }
        }

        /// <summary>
        /// Toggles ignore-collision between the controller and each flat fixture collider. On entry
        /// the previous flag is saved, and on exit it is written back, so ignores set elsewhere
        /// survive. A call with the current mode does nothing.
        /// </summary>
        private void SetSourceFlatPointMode(bool enabled)
        {
            if (enabled == sourceFlatPointMode)
            {
                return;
            }
            for (int i = 0; i < sourceFlatFixtures.Length; i++)
            {
                ArenaFixtureBillboardRuntime fixture = sourceFlatFixtures[i];
                BoxCollider collider = fixture != null ? fixture.SourcePlayerPointCollider : null;
                if (collider == null || characterController == null)
                {
                    continue;
                }
                if (enabled)
                {
                    sourceFlatPreviousIgnores[i] = Physics.GetIgnoreCollision(characterController, collider);
                    Physics.IgnoreCollision(characterController, collider, true);
                }
                else
                {
                    Physics.IgnoreCollision(characterController, collider, sourceFlatPreviousIgnores[i]);
                }
            }
            sourceFlatPointMode = enabled;
        }

        /// <summary>
        /// A point test in arena coordinates. The 3x3 cells around the point are checked with the
        /// flat blocking rule, and a cell blocks only if it holds an active fixture with an enabled
        /// collider. The result is always false outside point mode or without a map root.
        /// </summary>
        private bool SourceFlatBlocksPoint(Vector3 point)
        {
            if (!sourceFlatPointMode || observedMapRoot == null)
            {
                return false;
            }
            ArenaCoordinateBridgePointV01 origin = ArenaUnityCoordinateBridgeV01.UnityWorldToArenaUnits(observedMapRoot, point);
            ArenaCoordinateBridgeCellV01 cell = ArenaCoordinateBridgeV01.ArenaUnitsToCell(origin);
            for (int cellY = cell.Y - 1; cellY <= cell.Y + 1; cellY++)
            {
                for (int cellX = cell.X - 1; cellX <= cell.X + 1; cellX++)
                {
                    if (!sourceFlatCells.TryGetValue((cellX, cellY), out List<ArenaFixtureBillboardRuntime> fixtures)
                        || !ArenaPlayerMovementRuntimeV02.SourceFlatBlocksPlayerPoint(cellX, cellY, origin.X, origin.Y))
                    {
                        continue;
                    }
                    foreach (ArenaFixtureBillboardRuntime fixture in fixtures)
                    {
                        if (fixture != null
                            && fixture.gameObject.activeInHierarchy
                            && fixture.SourcePlayerPointCollider != null
                            && fixture.SourcePlayerPointCollider.enabled)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Samples the planar move at equal steps and returns the fraction covered before the first
        /// blocked sample. The step count is the largest root-local horizontal component times 32,
        /// with at least one step. Example: a component of 0.1 gives ceil(3.2) = 4 samples, and if
        /// the second is blocked the result is 1/4.
        /// </summary>
        private float SourceFlatClearFraction(Vector3 start, Vector3 planar)
        {
            if (!sourceFlatPointMode || observedMapRoot == null || sourceFlatCells.Count == 0)
            {
                return 1f;
            }
            Vector3 planarArenaUnits = observedMapRoot.InverseTransformVector(planar);
            float magnitude = Mathf.Max(Mathf.Abs(planarArenaUnits.x), Mathf.Abs(planarArenaUnits.z));
            int steps = Math.Max(1, Mathf.CeilToInt(magnitude * 32f));
            for (int step = 1; step <= steps; step++)
            {
                if (SourceFlatBlocksPoint(start + planar * (step / (float)steps)))
                {
                    return (step - 1) / (float)steps;
                }
            }
            return 1f;
        }

        private bool SourceFlatSweepIsClear(Vector3 start, Vector3 planar)
        {
            return SourceFlatClearFraction(start, planar) >= 1f;
        }

        /// <summary>
        /// When the full planar move hits a flat, the axes are tried separately, larger component
        /// first. A fully clear axis wins; otherwise the partial clear part of the first axis is
        /// used, else that of the second. Vertical motion is always kept. Example: (0.3, y, 0.1)
        /// blocked diagonally but clear along x becomes (0.3, y, 0).
        /// </summary>
        private Vector3 ResolveSourceFlatMotion(Vector3 start, Vector3 motion)
        {
            Vector3 planar = new Vector3(motion.x, 0f, motion.z);
            if (SourceFlatSweepIsClear(start, planar))
            {
                return motion;
            }
            Vector3 xOnly = new Vector3(motion.x, 0f, 0f);
            Vector3 zOnly = new Vector3(0f, 0f, motion.z);
            bool xFirst = Mathf.Abs(motion.x) >= Mathf.Abs(motion.z);
            Vector3 firstAxis = xFirst ? xOnly : zOnly;
            Vector3 secondAxis = xFirst ? zOnly : xOnly;
            float firstFraction = firstAxis.sqrMagnitude > 0f ? SourceFlatClearFraction(start, firstAxis) : 0f;
            float secondFraction = secondAxis.sqrMagnitude > 0f ? SourceFlatClearFraction(start, secondAxis) : 0f;
            return (firstFraction >= 1f ? firstAxis
                : secondFraction >= 1f ? secondAxis
                : firstFraction > 0f ? firstAxis * firstFraction
                : secondAxis * secondFraction) + Vector3.up * motion.y;
        }

        /// <summary>
        /// Moves the controller with three guards: the flat point sweep, a step offset zeroed when
        /// the raised capsule would not fit, and a full revert. The revert happens when a dry move
        /// that began clear ends overlapping, or when any move ends on a flat-blocked point.
        /// </summary>
        private CollisionFlags MoveWithClearance(
            Vector3 motion,
            bool dry)
        {
            SetSourceFlatPointMode(dry || levitationActive);
            Vector3 start = operatorController.transform.position;
            // Only x and z are compared below. Any change made by the flat sweep is reported as a
            // side collision, so forward-collision transitions can still fire.
            Vector3 originalPlanar = motion;
            motion = ResolveSourceFlatMotion(start, motion);
            bool sourceFlatCancelledIntent = originalPlanar.x != motion.x
                || originalPlanar.z != motion.z;
            bool startedClear = dry
                && RaisedSupportCapsuleIsClear(Vector3.zero);
            float originalStepOffset = characterController.stepOffset;
            Vector3 sourcePlanarMotion = new Vector3(motion.x, 0f, motion.z);
            try
            {
                // Stepping is allowed only if the capsule fits both lifted by the step offset and
                // lifted then moved. The finally block restores the offset whatever Move does.
                if (dry && originalStepOffset > 0f && sourcePlanarMotion.sqrMagnitude > 0.0000001f)
                {
                    bool raisedMotionClear =
                        RaisedSupportCapsuleIsClear(Vector3.up * originalStepOffset)
                        && RaisedSupportCapsuleIsClear(Vector3.up * originalStepOffset + sourcePlanarMotion);
                    if (!raisedMotionClear)
                    {
                        characterController.stepOffset = 0f;
                    }
                }
                CollisionFlags flags = characterController.Move(motion);
                if (sourceFlatCancelledIntent)
                {
                    flags |= CollisionFlags.Sides;
                }
                // To revert, the position goes back to the start with the controller disabled and
                // physics synced. Any upward speed is dropped so a jump does not keep pushing, and
                // a side collision is reported.
                if (startedClear
                    && !RaisedSupportCapsuleIsClear(Vector3.zero)
                    || SourceFlatBlocksPoint(operatorController.transform.position))
                {
                    characterController.enabled = false;
                    operatorController.transform.position = start;
                    characterController.enabled = true;
                    Physics.SyncTransforms();
                    verticalVelocity = Math.Min(verticalVelocity, 0f);
                    flags |= CollisionFlags.Sides;
                }
                return flags;
            }
            finally
            {
                characterController.stepOffset = originalStepOffset;
            }
        }

        /// <summary>
        /// Tests the dry capsule at the climb-out target in two places. It is lifted to the target
        /// feet height in place, and it is set just outside the cell face the exit points at: half
        /// a cell plus radius and skin width from the cell, along the dominant local axis. Example:
        /// local exit (0.9, 0, 0.2) at cell x 3 tests x = 3.5 plus the margin.
        /// </summary>
        private bool DryExitHasClearance(
            ArenaWetChasmTraversalRuntime runtime,
            Vector3 exitDirection,
            float targetFeetY)
        {
            Vector3 position = operatorController.transform.position;
            Vector3 localPosition = runtime.transform.InverseTransformPoint(position);
            Vector2Int cell = ArenaWetChasmTraversalRuntime.EstimateCell(localPosition);
            Vector3 localExit = runtime.transform.InverseTransformDirection(exitDirection);
            float margin = dryControllerRadius + dryControllerSkinWidth;
            if (Mathf.Abs(localExit.x) >= Mathf.Abs(localExit.z))
            {
                localPosition.x = cell.x + Mathf.Sign(localExit.x) * (0.5f + margin);
            }
            else
            {
                localPosition.z = cell.y + Mathf.Sign(localExit.z) * (0.5f + margin);
            }
            Vector3 exteriorPosition = runtime.transform.TransformPoint(localPosition);
            exteriorPosition.y = targetFeetY;
            return RaisedSupportCapsuleIsClear(Vector3.up * (targetFeetY - position.y), restoreDryBody: true)
                && RaisedSupportCapsuleIsClear(exteriorPosition - position, restoreDryBody: true);
        }

        /// <summary>
        /// An overlap test for the capsule moved by offset, using the current shape or the stored
        /// dry shape, scaled by the player's lossy scale and shrunk by the skin width to no less
        /// than 0.001. Triggers, the player and its children, ignored layer pairs and ignored
        /// collider pairs do not count, so flats in point mode pass. A full 32-hit buffer counts as
        /// blocked.
        /// </summary>
        private bool RaisedSupportCapsuleIsClear(Vector3 offset, bool restoreDryBody = false)
        {
            Transform player = characterController.transform;
            Vector3 scale = player.lossyScale;
            float horizontalScale = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float verticalScale = Mathf.Abs(scale.y);
            float radius = (restoreDryBody ? dryControllerRadius : characterController.radius) * horizontalScale;
            float halfHeight = Mathf.Max(
                radius,
                (restoreDryBody ? dryControllerHeight : characterController.height) * verticalScale * 0.5f);
            float contactRadius = Mathf.Max(
                0.001f,
                radius - (restoreDryBody ? dryControllerSkinWidth : characterController.skinWidth) * horizontalScale);
            Vector3 center = player.TransformPoint(restoreDryBody ? dryControllerCenter : characterController.center) + offset;
            Vector3 halfSegment = player.up * (halfHeight - radius);
            if (clearanceHits == null)
            {
                clearanceHits = new Collider[32];
            }
            int count = Physics.OverlapCapsuleNonAlloc(
                center - halfSegment,
                center + halfSegment,
                contactRadius,
                clearanceHits,
                ~0,
                QueryTriggerInteraction.Ignore);
            if (count == clearanceHits.Length)
            {
                return false;
            }
            for (int index = 0; index < count; index++)
            {
                Collider candidate = clearanceHits[index];
                if (candidate == characterController
                    || candidate.transform.IsChildOf(player)
                    || Physics.GetIgnoreLayerCollision(player.gameObject.layer, candidate.gameObject.layer)
                    || Physics.GetIgnoreCollision(characterController, candidate))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives the feet height for the wet body. Wilderness water uses the runtime's surface
        /// height, and other maps use the profile wet surface plus 20 original vertical units.
        /// Example: at 0.05 Unity units per vertical unit, that is 1.0 above the wet surface.
        /// </summary>
        private static float WetBodyWorldY(ArenaWetChasmTraversalRuntime runtime)
        {
            if (runtime.UsesSourceWildernessWater)
            {
                return runtime.transform.TransformPoint(new Vector3(0f, runtime.SurfaceY, 0f)).y;
            }
            ArenaMapPresentationProfileV01 profile = runtime.RequiredProfileForProduct;
            float halfBodyHeightUnityUnits = 20f
                * profile.UnityUnitsPerOriginalVerticalUnit;
            return runtime.transform.TransformPoint(
                new Vector3(0f, profile.WetSurfaceY + halfBodyHeightUnityUnits, 0f)).y;
        }

        /// <summary>
        /// Switches to the wet shape. The feet move to the wet body height, radius, height and skin
        /// width take profile values, and stepping is disabled. The capsule centre sits half a
        /// height above the eye, so the capsule's bottom is at eye height. A fresh entry keeps the
        /// eye at its old world height for Move to ease down; a reload snaps to the profile eye
        /// height.
        /// </summary>
        private void ApplyWetBodyState(
            ArenaWetChasmTraversalRuntime runtime,
            bool reconstructPersistedWet)
        {
            ArenaMapPresentationProfileV01 profile = runtime.RequiredProfileForProduct;
            Camera camera = operatorController.ViewCamera;
            float dryEyeWorldY = camera?.transform.position.y
                ?? operatorController.transform.position.y;
            float waterWorldY = WetBodyWorldY(runtime);
            bool colliderWasEnabled = characterController.enabled;
            if (colliderWasEnabled)
            {
                characterController.enabled = false;
            }
            Vector3 position = operatorController.transform.position;
            operatorController.transform.position = new Vector3(position.x, waterWorldY, position.z);
            characterController.radius = profile.WetPlayerCollisionRadius;
            characterController.height = profile.WetPlayerCollisionHeight;
            characterController.stepOffset = 0f;
            characterController.skinWidth = Mathf.Min(
                dryControllerSkinWidth,
                profile.WetPlayerCollisionRadius * 0.5f);
            float wetEyeLocalY = reconstructPersistedWet
                ? profile.WetPlayerEyeLocalY
                : dryEyeWorldY - waterWorldY;
            if (camera != null)
            {
                Vector3 localPosition = camera.transform.localPosition;
                camera.transform.localPosition = new Vector3(localPosition.x, wetEyeLocalY, localPosition.z);
            }
            characterController.center = new Vector3(0f, wetEyeLocalY + profile.WetPlayerCollisionHeight * 0.5f, 0f);
            if (colliderWasEnabled)
            {
                characterController.enabled = true;
            }
            Physics.SyncTransforms();
            wetBodyApplied = true;
            wetPresentationStartedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Keeps the capsule bottom at the eye height as the eye rises or sinks, so the body moves
        /// with the view during climb-out.
        /// </summary>
        private void SetWetEyeLocalY(float value)
        {
            Camera camera = operatorController.ViewCamera;
            if (camera != null)
            {
                Vector3 position = camera.transform.localPosition;
                camera.transform.localPosition = new Vector3(position.x, value, position.z);
            }
            characterController.center = new Vector3(0f, value + characterController.height * 0.5f, 0f);
        }

        /// <summary>
        /// Completes climb-out: the feet jump to the stored target height, and the dry shape and
        /// camera return. Callers clear dryExitReady themselves.
        /// </summary>
        private void CommitDryExit()
        {
            bool colliderWasEnabled = characterController.enabled;
            if (colliderWasEnabled)
            {
                characterController.enabled = false;
            }
            Vector3 position = operatorController.transform.position;
            operatorController.transform.position = new Vector3(position.x, dryExitTargetFeetY, position.z);
            RestoreDryBodyProperties();
            if (colliderWasEnabled)
            {
                characterController.enabled = true;
            }
            Physics.SyncTransforms();
            wetBodyApplied = false;
            climbingOut = false;
            wetPresentationStartedAt = 0f;
        }

        /// <summary>
        /// Does nothing when already dry. Otherwise it restores the dry shape in place without
        /// moving the feet, unlike CommitDryExit.
        /// </summary>
        private void RestoreDryBodyState()
        {
            if (!wetBodyApplied)
            {
                return;
            }
            bool colliderWasEnabled = characterController.enabled;
            if (colliderWasEnabled)
            {
                characterController.enabled = false;
            }
            RestoreDryBodyProperties();
            if (colliderWasEnabled)
            {
                characterController.enabled = true;
            }
            Physics.SyncTransforms();
            wetBodyApplied = false;
            wetPresentationStartedAt = 0f;
        }

        private void RestoreDryBodyProperties()
        {
            characterController.height = dryControllerHeight;
            characterController.radius = dryControllerRadius;
            characterController.center = dryControllerCenter;
            characterController.stepOffset = dryControllerStepOffset;
            characterController.skinWidth = dryControllerSkinWidth;
            Camera camera = operatorController.ViewCamera;
            if (camera != null)
            {
                camera.transform.localPosition = dryCameraLocalPosition;
            }
        }

        /// <summary>
        /// Names the first recognised thing along the look ray, or along a screen ray, within
        /// range, writing LastInspectionMessage. It is disabled while actions are suppressed or the
        /// player is wet, and a screen point outside the camera's pixel rect returns false.
        /// </summary>
        public bool TryInspect(Vector2? screenPosition = null)
        {
            LastInspectionMessage = "";
            if (playableController.PlayerActionsSuppressed || playableController.State.Player.Wet)
            {
                return false;
            }
            Camera camera = operatorController.ViewCamera;
            if (camera == null)
            {
                return false;
            }
            if (screenPosition.HasValue && !camera.pixelRect.Contains(screenPosition.Value))
            {
                return false;
            }
            Vector3 origin = camera.transform.position;
            Vector3 direction = screenPosition.HasValue
                ? camera.ScreenPointToRay(screenPosition.Value).direction.normalized
                : camera.transform.forward.normalized;
            RaycastHit[] hits = Physics.RaycastAll(
                origin,
                direction,
                InteractionRange,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            // Hits are read nearest first, and the first recognised component decides the message.
            // Unrecognised triggers are passed through, while the first unrecognised solid
            // collider stops the search.
            foreach (RaycastHit hit in hits.OrderBy(value => value.distance))
            {
                if (BelongsToOperator(hit.collider))
                {
                    continue;
                }
                ArenaPopulationInteractionRuntime interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
                if (interaction != null)
                {
                    string semantic = interaction.Kind switch
                    {
                        ArenaPopulationInteractionKind.Service => ServiceInspectionSemantic(interaction),
                        ArenaPopulationInteractionKind.Person => "citizen",
                        ArenaPopulationInteractionKind.Container => interaction.IsSourceClosedChest ? "chest" : "container",
                        ArenaPopulationInteractionKind.Item => ItemInspectionSemantic(interaction, "item"),
                        ArenaPopulationInteractionKind.Quest => ItemInspectionSemantic(interaction, "quest item"),
                        _ => "object",
                    };
                    LastInspectionMessage = SeenMessage(semantic);
                    return true;
                }
                if (hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null)
                {
                    LastInspectionMessage = SeenMessage("citizen");
                    return true;
                }
                ArenaPopulationActorRuntime actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
                if (actor != null)
                {
                    LastInspectionMessage = SeenMessage(ActorInspectionSemantic(actor, inspectionRegistry));
                    return true;
                }
                ArenaMapTransitionRuntimeV01 transition = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
                if (transition != null)
                {
                    string semantic = transition.BuildingAccess == null
                        ? "passage"
                        : BuildingInspectionSemantic(transition.BuildingAccess.BuildingFamily);
                    LastInspectionMessage = SeenMessage(semantic);
                    return true;
                }
                ArenaUniversalProductRouteV02 route = hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
                if (route != null)
                {
                    LastInspectionMessage = SeenMessage(RouteInspectionSemantic(route));
                    return true;
                }
                if (playableController.MapGenerator != null)
                {
                    // Door colliders are matched by identity or parenthood and mapped through
                    // DoorIds to a state record. With no record, the door is reported as unlocked.
                    int doorIndex = Array.FindIndex(
                        playableController.MapGenerator.DoorColliders,
                        value => value == hit.collider || hit.collider.transform.IsChildOf(value.transform));
                    if (doorIndex >= 0)
                    {
                        string doorId = playableController.MapGenerator.DoorIds[doorIndex];
                        ArenaDoorStateV01 door = playableController.State.Doors
                            .FirstOrDefault(value => string.Equals(
                                value.StableDoorId,
                                doorId,
                                StringComparison.Ordinal));
                        LastInspectionMessage = door == null
                            ? "It is unlocked."
                            : playableController.InspectDoorState(door);
                        return true;
                    }
                }
                if (!hit.collider.isTrigger)
                {
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// A matching semantic role wins over ServiceFamily; anything unmatched by either reads as
        /// person.
        /// </summary>
        private static string ServiceInspectionSemantic(ArenaPopulationInteractionRuntime interaction)
        {
            return interaction.SemanticRole switch
            {
                "SMITH_SERVICE_NPC_ANCHOR" => "smith",
                "INNKEEPER_OR_BARTENDER_NPC_ANCHOR" => "innkeeper",
                "TEMPLE_PRIEST_NPC_ANCHOR" => "priest",
                "MAGE_SERVICE_NPC_ANCHOR" => "mage",
                _ => interaction.ServiceFamily switch
                {
                    ArenaServiceFamilyV01.Smith => "smith",
                    ArenaServiceFamilyV01.Innkeeper => "innkeeper",
                    ArenaServiceFamilyV01.Temple => "priest",
                    ArenaServiceFamilyV01.Mage => "mage",
                    _ => "person",
                },
            };
        }

        /// <summary>
        /// Door keys are labelled key before the catalog is consulted. Otherwise the catalog's
        /// non-blank source name is used, and failing that the fallback.
        /// </summary>
        private string ItemInspectionSemantic(ArenaPopulationInteractionRuntime interaction, string fallback)
        {
            if (interaction.DoorKeyId >= 0)
            {
                return "key";
            }
            ArenaItemCatalogV01 catalog = playableController.ItemCatalog;
            if (catalog != null
                && !string.IsNullOrWhiteSpace(interaction.ItemId)
                && catalog.ById.TryGetValue(interaction.ItemId, out ArenaItemDefinitionV01 definition)
                && !string.IsNullOrWhiteSpace(definition.SourceName))
            {
                return definition.SourceName;
            }
            return fallback;
        }

        /// <summary>
        /// Only effect routes get specific labels; every other route kind reads as object.
        /// </summary>
        private static string RouteInspectionSemantic(ArenaUniversalProductRouteV02 route)
        {
            if (route.RouteKind != ArenaUniversalProductRouteKindV02.Effect)
            {
                return "object";
            }
            return route.InteractionKind switch
            {
                ArenaUniversalInteractionKindV01.Lock => "lock",
                ArenaUniversalInteractionKindV01.Switch => "switch",
                ArenaUniversalInteractionKindV01.Trap => "trap",
                ArenaUniversalInteractionKindV01.Hazard => "hazard",
                ArenaUniversalInteractionKindV01.Water => "water",
                ArenaUniversalInteractionKindV01.Passage => "passage",
                _ => "object",
            };
        }

        private static string BuildingInspectionSemantic(string family)
        {
            return family switch
            {
                "BS" => "house",
                "NOBLE" => "noble house",
                "EQUIP" => "equipment store",
                "MAGE" => "Mages Guild",
                "TAVERN" => "tavern",
                "TEMPLE" => "temple",
                "PALACE" or "TOWNPAL" or "VILPAL" => "palace",
                _ => "building",
            };
        }

        /// <summary>
        /// Returns the first non-blank candidate; LINQ First throws when none qualifies.
        /// </summary>
        private static string FirstSemantic(params string[] candidates)
        {
            return candidates.First(value => !string.IsNullOrWhiteSpace(value));
        }

        public string ActorDisplayName(string actorTemplateId, int sourceOriginalClassId)
        {
            return ActorInspectionSemantic(actorTemplateId, sourceOriginalClassId, inspectionRegistry);
        }

        public static string ActorInspectionSemantic(
            ArenaPopulationActorRuntime actor,
            ArenaGlobalRpgRegistryV01 registry)
        {
            if (actor == null)
            {
                throw new ArgumentNullException(nameof(actor));
            }
            return ActorInspectionSemantic(
                actor.ActorTemplateId,
                actor.SourceOriginalClassId,
                registry);
        }

        /// <summary>
        /// When the given class id is negative, it is parsed from a template of the exact form
        /// ARENA-HUMANOID-CLASS-NNN-V01 with three digits from 0 to 17, so ...-007-V01 gives 7. A
        /// known class with a non-blank registry name returns that name. Otherwise a known class,
        /// or any template containing HUMANOID, reads as person.
        /// </summary>
        public static string ActorInspectionSemantic(
            string actorTemplateId,
            int sourceOriginalClassId,
            ArenaGlobalRpgRegistryV01 registry)
        {
            actorTemplateId ??= "";
            int classId = sourceOriginalClassId;
            if (classId < 0
                && actorTemplateId.StartsWith("ARENA-HUMANOID-CLASS-", StringComparison.OrdinalIgnoreCase)
                && actorTemplateId.EndsWith("-V01", StringComparison.OrdinalIgnoreCase)
                && actorTemplateId.Length == "ARENA-HUMANOID-CLASS-".Length + 3 + "-V01".Length
                && int.TryParse(
                    actorTemplateId.Substring("ARENA-HUMANOID-CLASS-".Length, 3),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int parsed)
                && parsed >= 0
                && parsed <= 17)
            {
                classId = parsed;
            }
            if (classId >= 0 && registry != null)
            {
                ArenaClassDefinitionV01 classDefinition = registry.Classes
                    .FirstOrDefault(value => value.OriginalId == classId);
                if (classDefinition != null && !string.IsNullOrWhiteSpace(classDefinition.OriginalName))
                {
                    return classDefinition.OriginalName;
                }
            }
            if (classId >= 0 || actorTemplateId.IndexOf("HUMANOID", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "person";
            }
            // ARENA-ACTOR-...-V01 templates whose middle holds only letters, hyphens, underscores
            // or spaces are title-cased, so ARENA-ACTOR-CAVE_BAT-V01 gives Cave Bat. Plain letter
            // templates without the ARENA- prefix are title-cased too; anything else reads as
            // creature.
            if (actorTemplateId.StartsWith("ARENA-ACTOR-", StringComparison.OrdinalIgnoreCase)
                && actorTemplateId.EndsWith("-V01", StringComparison.OrdinalIgnoreCase)
                && actorTemplateId.Length > "ARENA-ACTOR-".Length + "-V01".Length)
            {
                string inner = actorTemplateId.Substring(
                    "ARENA-ACTOR-".Length,
                    actorTemplateId.Length - "ARENA-ACTOR-".Length - "-V01".Length);
                if (inner.All(value => char.IsLetter(value) || value == '-' || value == '_' || value == ' '))
                {
                    return TitleCaseSemantic(inner);
                }
            }
            if (!string.IsNullOrWhiteSpace(actorTemplateId)
                && !actorTemplateId.StartsWith("ARENA-", StringComparison.OrdinalIgnoreCase)
                && actorTemplateId.All(value => char.IsLetter(value) || value == '-' || value == ' '))
            {
                return TitleCaseSemantic(actorTemplateId);
            }
            return "creature";
        }

        /// <summary>
        /// The article is chosen from the title-cased label's first letter, which is uppercase:
        /// innkeeper gives "You see an Innkeeper..." and mage gives "You see a Mage...". Water is
        /// special-cased and has no article.
        /// </summary>
        private static string SeenMessage(string semantic)
        {
            string label = TitleCaseSemantic(semantic);
            if (label == "Water")
            {
                return "You see water...";
            }

            string article = "AEIOU".IndexOf(label[0]) >= 0 ? "an " : "a ";
            return "You see " + article + label + "...";
        }

        /// <summary>
        /// Turns underscores and hyphens into spaces and lower-cases everything, then upper-cases
        /// each letter at the start or after whitespace. A non-letter at the start of a word leaves
        /// that word uncapitalised. Example: quest_item becomes Quest Item, and a blank value
        /// becomes Object.
        /// </summary>
        private static string TitleCaseSemantic(string value)
        {
            string compact = value.Replace('_', ' ').Replace('-', ' ').Trim().ToLowerInvariant();
            if (compact.Length == 0)
            {
                return "Object";
            }
            char[] letters = compact.ToCharArray();
            bool capitalizeNext = true;
            for (int index = 0; index < letters.Length; index++)
            {
                if (capitalizeNext && char.IsLetter(letters[index]))
                {
                    letters[index] = char.ToUpperInvariant(letters[index]);
                }
                capitalizeNext = char.IsWhiteSpace(letters[index]);
            }
            return new string(letters);
        }

        /// <summary>
        /// Acts on the target in front of the camera, in priority order: a palace entrance the
        /// camera is inside, a building entrance proxy on the direct ray, a boat (not when
        /// stealing), sphere-cast hits, and finally the assist search. It is disabled while actions
        /// are suppressed, on a boat, or when wet.
        /// </summary>
        public bool TryInteract(bool stealMode = false, Vector2? screenPosition = null)
        {
            if (playableController.PlayerActionsSuppressed)
            {
                return false;
            }
            if (onBoat || playableController.State.Player.Wet)
            {
                return false;
            }
            Camera camera = operatorController.ViewCamera;
            if (camera == null)
            {
                return false;
            }
            if (screenPosition.HasValue && !camera.pixelRect.Contains(screenPosition.Value))
            {
                return false;
            }
            Vector3 origin = camera.transform.position;
            Vector3 direction = screenPosition.HasValue
                ? camera.ScreenPointToRay(screenPosition.Value).direction.normalized
                : camera.transform.forward.normalized;
            if (TryHandleContainingPalaceEntrance(origin, direction, stealMode))
            {
                return true;
            }
            RaycastHit[] beforeInteractionHits = Physics.RaycastAll(
                origin,
                direction,
                InteractionRange,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide);
            // This pass looks only for building entrance proxies on the exact ray. It steps past
            // triggers and interaction surfaces and stops at the first other solid collider.
            foreach (RaycastHit hit in beforeInteractionHits.OrderBy(value => value.distance))
            {
                if (BelongsToOperator(hit.collider))
                {
                    continue;
                }
                ArenaBuildingEntranceInteractionProxyV01 entranceProxy
                    = hit.collider.GetComponentInParent<ArenaBuildingEntranceInteractionProxyV01>();
                ArenaMapTransitionRuntimeV01 entranceTransition
                    = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
                if (entranceProxy != null && entranceTransition != null)
                {
                    return HandleTransition(entranceTransition, hit.collider, stealMode);
                }
                bool isInteractionSurface =
                    hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>() != null
                    || hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>() != null
                    || hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null;
                if (!hit.collider.isTrigger && !isInteractionSurface)
                {
                    break;
                }
            }
            if (!stealMode && TryBoardBoat(origin, direction))
            {
                return true;
            }
            // Sphere-cast hits are sorted by distance. Hits already overlapping the sphere at the
            // start report distance 0. Palace proxies among them are dropped, because the
            // containing check above covers them. The rest are ordered by where the centre ray
            // meets them, and colliders the ray misses are keyed 0.
            RaycastHit[] hits = Physics
                .SphereCastAll(
                    origin,
                    InteractionRadius,
                    direction,
                    InteractionRange,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Collide)
                .Where(value => value.distance != 0f || !IsPalaceEntranceProxy(value.collider))
                .OrderBy(value => value.distance)
                .ThenBy(value => value.distance == 0f
                    && value.collider.Raycast(new Ray(origin, direction), out RaycastHit contactHit, InteractionRange)
                        ? contactHit.distance
                        : value.distance == 0f && IsPalaceEntranceProxy(value.collider)
                            ? float.PositiveInfinity
                            : 0f)
                .ToArray();
            // The first sphere pass gives transitions and wilderness gates priority over nearer
            // interaction surfaces. It steps past triggers and interaction surfaces and stops at
            // the first other solid collider. A gate refuses steal mode.
            foreach (RaycastHit hit in hits)
            {
                if (BelongsToOperator(hit.collider))
                {
                    continue;
                }
                ArenaMapTransitionRuntimeV01 transition = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
                if (transition != null)
                {
                    return HandleTransition(transition, hit.collider, stealMode);
                }
                ArenaWildernessGateRuntimeV01 wildernessGate = hit.collider
                    .GetComponentInParent<ArenaWildernessGateRuntimeV01>();
                if (wildernessGate != null)
                {
                    if (stealMode)
                    {
                        return false;
                    }
                    BeginInteraction("WILDERNESS_GATE", wildernessGate.GateId);
                    return wildernessGate.TryActivateFromInteraction(characterController);
                }
                bool isInteractionSurface =
                    hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>() != null
                    || hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>() != null
                    || hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null;
                if (!hit.collider.isTrigger && !isInteractionSurface)
                {
                    break;
                }
            }
            // The second pass handles everything else, nearest first: universal routes, available
            // interactions, actors or corpses, transitions and doors.
            foreach (RaycastHit hit in hits)
            {
                if (BelongsToOperator(hit.collider))
                {
                    continue;
                }
                ArenaUniversalProductRouteV02 universalRoute
                    = hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
                if (universalRoute != null)
                {
                    BeginInteraction("UNIVERSAL_" + universalRoute.RouteKind.ToString().ToUpperInvariant(), universalRoute.StableId);
                    return playableController.HandleUniversalProductRoute(universalRoute);
                }
                ArenaPopulationInteractionRuntime interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
                if (interaction != null && interaction.InteractionAvailable)
                {
                    return HandleInteraction(interaction, stealMode);
                }
                ArenaPopulationActorRuntime actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
                if (actor != null)
                {
                    // Looking at a looted corpse without stealing first tries a quest item behind
                    // it, with looted remains ignored for line of sight.
                    if (!stealMode && !actor.FoundationState.Alive && actor.FoundationState.CorpseLooted)
                    {
                        ArenaPopulationInteractionRuntime questThroughCorpse
                            = FindInteractionSurface(origin, direction, questItemBehindLootedCorpse: true);
                        if (questThroughCorpse != null)
                        {
                            return HandleInteraction(questThroughCorpse, stealMode);
                        }
                    }
                    // Steal mode sends any actor, alive or dead, to InteractWithCorpse; normal
                    // mode sends it to InteractWithActor.
                    BeginInteraction(actor.FoundationState.Alive ? "ACTOR" : "CORPSE", actor.StableInstanceId);
                    return stealMode
                        ? playableController.InteractWithCorpse(actor)
                        : playableController.InteractWithActor(actor);
                }
                ArenaMapTransitionRuntimeV01 transitionTarget = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
                if (transitionTarget != null)
                {
                    return HandleTransition(transitionTarget, hit.collider, stealMode);
                }
                if (playableController.MapGenerator != null)
                {
                    int doorIndex = Array.FindIndex(
                        playableController.MapGenerator.DoorColliders,
                        value => value == hit.collider || hit.collider.transform.IsChildOf(value.transform));
                    if (doorIndex >= 0)
                    {
                        BeginInteraction("DOOR", doorIndex.ToString());
                        if (!stealMode)
                        {
                            return playableController.TryOpenDoorFromReview(doorIndex, origin);
                        }
                        // Stealing at a door attempts a lockpick. An Open outcome goes on to open
                        // the door; otherwise the result is whether the attempt was committed.
                        ArenaTheftTransactionReceiptV01 receipt = playableController
                            .TryLockpickDoorFromReview(doorIndex, origin);
                        return receipt.Outcome == ArenaTheftOutcomeKindV01.Open
                            ? playableController.TryOpenDoorFromReview(doorIndex, origin)
                            : receipt.Committed;
                    }
                    // Only when a map generator exists does an unrecognised solid collider stop
                    // this pass.
                    if (!hit.collider.isTrigger)
                    {
                        break;
                    }
                }
            }
            // When nothing was hit directly, the nearest interaction surface close to the look ray
            // is used instead.
            ArenaPopulationInteractionRuntime surfaceInteraction
                = FindInteractionSurface(origin, direction);
            if (surfaceInteraction != null)
            {
                return HandleInteraction(surfaceInteraction, stealMode);
            }
            return false;
        }

        /// <summary>
        /// Scans every active interaction runtime in the scene. A candidate must be available (and
        /// a quest item when searching behind a corpse), have an enabled active collider, lie ahead
        /// within range and within 0.65 of the ray, and be in clear sight. The nearest wins, with
        /// ties broken by lateral distance.
        /// </summary>
        private ArenaPopulationInteractionRuntime FindInteractionSurface(
            Vector3 origin,
            Vector3 direction,
            bool questItemBehindLootedCorpse = false)
        {
            return UnityEngine.Object.FindObjectsByType<ArenaPopulationInteractionRuntime>(
                    FindObjectsInactive.Exclude,
                    FindObjectsSortMode.None)
                .Where(value => value.InteractionAvailable
                    && (!questItemBehindLootedCorpse
                        || value.Kind == ArenaPopulationInteractionKind.Quest))
                .Where(HasEnabledInteractionCollider)
                .Select(value => SurfaceCandidate(origin, direction, value))
                .Where(value => value.ForwardDistance > 0f
                    && value.Delta.magnitude <= InteractionRange
                    && value.LateralDistance <= InteractionSurfaceAssistRadius
                    && HasClearLineOfSight(
                        origin,
                        value.Value,
                        value.Delta,
                        questItemBehindLootedCorpse))
                .OrderBy(value => value.Delta.magnitude)
                .ThenBy(value => value.LateralDistance)
                .Select(value => value.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Handles a palace entrance proxy that overlaps the camera, which a ray starting inside it
        /// would not report. The proxy's compass letter picks a local facing, and the look must be
        /// within about 75 degrees of it (a dot product of at least 0.25).
        /// </summary>
        private bool TryHandleContainingPalaceEntrance(
            Vector3 origin,
            Vector3 direction,
            bool stealMode)
        {
            foreach (Collider collider in Physics.OverlapSphere(
                origin,
                InteractionRadius,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide))
            {
                if (BelongsToOperator(collider))
                {
                    continue;
                }
                ArenaBuildingEntranceInteractionProxyV01 proxy
                    = collider.GetComponentInParent<ArenaBuildingEntranceInteractionProxyV01>();
                ArenaMapTransitionRuntimeV01 transition
                    = collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
                if (proxy == null || transition == null || !IsPalaceEntranceProxy(collider))
                {
                    continue;
                }
                Vector3 sourceDirection = proxy.Direction switch
                {
                    "N" => proxy.transform.TransformDirection(Vector3.forward),
                    "E" => proxy.transform.TransformDirection(Vector3.left),
                    "S" => proxy.transform.TransformDirection(Vector3.back),
                    "W" => proxy.transform.TransformDirection(Vector3.right),
                    _ => proxy.transform.TransformDirection(Vector3.zero),
                };
                if (sourceDirection == Vector3.zero || Vector3.Dot(direction, sourceDirection) < 0.25f)
                {
                    continue;
                }
                Bounds bounds = collider.bounds;
                // This is the distance along the look direction to the far side of the proxy's
                // bounds. Example: looking along +z with the bounds centre 0.1 ahead and a z
                // extent of 0.2 gives 0.3. A nearer solid hit, ignoring triggers and the player,
                // skips this proxy.
                float requiredDistance = Vector3.Dot(bounds.center - origin, direction)
                    + Mathf.Abs(direction.x) * bounds.extents.x
                    + Mathf.Abs(direction.y) * bounds.extents.y
                    + Mathf.Abs(direction.z) * bounds.extents.z;
                RaycastHit closerSolid = Physics.RaycastAll(
                        origin,
                        direction,
                        InteractionRange,
                        Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore)
                    .Where(hit => !BelongsToOperator(hit.collider))
                    .OrderBy(hit => hit.distance)
                    .FirstOrDefault();
                if (closerSolid.collider != null && closerSolid.distance + 0.001f < Mathf.Max(0f, requiredDistance))
                {
                    continue;
                }
                return HandleTransition(transition, collider, stealMode);
            }
            return false;
        }

        /// <summary>
        /// Palace proxies are recognised by a local z scale within 0.001 of 0.4.
        /// </summary>
        private static bool IsPalaceEntranceProxy(Collider collider)
        {
            ArenaBuildingEntranceInteractionProxyV01 proxy
                = collider.GetComponentInParent<ArenaBuildingEntranceInteractionProxyV01>();
            return proxy != null
                && Mathf.Abs(proxy.transform.localScale.z - 0.4f) <= 0.001f;
        }

        /// <summary>
        /// Boats are flats whose source record starts with either of the two boat image prefixes.
        /// </summary>
        private static bool IsSourceBoat(ArenaFixtureBillboardRuntime fixture)
        {
            return fixture.SourceRecordId.StartsWith("BOATSIDE.IMG#flat:", StringComparison.OrdinalIgnoreCase)
                || fixture.SourceRecordId.StartsWith("BOATQURT.IMG#flat:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Position and side keys are per map and anchor; the origin-map key is per anchor only.
        /// Example: map M and anchor A give PLAYER_BOAT_POSITION:M:A.
        /// </summary>
        private static string BoatPositionKey(string mapId, string anchorId)
        {
            return "PLAYER_BOAT_POSITION:" + mapId + ":" + anchorId;
        }

        private static string BoatSideKey(string mapId, string anchorId)
        {
            return "PLAYER_BOAT_SIDE:" + mapId + ":" + anchorId;
        }

        private static string BoatOriginMapKey(string anchorId)
        {
            return "PLAYER_BOAT_ORIGIN_MAP:" + anchorId;
        }

        /// <summary>
        /// Parses x,y,z written in invariant culture. Anything other than three parseable parts
        /// yields false and a zero vector. Example: 1.5,0.25,-3 gives (1.5, 0.25, -3).
        /// </summary>
        private static bool TryDecodeBoatPosition(string encoded, out Vector3 position)
        {
            string[] parts = encoded.Split(',');
            if (parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                position = new Vector3(x, y, z);
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Swaps a BOATQURT flat to the BOATSIDE frame-0 material. The quad grows taller by 1/22 of
        /// its height and rises by half that growth. The material check makes repeat calls do
        /// nothing, so the growth is applied once. Example: scale y 2.2 becomes 2.3, and the
        /// position rises 0.05. A missing catalog, material or renderer throws.
        /// </summary>
        private void ApplyDisembarkedBoatAppearance(ArenaFixtureBillboardRuntime fixture)
        {
            if (!fixture.SourceRecordId.StartsWith("BOATQURT.IMG#flat:", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            ArenaPresentationAssetCatalogV01 catalog = playableController.MapGenerator?.PresentationCompiler?.AssetCatalog;
            if (catalog == null)
            {
                throw new InvalidOperationException("BOAT_SIDE_PRESENTATION_CATALOG_REQUIRED");
            }
            Material material = catalog
                .ResolveMaterial("BOATSIDE.IMG#frame:0", "INDEX_0_BINARY_CUTOUT").Material
                ?? throw new InvalidOperationException("BOAT_SIDE_PRESENTATION_MATERIAL_REQUIRED");
            Renderer renderer = fixture.FixtureRenderer
                ?? throw new InvalidOperationException("BOAT_FIXTURE_RENDERER_REQUIRED");
            if (renderer.sharedMaterial == material)
            {
                return;
            }
            renderer.sharedMaterial = material;
            Vector3 scale = fixture.FacingTransform.localScale;
            float scaleAdjustment = scale.y / 22f;
            scale.y += scaleAdjustment;
            fixture.FacingTransform.localScale = scale;
            Vector3 position = fixture.transform.localPosition;
            position.y += scaleAdjustment * 0.5f;
            fixture.transform.localPosition = position;
        }

        /// <summary>
        /// Restores boats for a newly bound root from route state, applying each fixture's side
        /// look and saved position. It takes the carried boat back when this map holds it, hides
        /// boats moved away from here, and creates fixtures for saved positions whose anchors are
        /// absent. When boarded with nothing found, it spawns a fresh boat to carry.
        /// </summary>
        private void RebindBoatFixtures(Transform root)
        {
            ArenaFixtureBillboardRuntime retainedBoat = onBoat ? boardedBoat : null;
            if (!onBoat)
            {
                boardedBoat = null;
            }
            if (root == null)
            {
                return;
            }
            string mapId = playableController.MapGenerator?.LoadedPackage?.Identity.MapId ?? "";
            if (mapId.Length == 0)
            {
                return;
            }
            ArenaFixtureBillboardRuntime[] fixtures = root.GetComponentsInChildren<ArenaFixtureBillboardRuntime>(true);
            HashSet<string> boatAnchors = fixtures
                .Where(IsSourceBoat)
                .Select(value => value.StableFixtureId)
                .ToHashSet(StringComparer.Ordinal);
            string retainedAnchor = productRouteStates?.GetValueOrDefault("PLAYER_BOAT_ANCHOR") ?? "";
            string retainedMap = productRouteStates?.GetValueOrDefault("PLAYER_BOAT_MAP") ?? "";
            foreach (ArenaFixtureBillboardRuntime fixture in fixtures)
            {
                if (!IsSourceBoat(fixture))
                {
                    continue;
                }
                bool positioned = false;
                if (productRouteStates != null
                    && productRouteStates.TryGetValue(BoatSideKey(mapId, fixture.StableFixtureId), out string sideValue)
                    && string.Equals(sideValue, "TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyDisembarkedBoatAppearance(fixture);
                }
                if (productRouteStates != null
                    && productRouteStates.TryGetValue(BoatPositionKey(mapId, fixture.StableFixtureId), out string encoded)
                    && TryDecodeBoatPosition(encoded, out Vector3 position))
                {
                    fixture.transform.localPosition = position;
                    positioned = true;
                    fixture.gameObject.SetActive(true);
                }
                // The carried boat is matched by both PLAYER_BOAT_MAP and PLAYER_BOAT_ANCHOR. A
                // boat whose origin map is this one, but which has no saved position here, has
                // been taken elsewhere and is hidden.
                if (onBoat
                    && retainedBoat == null
                    && string.Equals(retainedMap, mapId, StringComparison.Ordinal)
                    && string.Equals(retainedAnchor, fixture.StableFixtureId, StringComparison.Ordinal))
                {
                    retainedBoat = fixture;
                    TakeBoatFixtureOwnership(fixture, root, mapId);
                }
                else if (productRouteStates != null
                    && productRouteStates.TryGetValue(
                        BoatOriginMapKey(fixture.StableFixtureId),
                        out string originalMapId)
                    && string.Equals(originalMapId, mapId, StringComparison.Ordinal)
                    && !positioned)
                {
                    fixture.gameObject.SetActive(false);
                }
            }
            if (productRouteStates != null)
            {
                // The prefix PLAYER_BOAT_POSITION:map: selects boats set down on this map. The
                // loop runs over a copy, and anchors already present as fixtures are skipped.
                string prefix = BoatPositionKey(mapId, "");
                foreach ((string key, string encoded) in productRouteStates
                    .Where(value => value.Key.StartsWith(prefix, StringComparison.Ordinal))
                    .ToArray())
                {
                    string anchorId = key.Substring(prefix.Length);
                    if (!boatAnchors.Contains(anchorId) && TryDecodeBoatPosition(encoded, out Vector3 position))
                    {
                        CreatePersistedBoatFixture(root, anchorId, position);
                        boatAnchors.Add(anchorId);
                    }
                }
            }
            if (!onBoat)
            {
                return;
            }
            // When boarded but the carried fixture was not found, a new one is created at the
            // player's cell and taken into ownership at once.
            if (retainedBoat == null && retainedAnchor.Length > 0)
            {
                retainedBoat = CreatePersistedBoatFixture(root, retainedAnchor, null);
                TakeBoatFixtureOwnership(retainedBoat, root, mapId);
            }
            if (retainedBoat == null)
            {
                return;
            }
            boardedBoat = retainedBoat;
            boardedBoatMapId = mapId;
            if (productRouteStates != null)
            {
                productRouteStates["PLAYER_BOAT_MAP"] = mapId;
            }
        }

        /// <summary>
        /// Builds a boat side quad from the catalog entry. Its size is the pixel width and height
        /// times the profile scale. Its position is the saved local position, or else the centre of
        /// the player's cell with its base at the entry's Y offset. The primitive's own collider is
        /// destroyed, and a thin box is added only when the entry asks for one.
        /// </summary>
        private ArenaFixtureBillboardRuntime CreatePersistedBoatFixture(
            Transform root,
            string anchorId,
            Vector3? localPosition)
        {
            ArenaMapPresentationCompilerV01 compiler = playableController.MapGenerator?.PresentationCompiler;
            if (compiler == null)
            {
                throw new InvalidOperationException("BOAT_PRESENTATION_COMPILER_REQUIRED");
            }
            ArenaPresentationAssetCatalogV01 catalog = compiler.AssetCatalog;
            if (catalog == null)
            {
                throw new InvalidOperationException("BOAT_PRESENTATION_CATALOG_REQUIRED");
            }
            if (!catalog.TryResolveFixture(
                "BOATSIDE.IMG#flat:0",
                playableController.MapGenerator?.GeneratedLevelId,
                out ArenaPresentationFixtureEntryV01 entry))
            {
                throw new InvalidOperationException("BOAT_SIDE_FIXTURE_REQUIRED");
            }
            Material material = catalog.ResolveMaterial(entry.TextureIdentity, "INDEX_0_BINARY_CUTOUT").Material
                ?? throw new InvalidOperationException("BOAT_SIDE_PRESENTATION_MATERIAL_REQUIRED");
            float unityPerUnit = compiler.RequiredProfile.UnityUnitsPerOriginalVerticalUnit;
            float width = entry.WidthPixels * unityPerUnit;
            float height = entry.HeightPixels * unityPerUnit;
            GameObject fixture = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fixture.name = anchorId;
            fixture.transform.SetParent(root, false);
            fixture.transform.localScale = new Vector3(width, height, 1f);
            if (localPosition.HasValue)
            {
                fixture.transform.localPosition = localPosition.Value;
            }
            else
            {
                Vector2Int cell = ArenaUnityCoordinateBridgeV01.UnityWorldToCell(root, operatorController.transform.position);
                float wallYWorldUnits = -entry.YOffsetArenaUnits * unityPerUnit;
                fixture.transform.localPosition = ArenaUnityCoordinateBridgeV01.CanonicalCellSubcellToUnityMapLocal(
                    cell.x,
                    cell.y,
                    0.5,
                    0.5,
                    wallYWorldUnits + height * 0.5f);
            }
            fixture.GetComponent<Renderer>().sharedMaterial = material;
            Collider sourceCollider = fixture.GetComponent<Collider>();
            if (sourceCollider != null)
            {
                UnityEngine.Object.Destroy(sourceCollider);
            }
            if (entry.SourceCollider)
            {
                fixture.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.1f);
            }
            ArenaFixtureBillboardRuntime runtime = fixture.AddComponent<ArenaFixtureBillboardRuntime>();
            runtime.StableFixtureId = anchorId;
            runtime.SourceRecordId = "BOATSIDE.IMG#flat:0";
            RefreshBoatBatch(root);
            return runtime;
        }

        /// <summary>
        /// Feeds the root's billboard batch the fixtures now under the root, or configures a batch
        /// if none exists, so the batch reflects added or removed boats.
        /// </summary>
        private static void RefreshBoatBatch(Transform root)
        {
            ArenaFixtureBillboardRuntime[] fixtures = root.GetComponentsInChildren<ArenaFixtureBillboardRuntime>(true);
            ArenaFixtureBillboardBatchRuntime batch = root.GetComponent<ArenaFixtureBillboardBatchRuntime>();
            if (batch != null)
            {
                batch.Configure(fixtures);
            }
            else
            {
                ArenaFixtureBillboardBatchRuntime.ConfigureForRoot(root);
            }
        }

        /// <summary>
        /// Carrying a boat: it gets the side look and leaves batch ownership. It is then unparented
        /// with its world position kept and deactivated, so it is no longer under the root when the
        /// batch refreshes.
        /// </summary>
        private void TakeBoatFixtureOwnership(ArenaFixtureBillboardRuntime fixture, Transform root, string mapId)
        {
            ApplyDisembarkedBoatAppearance(fixture);
            fixture.BatchOwned = false;
            fixture.enabled = true;
            fixture.transform.SetParent(null, true);
            fixture.gameObject.SetActive(false);
            boardedBoat = fixture;
            boardedBoatMapId = mapId;
            RefreshBoatBatch(root);
        }

        /// <summary>
        /// Picks the nearest active boat within range, inside a 60-degree cone of the look (a dot
        /// product of at least 0.5). No solid, non-player collider other than the boat's children
        /// may lie more than 0.1 nearer than it. Boarding also needs a root, a map id and wet
        /// traversal on the map.
        /// </summary>
        private bool TryBoardBoat(Vector3 origin, Vector3 direction)
        {
            Transform root = playableController.MapGenerator?.GeneratedRoot;
            string mapId = playableController.MapGenerator?.LoadedPackage?.Identity.MapId ?? "";
            if (root == null || mapId.Length == 0 || CurrentMapWetTraversal == null)
            {
                return false;
            }
            ArenaFixtureBillboardRuntime target = null;
            float bestDistance = float.MaxValue;
            foreach (ArenaFixtureBillboardRuntime fixture in root.GetComponentsInChildren<ArenaFixtureBillboardRuntime>(true))
            {
                if (!fixture.gameObject.activeInHierarchy || !IsSourceBoat(fixture))
                {
                    continue;
                }
                Vector3 delta = fixture.transform.position - origin;
                float distance = delta.magnitude;
                if (distance < 0.001f || distance > InteractionRange || distance >= bestDistance
                    || Vector3.Dot(delta / distance, direction) < 0.5f
                    || Physics.RaycastAll(origin, delta / distance, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide)
                        .Any(hit => hit.distance < distance - 0.1f
                            && !hit.collider.isTrigger
                            && !BelongsToOperator(hit.collider)
                            && !hit.collider.transform.IsChildOf(fixture.transform)))
                {
                    continue;
                }
                target = fixture;
                bestDistance = distance;
            }
            if (target == null)
            {
                return false;
            }
            onBoat = true;
            if (productRouteStates != null)
            {
                // The origin map is recorded only on first boarding, so a boat moved several times
                // still knows where it began. Its saved position and side flag for this map are
                // cleared because it now travels with the player.
                if (!productRouteStates.ContainsKey(BoatOriginMapKey(target.StableFixtureId)))
                {
                    productRouteStates[BoatOriginMapKey(target.StableFixtureId)] = mapId;
                }
                productRouteStates.Remove(BoatPositionKey(mapId, target.StableFixtureId));
                productRouteStates.Remove(BoatSideKey(mapId, target.StableFixtureId));
                productRouteStates["PLAYER_ON_BOAT"] = "TRUE";
                productRouteStates["PLAYER_BOAT_MAP"] = mapId;
                productRouteStates["PLAYER_BOAT_ANCHOR"] = target.StableFixtureId;
            }
            TakeBoatFixtureOwnership(target, root, mapId);
            BeginInteraction("BOAT", target.StableFixtureId);
            return true;
        }

        /// <summary>
        /// Sets the carried boat down. It is reparented to the current root and moved to the centre
        /// of the player's cell at its own height. It is flagged as side-on, its local position is
        /// saved as round-trip text under the map it was carried on, and it is reactivated.
        /// </summary>
        private void ExitBoat()
        {
            if (boardedBoat == null)
            {
                return;
            }
            if (boardedBoat != null)
            {
                ApplyDisembarkedBoatAppearance(boardedBoat);
            }
            onBoat = false;
            productRouteStates?.Remove("PLAYER_ON_BOAT");
            productRouteStates?.Remove("PLAYER_BOAT_MAP");
            productRouteStates?.Remove("PLAYER_BOAT_ANCHOR");
            if (boardedBoat != null)
            {
                Vector3 exitPosition;
                Transform root = playableController.MapGenerator?.GeneratedRoot;
                if (root != null)
                {
                    boardedBoat.transform.SetParent(root, true);
                    Vector2Int playerCell = ArenaUnityCoordinateBridgeV01.UnityWorldToCell(
                        root,
                        operatorController.transform.position);
                    float boatY = root.InverseTransformPoint(boardedBoat.transform.position).y;
                    exitPosition = ArenaUnityCoordinateBridgeV01.CanonicalCellSubcellToUnityWorld(
                        root,
                        playerCell.x,
                        playerCell.y,
                        0.5,
                        0.5,
                        boatY);
                }
                else
                {
                    exitPosition = operatorController.transform.position;
                    exitPosition.y = boardedBoat.transform.position.y;
                }
                boardedBoat.transform.position = exitPosition;
                if (productRouteStates != null)
                {
                    productRouteStates[BoatSideKey(boardedBoatMapId, boardedBoat.StableFixtureId)] = "TRUE";
                    Vector3 position = boardedBoat.transform.localPosition;
                    productRouteStates[BoatPositionKey(boardedBoatMapId, boardedBoat.StableFixtureId)]
                        = string.Join(
                            ",",
                            position.x.ToString("R", CultureInfo.InvariantCulture),
                            position.y.ToString("R", CultureInfo.InvariantCulture),
                            position.z.ToString("R", CultureInfo.InvariantCulture));
                }
                boardedBoat.gameObject.SetActive(true);
                if (root != null)
                {
                    RefreshBoatBatch(root);
                }
            }
            boardedBoat = null;
            boardedBoatMapId = "";
        }

        private bool HandleTransition(
            ArenaMapTransitionRuntimeV01 transition,
            Collider hitCollider,
            bool stealMode)
        {
            // A building entrance proxy selects the approach first. Stealing into a lockpickable
            // building needs a committed lockpick, which then arms a one-shot authorization for
            // the activation. If activation fails, the authorization is cleared.
            ArenaBuildingEntranceInteractionProxyV01 entranceProxy
                = hitCollider.GetComponentInParent<ArenaBuildingEntranceInteractionProxyV01>();
            if (entranceProxy != null)
            {
                transition.SelectInteractionApproach(entranceProxy);
            }
            BeginInteraction("TRANSITION", transition.TransitionId);
            if (stealMode
                && transition.BuildingAccess is ArenaBuildingAccessBindingV01 access
                && ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                    access,
                    playableController.CanonicalWorldMinutes))
            {
                ArenaTheftTransactionReceiptV01 receipt
                    = playableController.TryLockpickBuildingTransition(transition);
                if (!receipt.Committed)
                {
                    return false;
                }
                transition.ArmOneShotBuildingLockpickAuthorization(
                    playableController.CanonicalWorldMinutes);
                bool activated = transition.TryActivateFromInteraction(characterController);
                if (!activated)
                {
                    transition.ClearOneShotBuildingLockpickAuthorization();
                }
                return activated;
            }
            return transition.TryActivateFromInteraction(characterController);
        }

        private bool HandleInteraction(
            ArenaPopulationInteractionRuntime interaction,
            bool stealMode)
        {
            BeginInteraction(interaction.Kind.ToString().ToUpperInvariant(), interaction.StableInstanceId);
            return stealMode
                ? playableController.HandleStealInteraction(interaction)
                : playableController.HandleInteraction(interaction);
        }

        private void BeginInteraction(string kind, string id)
        {
            // Checked arithmetic makes the counter throw on overflow instead of wrapping; a null
            // id is stored as empty.
            checked { interactionTransaction += 1L; }
            LastInteractionTargetKind = kind;
            LastInteractionTargetId = id ?? "";
        }

        private bool BelongsToOperator(Collider collider)
        {
            return collider.transform == operatorController.transform
                || collider.transform.IsChildOf(operatorController.transform);
        }

        private static bool HasEnabledInteractionCollider(ArenaPopulationInteractionRuntime interaction)
        {
            return interaction.GetComponentsInChildren<Collider>(false)
                .Any(value => value.enabled && value.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Casts from the camera toward the candidate point, 0.01 past it. The first non-player hit
        /// that is the target, its child or its parent means clear sight, and a non-trigger blocker
        /// means no sight. Triggers are passed, and so are looted corpses when asked. No hits
        /// counts as clear.
        /// </summary>
        private bool HasClearLineOfSight(
            Vector3 origin,
            ArenaPopulationInteractionRuntime target,
            Vector3 delta,
            bool ignoreLootedRemains)
        {
            float distance = delta.magnitude;
            foreach (RaycastHit hit in Physics.RaycastAll(
                origin,
                delta / distance,
                distance + 0.01f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Collide).OrderBy(value => value.distance))
            {
                if (BelongsToOperator(hit.collider))
                {
                    continue;
                }
                Transform targetTransform = target.transform;
                if (hit.collider.transform == targetTransform
                    || hit.collider.transform.IsChildOf(targetTransform)
                    || targetTransform.IsChildOf(hit.collider.transform))
                {
                    return true;
                }
                if (ignoreLootedRemains)
                {
                    ArenaPopulationActorRuntime corpse = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
                    if (corpse != null && !corpse.FoundationState.Alive && corpse.FoundationState.CorpseLooted)
                    {
                        continue;
                    }
                }
                if (!hit.collider.isTrigger)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scores a candidate from its first enabled, active collider, or from its transform when
        /// it has none. Example: looking along +z from the origin at a collider centred at (0.5, 0,
        /// 1), whose nearest point to (0, 0, 1) is (0.4, 0, 1), gives forward 1, lateral 0.4 and a
        /// delta length of about 1.08, which passes both limits.
        /// </summary>
        private static InteractionSurfaceCandidate SurfaceCandidate(
            Vector3 origin,
            Vector3 direction,
            ArenaPopulationInteractionRuntime interaction)
        {
            Collider collider = interaction.GetComponentsInChildren<Collider>(false)
                .FirstOrDefault(value => value.enabled && value.gameObject.activeInHierarchy);
            Vector3 center = collider == null ? interaction.transform.position : collider.bounds.center;
            float forward = Vector3.Dot(center - origin, direction);
            Vector3 projected = origin + direction * Mathf.Clamp(forward, 0f, InteractionRange);
            Vector3 closest = collider == null ? center : collider.ClosestPoint(projected);
            return new InteractionSurfaceCandidate(
                interaction,
                closest - origin,
                Vector3.Distance(closest, projected),
                forward);
        }
    }
}
