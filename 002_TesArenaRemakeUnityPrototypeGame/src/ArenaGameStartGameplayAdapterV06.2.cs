/*
 * Moves a first-person player capsule each frame and routes look-based inspection and interaction.
 * Move reconciles map changes, levitation and water containment, switches the CharacterController
 * between its captured dry shape and a water profile, and picks one vertical mode: wet settle or
 * climb-out, levitation, dry chasm climb, or gravity and jump. It then moves the controller, lets
 * map transitions react to forward side collisions, and advances fatigue from the real
 * displacement. TryInspect and TryInteract cast from the view camera in distance order and skip
 * the player's own colliders; TryInteract ends with a proximity search. The playable controller's
 * State.Player.Wet and Fatigue, and the camera's local position, are shared by the wet, levitation
 * and dry paths.
 */
using System;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using ArenaCitizenRuntimeV01 = TesArenaRemake.UnityPrototype.DevRoom.MapImport.ArenaCitizenRuntimeV01;
using ArenaStartingDungeonPlayableController = TesArenaRemake.UnityPrototype.DevRoom.MapImport.ArenaStartingDungeonPlayableController;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>GameStart-only movement/camera, full-surface interaction authority, and recurring fatigue.</summary>
public sealed class ArenaGameStartGameplayAdapterV06
{
    /// <summary>
    /// The operator supplies the transform that is moved and the view camera; the playable
    /// controller owns game state, including the player's Wet and Fatigue values, doors and the map
    /// generator.
    /// </summary>
    private readonly DevRoomOperatorController operatorController;
    private readonly ArenaStartingDungeonPlayableController playableController;
    private readonly CharacterController characterController;
    /// <summary>
    /// Passed to the fatigue runtime on every Move; the constructor sets 12 when classId is 7 and
    /// 30 otherwise.
    /// </summary>
    private readonly int runExtraDeductions;
    private readonly int raceId;
    private readonly byte fullClassCode;
    /// <summary>
    /// Together with the other dry fields, a snapshot of the controller and camera shape.
    /// RestoreDryBodyProperties writes all of them back, so shape changes made elsewhere after
    /// construction are overwritten whenever the dry body is restored.
    /// </summary>
    private readonly float dryControllerHeight;
    private readonly float dryControllerRadius;
    private readonly Vector3 dryControllerCenter;
    private readonly float dryControllerStepOffset;
    private readonly float dryControllerSkinWidth;
    private readonly Vector3 dryCameraLocalPosition;
    /// <summary>
    /// Used only by ordinary dry motion. Every other mode zeroes it, so a switch back to ordinary
    /// motion starts without a stale fall speed.
    /// </summary>
    private float verticalVelocity;
    private Transform? observedMapRoot;
    /// <summary>
    /// Passed by ref to ArenaRunFatigueRuntimeV02.Advance on every Move, so whatever that method
    /// carries over stays between frames.
    /// </summary>
    private double fatigueRemainder;
    private long interactionTransaction;
    /// <summary>
    /// Wet flow: wetBodyApplied is set by ApplyWetBodyState, climbingOut while the eye rises toward
    /// an exit, dryExitReady once it arrives, and CommitDryExit ends the flow when the player
    /// leaves the water.
    /// </summary>
    private bool wetBodyApplied;
    private bool climbingOut;
    private bool dryExitReady;
    private float dryExitTargetFeetY;
    private float dryExitTargetEyeLocalY;
    private Vector3 dryExitDirection;
    /// <summary>
    /// Time.unscaledTime when the wet body was applied; water frame animation counts from here, and
    /// it goes back to 0 whenever the dry body returns.
    /// </summary>
    private float wetPresentationStartedAt;
    /// <summary>
    /// Dry chasm flow: gather time while pressing into the wall, then dryChasmClimbing while rising
    /// to the target feet height, then dryChasmExitReady while pushing over the edge.
    /// </summary>
    private float dryChasmClimbGatheredSeconds;
    /// <summary>
    /// Horizontal distance the controller really covered in the previous Move. A value under 0.0002
    /// while grounded counts as wall contact for the chasm climb.
    /// </summary>
    private float previousPlanarDistance;
    private bool dryChasmClimbing;
    private bool dryChasmExitReady;
    private float dryChasmTargetFeetY;
    private Vector3 dryChasmExitDirection;
    private ArenaOriginalLevitationTraversalStateV01 levitationState;
    /// <summary>
    /// Time not yet spent in fixed levitation steps of LevitationPresentationUpdateSeconds; it is
    /// cleared whenever levitation is switched.
    /// </summary>
    private float levitationUpdateAccumulator;
    private bool levitationActive;

    public long InteractionTransactionCount => interactionTransaction;
    public string LastInteractionTargetKind { get; private set; } = "NONE";
    public string LastInteractionTargetId { get; private set; } = "";
    public byte LastEncumbranceModifierEncoded { get; private set; }
    public string LastInspectionMessage { get; private set; } = "";
    /// <summary>
    /// Holds 30 until the first Move stores the rate of the resolved movement step.
    /// </summary>
    public int LastSourceMovementRate { get; private set; } = 30;
    public bool WetBodyApplied => wetBodyApplied;
    public bool ClimbingOut => climbingOut;
    public bool DryExitReady => dryExitReady;
    public bool DryChasmClimbing => dryChasmClimbing;
    public bool DryChasmExitReady => dryChasmExitReady;

    /// <summary>
    /// Reads 0 when no camera exists, so the wet eye-height checks then compare against 0.
    /// </summary>
    public float CurrentEyeLocalY => operatorController.ViewCamera?.transform.localPosition.y ?? 0.0f;

    public int RaceId => raceId;
    public byte FullClassCode => fullClassCode;
    public bool EnhancedClimbCapability => ArenaOriginalClimbCapabilityV01
        .HasEnhancedCapability(fullClassCode, raceId);
    public int SourceClimbAllowanceArenaUnits => ArenaOriginalClimbCapabilityV01
        .VerticalAllowanceArenaUnits(fullClassCode, raceId);
    /// <summary>
    /// Scales the base climb speed by the allowance over 6: an allowance of 6 gives 50/64 = 0.78125
    /// units per second, and 12 gives 1.5625.
    /// </summary>
    public float SourceClimbSpeedUnityUnitsPerSecond =>
        SourceDryChasmClimbSpeed * (SourceClimbAllowanceArenaUnits / 6.0f);

    public bool LevitationActive => levitationActive;
    public ArenaOriginalLevitationTraversalStateV01 LevitationState => levitationState;

    /// <summary>True only while the wet body has settled at the water eye height.</summary>
    public bool WetPresentationActive
    {
        get
        {
            // During a climb-out or a ready exit the eye sits above the water height, so those
            // phases never count as settled.
            if (!wetBodyApplied || climbingOut || dryExitReady)
            {
                return false;
            }
            ArenaWetChasmTraversalRuntime? wet = CurrentMapWetTraversal;
            if (wet == null)
            {
                return false;
            }
            // The eye only sinks toward the wet height, so being at or below it within 0.001 means
            // settled.
            return CurrentEyeLocalY <= wet.RequiredProfileForProduct.WetPlayerEyeLocalY + 0.001f;
        }
    }

    /// <summary>
    /// With the default -1 ids, fullClassCode is 0 and runExtraDeductions is 30. Throws when either
    /// controller is null or the operator has no CharacterController.
    /// </summary>
    public ArenaGameStartGameplayAdapterV06(DevRoomOperatorController operatorController,
        ArenaStartingDungeonPlayableController playableController, int classId = -1, int raceId = -1)
    {
        this.operatorController = operatorController ?? throw new ArgumentNullException(nameof(operatorController));
        this.playableController = playableController ?? throw new ArgumentNullException(nameof(playableController));
        characterController = operatorController.GetComponent<CharacterController>()
            ?? throw new InvalidOperationException("GameStart movement requires the accepted player CharacterController.");
        this.raceId = raceId;
        // Only classId 9 gives 201; every other id gives 0, which the climb capability members
        // read together with raceId.
        fullClassCode = classId == 9 ? (byte)201 : (byte)0;
        dryControllerHeight = characterController.height;
        dryControllerRadius = characterController.radius;
        dryControllerCenter = characterController.center;
        dryControllerStepOffset = characterController.stepOffset;
        dryControllerSkinWidth = characterController.skinWidth;
        // Falls back to zero when there is no camera; this value is the dry eye height that
        // levitation offsets and every restore goes back to.
        dryCameraLocalPosition = operatorController.ViewCamera?.transform.localPosition ?? Vector3.zero;
        // The dry step offset is taken again after this clamp, so restoring the dry body keeps the
        // clamped step. The clamp keeps the step below half the capsule height: a height of 2
        // gives 0.25, and a height of 0.4 gives 0.196.
        characterController.stepOffset = Mathf.Min(0.25f, characterController.height * 0.49f);
        dryControllerStepOffset = characterController.stepOffset;
        runExtraDeductions = classId == 7 ? 12 : 30;
        // Brings levitation in line with the playable controller at once, which also sets the
        // camera height for the current mode.
        SetLevitationActive(playableController.LevitationActive);
    }

    public bool LastJumpAccepted { get; private set; }

    /// <summary>
    /// Resolved again on each access, so a replaced or deactivated map is noticed without any
    /// caching.
    /// </summary>
    public ArenaWetChasmTraversalRuntime? CurrentMapWetTraversal =>
        ResolveCurrentMapWetTraversal(playableController);

    /// <summary>The wet-chasm product is current-map state, not a save-stream mechanism.</summary>
    public static ArenaWetChasmTraversalRuntime? ResolveCurrentMapWetTraversal(
        ArenaStartingDungeonPlayableController playable)
    {
        if (playable == null)
        {
            throw new ArgumentNullException(nameof(playable));
        }
        // Returns null when there is no generator, when its root is missing or inactive in the
        // hierarchy, or when the root has no active and enabled wet runtime.
        Transform? generated = playable.MapGenerator?.GeneratedRoot;
        if (generated == null || !generated.gameObject.activeInHierarchy)
        {
            return null;
        }
        ArenaWetChasmTraversalRuntime? runtime = generated
            .GetComponent<ArenaWetChasmTraversalRuntime>();
        return runtime != null && runtime.isActiveAndEnabled ? runtime : null;
    }

    /// <summary>Presentation and UI code share the adapter's current-map ownership rule.</summary>
    public static bool IsCurrentMapWetAt(ArenaStartingDungeonPlayableController playable, Vector3 worldPosition)
    {
        ArenaWetChasmTraversalRuntime? runtime = ResolveCurrentMapWetTraversal(playable);
        return runtime != null && runtime.IsWetAt(worldPosition);
    }

    public const float Gravity = -20f;
    public const float JumpVelocity = 3.2f;
    public const float InteractionRange = 1.75f;
    public const float InteractionRadius = 0.18f;
    public const float InteractionSurfaceAssistRadius = 0.65f;

    /// <summary>Number of water frames cycled since this water body was presented.</summary>
    public const int SourceWaterPresentationFrameCount = 5;

    public const float SourceDryChasmClimbGatherSeconds = 40f / 800f;
    public const float SourceDryChasmClimbSpeed = 50f / 64f;
    public const float SourceDryChasmExitPushSpeed = 2f;
    public const float LevitationPresentationUpdateSeconds = 0.0625f;

    /// <summary>
    /// Negative elapsed time counts as 0. Example: elapsed 0.7 with duration 0.2 gives floor 3.5 =
    /// 3, so frame 3; elapsed 1.1 gives 5 % 5 = 0, so the cycle wraps. A zero or negative duration
    /// throws.
    /// </summary>
    public static int SourceWaterPresentationFrameAt(float elapsedSeconds, float frameDuration)
    {
        if (frameDuration <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(frameDuration));
        }
        return Mathf.FloorToInt(Mathf.Max(0f, elapsedSeconds) / frameDuration)
            % SourceWaterPresentationFrameCount;
    }

    /// <summary>
    /// Returns frame 0 unless the body has settled. Elapsed time counts from
    /// wetPresentationStartedAt, which holds Time.unscaledTime, so callers must pass unscaled time
    /// as well.
    /// </summary>
    public int WetPresentationFrameAt(float unscaledTime)
    {
        if (!WetPresentationActive)
        {
            return 0;
        }
        ArenaWetChasmTraversalRuntime? wet = CurrentMapWetTraversal;
        if (wet == null)
        {
            return 0;
        }
        return SourceWaterPresentationFrameAt(unscaledTime - wetPresentationStartedAt,
            wet.RequiredProfileForProduct.WaterFrameDuration);
    }

    public void ResetForSessionBoundary()
    {
        // Must run before any wet flag is cleared, because RestoreDryBodyState does nothing unless
        // wetBodyApplied is still set.
        RestoreDryBodyState();
        var state = playableController.State;
        if (state != null)
        {
            state.Player.Wet = false;
        }
        // With the observed root cleared, the next Move treats whatever map is present as new and
        // resets traversal state again.
        observedMapRoot = null;
        verticalVelocity = 0f;
        climbingOut = false;
        dryExitReady = false;
        dryExitTargetFeetY = 0f;
        dryExitTargetEyeLocalY = 0f;
        dryExitDirection = Vector3.zero;
        wetPresentationStartedAt = 0f;
        ResetDryChasmClimb();
        // Turning levitation off also puts the camera back at the dry eye height, since the body
        // is dry by this point.
        SetLevitationActive(false);
        previousPlanarDistance = 0f;
    }

    public ArenaPlayerMovementStepV02 Move(float strafe, float forward, bool run,
        float deltaSeconds, bool jumpPressed = false, int selectedSpeedTier = 8,
        bool maximumSpeedOverride = false)
    {
        // Suppression clears the input only; gravity, water exits, transitions and fatigue still
        // run, so a falling or climbing player keeps resolving.
        if (playableController.PlayerActionsSuppressed)
        {
            strafe = 0;
            forward = 0;
            run = false;
            jumpPressed = false;
        }
        Transform? generated = playableController.MapGenerator?.GeneratedRoot;
        // Any change of generated root, including to or from null, drops the wet shape, levitation
        // and every climb phase. The first Move after construction also lands here when a root
        // exists.
        if (generated != observedMapRoot)
        {
            RestoreDryBodyState();
            SetLevitationActive(false);
            observedMapRoot = generated;
            verticalVelocity = 0f;
            climbingOut = false;
            dryExitReady = false;
            ResetDryChasmClimb();
            previousPlanarDistance = 0f;
        }

        // Levitation follows the playable controller every frame; SetLevitationActive runs only on
        // a change, so its state and accumulator are not reset each frame.
        bool currentLevitation = playableController.LevitationActive;
        if (currentLevitation != levitationActive)
        {
            SetLevitationActive(currentLevitation);
        }
        // Levitation and the wet body exclude each other; a wet shape still applied is dropped
        // before containment is tested.
        if (levitationActive && wetBodyApplied)
        {
            RestoreDryBodyState();
            climbingOut = false;
            dryExitReady = false;
        }
        ArenaWetChasmTraversalRuntime? wet = CurrentMapWetTraversal;
        bool contained = !levitationActive && wet != null
            && wet.IsWetAt(operatorController.transform.position);
        bool persistedWet = playableController.State.Player.Wet;
        // Leaving the water after the eye reached the exit height commits the exit and lifts the
        // feet to the target; leaving at any earlier point only restores the dry shape in place.
        if (!contained && dryExitReady)
        {
            CommitDryExit();
            dryExitReady = false;
        }
        else if (!contained && wetBodyApplied)
        {
            RestoreDryBodyState();
            climbingOut = false;
            dryExitReady = false;
        }
        // Stays wet during a climb-out or a ready exit even when the position tests dry, so those
        // phases finish before the dry body returns.
        bool wetState = contained || climbingOut || dryExitReady;
        if (wetState && wet != null && !wetBodyApplied)
        {
            ApplyWetBodyState(wet, persistedWet);
        }
        playableController.State.Player.Wet = wetState;

        // Computed every frame from current strength and carried weight, then passed to the
        // movement resolver and exposed for display.
        LastEncumbranceModifierEncoded = ArenaSourceMovementAuthorityV03.EncumbranceModifier(
            playableController.CurrentStrengthEncoded,
            playableController.CurrentCarriedWeightSourceUnits);
        ArenaPlayerMovementStepV02 movement = ArenaPlayerMovementRuntimeV02.Resolve(
            new ArenaPlayerMovementIntentV02(strafe, forward, run, wetState, selectedSpeedTier,
                maximumSpeedOverride, raceId), playableController.State.Player.Fatigue,
            playableController.CurrentSpeedEncoded, LastEncumbranceModifierEncoded);
        LastSourceMovementRate = movement.SourceMovementRate;

        // The vertical part is removed without renormalizing, so the horizontal length from the
        // resolver is kept.
        Vector3 planar = operatorController.transform.right * movement.LocalX + operatorController.transform.forward * movement.LocalZ;
        planar.y = 0.0f;
        LastJumpAccepted = false;
        Vector3 motion;
        if (wetState && wet != null)
        {
            verticalVelocity = 0f;
            // Maximum eye change this frame; for example, a climb speed of 2 with a 0.016 s frame
            // allows 0.032.
            float climbStep = wet.ClimbSpeed * Math.Max(0f, deltaSeconds);
            // A climb-out starts only once the eye has settled at the wet height and the runtime
            // finds a dry exit in the direction of the current planar intent.
            if (!climbingOut && !dryExitReady
                && Mathf.Abs(CurrentEyeLocalY - wet.RequiredProfileForProduct.WetPlayerEyeLocalY) < 0.001f
                && wet.TryGetDryExit(operatorController.transform.position, planar,
                    out Vector3 exitDirection, out float exitFeetY))
            {
                climbingOut = true;
                dryExitDirection = exitDirection;
                dryExitTargetFeetY = exitFeetY;
                // The eye local height that places the camera at the exit feet height plus the dry
                // eye offset, measured from the current feet height on the water surface. Example:
                // exit feet 1.0, dry eye 0.8 and feet 0.2 give 1.6.
                dryExitTargetEyeLocalY = exitFeetY + dryCameraLocalPosition.y
                    - operatorController.transform.position.y;
            }
            if (climbingOut)
            {
                // No horizontal motion during the climb; only the eye and capsule rise.
                planar = Vector3.zero;
                SetWetEyeLocalY(Mathf.MoveTowards(CurrentEyeLocalY,
                    dryExitTargetEyeLocalY, climbStep));
                if (Mathf.Abs(CurrentEyeLocalY - dryExitTargetEyeLocalY) < 0.000001f)
                {
                    climbingOut = false;
                    dryExitReady = true;
                }
            }
            else if (dryExitReady)
            {
                // Moving more than 60 degrees away from the exit direction (dot below 0.5) cancels
                // the ready exit and the eye starts sinking again; standing still keeps it ready.
                if (planar.sqrMagnitude > 0.0001f
                    && Vector3.Dot(planar.normalized, dryExitDirection) < 0.5f)
                {
                    dryExitReady = false;
                    SetWetEyeLocalY(Mathf.MoveTowards(CurrentEyeLocalY,
                        wet.RequiredProfileForProduct.WetPlayerEyeLocalY, climbStep));
                }
            }
            else
            {
                SetWetEyeLocalY(Mathf.MoveTowards(CurrentEyeLocalY,
                    wet.RequiredProfileForProduct.WetPlayerEyeLocalY, climbStep));
            }
            // No gravity in water: feet stay on the surface and only the planar motion is applied.
            motion = planar * movement.Speed * Math.Max(0f, deltaSeconds);
        }
        else if (levitationActive)
        {
            // Levitation adds no vertical motion to the controller; height shows only as a camera
            // offset set by AdvanceLevitation.
            verticalVelocity = 0f;
            ResetDryChasmClimb();
            AdvanceLevitation(deltaSeconds);
            motion = planar * movement.Speed * Math.Max(0f, deltaSeconds);
        }
        else if (wet != null
            && TryResolveDryChasmClimbMotion(wet, planar, forward, deltaSeconds, out motion))
        {
            verticalVelocity = 0f;
        }
        else
        {
            motion = ResolveOrdinaryDryMotion(planar, movement, jumpPressed, deltaSeconds);
        }
        // A snap onto a raised surface of at most 0.25 already moved the feet up, so a downward
        // motion this frame is dropped to keep gravity from pulling the player back off the step.
        if (!wetState && !levitationActive && wet != null
            && CommitSourceRaisedSupportStep(wet, new Vector3(motion.x, 0f, motion.z))
            && motion.y < 0f)
        {
            motion.y = 0f;
            verticalVelocity = 0f;
        }
        // Taken after any raised-step snap, so the snap is not counted as displacement for fatigue
        // or wall contact.
        Vector3 before = operatorController.transform.position;
        CollisionFlags collisionFlags = characterController.Move(motion);
        ArenaMapTransitionRuntimeV01[] transitions =
            playableController.MapGenerator?.TransitionRuntimes
            ?? Array.Empty<ArenaMapTransitionRuntimeV01>();
        // Each transition refreshes its rearm against the controller's new pose before any
        // forward-collision activation is tried.
        foreach (ArenaMapTransitionRuntimeV01 transition in transitions)
        {
            transition.RefreshForwardCollisionRearm(characterController);
        }
        // Only forward input that hits something sideways can activate a transition, and the first
        // one that accepts stops the loop. The facing direction is passed, not the motion that was
        // actually applied.
        if (forward > 0f && (collisionFlags & CollisionFlags.Sides) != 0)
        {
            Vector3 attemptedPlanarMotion = operatorController.transform.forward;
            foreach (ArenaMapTransitionRuntimeV01 transition in transitions)
            {
                if (transition.TryActivateFromForwardCollision(
                    characterController, attemptedPlanarMotion, forward))
                {
                    break;
                }
            }
        }
        Vector3 effectiveDisplacement = operatorController.transform.position - before;
        previousPlanarDistance = new Vector2(
            effectiveDisplacement.x, effectiveDisplacement.z).magnitude;
        // A squared limit of 1e-7 means about 0.000316 units of horizontal travel; below that the
        // player counts as not moving.
        bool horizontalDisplacement = new Vector2(
            effectiveDisplacement.x, effectiveDisplacement.z).sqrMagnitude > 0.000000100f;
        // Running drains fatigue only with real horizontal travel, so running into a wall does not
        // count as running.
        playableController.State.Player.Fatigue = ArenaRunFatigueRuntimeV02.Advance(
            playableController.State.Player.Fatigue, playableController.State.Player.MaximumFatigue,
            movement.Running && horizontalDisplacement, horizontalDisplacement,
            deltaSeconds, ref fatigueRemainder, runExtraDeductions);
        // Runs after fatigue is written so the canonical vitals see this frame's value.
        playableController.SynchronizeCanonicalVitals();
        return movement;
    }

    /// <summary>
    /// Rebuilds the traversal state and clears the accumulator on every call, even when the value
    /// does not change, as the constructor's call shows.
    /// </summary>
    private void SetLevitationActive(bool active)
    {
        levitationActive = active;
        levitationState = ArenaOriginalLevitationTraversalV01.Reconstruct(active);
        levitationUpdateAccumulator = 0.0f;
        if (active)
        {
            // Turning levitation on clears every wet and climb phase and the persisted Wet flag,
            // then lifts the camera to the levitation eye height.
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
            Camera? camera = operatorController.ViewCamera;
            if (camera != null)
            {
                camera.transform.localPosition = dryCameraLocalPosition;
            }
        }
    }

    private void AdvanceLevitation(float deltaSeconds)
    {
        levitationUpdateAccumulator += Math.Max(0f, deltaSeconds);
        // Fixed steps: a 0.15 s frame runs two steps (0.125) and keeps 0.025. The 1e-7 tolerance
        // lets sums that land on exactly 0.0625 step despite float rounding.
        while (levitationUpdateAccumulator + 0.0000001f >= LevitationPresentationUpdateSeconds)
        {
            levitationUpdateAccumulator -= LevitationPresentationUpdateSeconds;
            levitationState = ArenaOriginalLevitationTraversalV01.Advance(levitationState, true);
        }
        ApplyLevitationEyeHeight();
    }

    private void ApplyLevitationEyeHeight()
    {
        Camera? camera = operatorController.ViewCamera;
        if (camera == null)
        {
            return;
        }
        // 128 vertical units make one Unity unit, with 60 as the zero point: 60 gives 0, 92 gives
        // 0.25 and 188 gives 1.0 above the dry eye.
        float levitationEyeOffset = (levitationState.VerticalArenaUnits - 60) / 128.0f;
        camera.transform.localPosition = dryCameraLocalPosition
            + Vector3.up * levitationEyeOffset;
    }

    private Vector3 ResolveOrdinaryDryMotion(Vector3 planar,
        ArenaPlayerMovementStepV02 movement, bool jumpPressed, float deltaSeconds)
    {
        // A grounded, falling player gets a small constant downward push instead of piling up fall
        // speed, so the next Move still presses into the ground and isGrounded stays set.
        if (characterController.isGrounded && verticalVelocity < 0.0f)
        {
            verticalVelocity = -2.0f;
        }
        // A jump needs ground contact and fatigue above 0. With 3.2 up and -20 gravity the rise
        // lasts 0.16 s and peaks 3.2²/40 = 0.256 units up.
        if (jumpPressed && characterController.isGrounded && playableController.State.Player.Fatigue > 0)
        {
            verticalVelocity = JumpVelocity;
            LastJumpAccepted = true;
        }
        verticalVelocity += Gravity * Math.Max(0f, deltaSeconds);
        return (planar * movement.Speed + Vector3.up * verticalVelocity)
            * Math.Max(0f, deltaSeconds);
    }

    private bool TryResolveDryChasmClimbMotion(
        ArenaWetChasmTraversalRuntime runtime, Vector3 planar, float forward,
        float deltaSeconds, out Vector3 motion)
    {
        motion = Vector3.zero;
        bool deliberateForward = forward > 0.0f && planar.sqrMagnitude > 0.0001f;
        // Always true before a climb starts; once it has started, forward input must stay within
        // 60 degrees of the edge direction or every phase resets and ordinary motion takes over.
        bool directionMatches = ((!dryChasmClimbing && !dryChasmExitReady)
            || (deliberateForward && Vector3.Dot(planar.normalized, dryChasmExitDirection) >= 0.5f));
        if ((dryChasmClimbing || dryChasmExitReady) && (!deliberateForward || !directionMatches))
        {
            ResetDryChasmClimb();
            return false;
        }
        // The position must still test as a dry chasm; once the push carries the player over the
        // edge this fails and the climb resets.
        if (!runtime.IsDryChasmAt(operatorController.transform.position))
        {
            ResetDryChasmClimb();
            return false;
        }
        if (!dryChasmClimbing && !dryChasmExitReady)
        {
            // Pressing into the wall means grounded and barely moved in the previous frame; the
            // runtime must also return an edge for the intended direction.
            bool wallContact = characterController.isGrounded
                && previousPlanarDistance < 0.0002f;
            if (!deliberateForward || !wallContact
                || !runtime.TryGetChasmExit(operatorController.transform.position, planar,
                    out Vector3 edgeDirection, out float edgeFeetY))
            {
                dryChasmClimbGatheredSeconds = 0f;
                return false;
            }
            dryChasmExitDirection = edgeDirection;
            dryChasmTargetFeetY = edgeFeetY;
            dryChasmClimbGatheredSeconds += Math.Max(0f, deltaSeconds);
            // The wall must be pressed for 0.05 s; at 60 frames per second that takes three
            // frames, and the 1e-6 tolerance lets three 0.016667 steps count as 0.05.
            if (dryChasmClimbGatheredSeconds + 0.000001f < SourceDryChasmClimbGatherSeconds)
            {
                return false;
            }
            dryChasmClimbing = true;
            dryChasmClimbGatheredSeconds = 0f;
        }
        if (dryChasmClimbing)
        {
            // Rises by the smaller of the remaining height and one frame of climb speed, so it
            // never overshoots. Example: 0.78125 units per second over 0.02 s gives 0.015625 per
            // frame.
            float verticalRemaining = dryChasmTargetFeetY
                - operatorController.transform.position.y;
            if (verticalRemaining > 1.0f / 4096.0f)
            {
                motion = Vector3.up * Math.Min(verticalRemaining,
                    SourceClimbSpeedUnityUnitsPerSecond * Math.Max(0f, deltaSeconds));
                return true;
            }
            dryChasmClimbing = false;
            dryChasmExitReady = true;
        }
        // Once level with the edge, pushes along the edge direction at 2 units per second while
        // forward is held, until the position no longer tests as a dry chasm.
        motion = dryChasmExitDirection * (SourceDryChasmExitPushSpeed
            * Math.Max(0f, deltaSeconds));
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

    private bool CommitSourceRaisedSupportStep(ArenaWetChasmTraversalRuntime runtime, Vector3 planarMotion)
    {
        // Probes one controller radius plus skin width past the motion's end point for a raised
        // surface in the runtime.
        if (planarMotion.sqrMagnitude <= 0.0000001f)
        {
            return false;
        }
        Vector3 position = operatorController.transform.position;
        Vector3 probe = position + planarMotion
            + planarMotion.normalized * (characterController.radius + characterController.skinWidth);
        if (!runtime.TryGetRaisedSurfaceWorldYAt(probe, out float surfaceY))
        {
            return false;
        }
        float rise = surfaceY - position.y;
        // Only rises above zero and up to 0.25 snap: feet at 0 with a surface at 0.2 step up, and
        // a surface at 0.3 is refused.
        if (rise <= 0.000001f || rise > 0.250001f)
        {
            return false;
        }

        // The controller is disabled around the direct transform write so it does not keep its own
        // position, and SyncTransforms hands the new pose to physics before the next Move.
        bool wasEnabled = characterController.enabled;
        if (wasEnabled)
        {
            characterController.enabled = false;
        }
        operatorController.transform.position = new Vector3(position.x, surfaceY, position.z);
        if (wasEnabled)
        {
            characterController.enabled = true;
        }
        Physics.SyncTransforms();
        return true;
    }

    private void ApplyWetBodyState(ArenaWetChasmTraversalRuntime runtime, bool reconstructPersistedWet)
    {
        ArenaMapPresentationProfileV01 profile = runtime.RequiredProfileForProduct;
        Camera? camera = operatorController.ViewCamera;
        // The camera's world height, or the feet height without a camera, is kept so that entering
        // the water does not make the view jump.
        float eyeHeight = camera?.transform.position.y ?? operatorController.transform.position.y;
        float surfaceY = runtime.transform.TransformPoint(new Vector3(0f,
            profile.WetSurfaceY, 0f)).y;

        bool wasEnabled = characterController.enabled;
        if (wasEnabled)
        {
            characterController.enabled = false;
        }
        Vector3 position = operatorController.transform.position;
        // Feet go to the world height of the profile's water surface; the eye then starts at its
        // old world height and Move lowers it toward the wet eye height.
        operatorController.transform.position = new Vector3(position.x, surfaceY, position.z);
        characterController.radius = profile.WetPlayerCollisionRadius;
        characterController.height = profile.WetPlayerCollisionHeight;
        characterController.stepOffset = 0.0f;
        // Step offset is zeroed and skin width capped at half the wet radius so the smaller wet
        // capsule cannot climb out on its own.
        characterController.skinWidth = Mathf.Min(dryControllerSkinWidth,
            profile.WetPlayerCollisionRadius * 0.5f);
        // Example: camera at world 1.7 over a surface at 0.5 gives a local eye of 1.2; a wet state
        // restored from storage starts at the profile's eye height.
        float localEyeHeight = reconstructPersistedWet
            ? profile.WetPlayerEyeLocalY
            : eyeHeight - surfaceY;
        if (camera != null)
        {
            Vector3 localPosition = camera.transform.localPosition;
            camera.transform.localPosition = new Vector3(localPosition.x, localEyeHeight,
                localPosition.z);
        }
        // The capsule sits directly above the eye: center = eye + height/2, so its bottom is at
        // the eye height.
        characterController.center = new Vector3(0f, localEyeHeight
            + profile.WetPlayerCollisionHeight * 0.5f, 0f);
        if (wasEnabled)
        {
            characterController.enabled = true;
        }
        Physics.SyncTransforms();
        wetBodyApplied = true;
        // Marks the start of the water frame cycle read by WetPresentationFrameAt.
        wetPresentationStartedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Keeps the capsule's bottom on the eye height, the same relation ApplyWetBodyState sets,
    /// whenever the wet eye moves.
    /// </summary>
    private void SetWetEyeLocalY(float value)
    {
        Camera? camera = operatorController.ViewCamera;
        if (camera != null)
        {
            Vector3 position = camera.transform.localPosition;
            camera.transform.localPosition = new Vector3(position.x, value, position.z);
        }
        characterController.center = new Vector3(0f,
            value + characterController.height * 0.5f, 0f);
    }

    /// <summary>
    /// Lifts the feet to the exit target and restores the dry shape while the controller is
    /// disabled. dryExitReady is left for the caller to clear.
    /// </summary>
    private void CommitDryExit()
    {
        bool wasEnabled = characterController.enabled;
        if (wasEnabled)
        {
            characterController.enabled = false;
        }
        Vector3 position = operatorController.transform.position;
        operatorController.transform.position = new Vector3(position.x, dryExitTargetFeetY,
            position.z);
        RestoreDryBodyProperties();
        if (wasEnabled)
        {
            characterController.enabled = true;
        }
        Physics.SyncTransforms();
        wetBodyApplied = false;
        climbingOut = false;
        wetPresentationStartedAt = 0.0f;
    }

    /// <summary>
    /// Does nothing while dry, so the many callers can invoke it without checking first.
    /// </summary>
    private void RestoreDryBodyState()
    {
        if (!wetBodyApplied)
        {
            return;
        }
        bool wasEnabled = characterController.enabled;
        if (wasEnabled)
        {
            characterController.enabled = false;
        }
        RestoreDryBodyProperties();
        if (wasEnabled)
        {
            characterController.enabled = true;
        }
        Physics.SyncTransforms();
        wetBodyApplied = false;
        wetPresentationStartedAt = 0.0f;
    }

    /// <summary>
    /// Also called by CommitDryExit, which has already disabled the controller around it.
    /// </summary>
    private void RestoreDryBodyProperties()
    {
        characterController.height = dryControllerHeight;
        characterController.radius = dryControllerRadius;
        characterController.center = dryControllerCenter;
        characterController.stepOffset = dryControllerStepOffset;
        characterController.skinWidth = dryControllerSkinWidth;
        Camera? camera = operatorController.ViewCamera;
        if (camera != null)
        {
            camera.transform.localPosition = dryCameraLocalPosition;
        }
    }

    /// <summary>
    /// Scans the camera ray in distance order and reports the first recognised component.
    /// Unrecognised triggers are passed through, and the first unrecognised solid stops the scan
    /// with false. A wet player or suppressed actions always give false.
    /// </summary>
    public bool TryInspect()
    {
        LastInspectionMessage = "";
        if (playableController.PlayerActionsSuppressed || playableController.State.Player.Wet)
        {
            return false;
        }
        Camera? camera = operatorController.ViewCamera;
        if (camera == null)
        {
            return false;
        }
        Vector3 origin = camera.transform.position;
        Vector3 direction = camera.transform.forward.normalized;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, InteractionRange,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide).OrderBy(static value => value.distance))
        {
            if (BelongsToOperator(hit.collider))
            {
                continue;
            }
            ArenaPopulationInteractionRuntime? interaction =
                hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
            if (interaction != null)
            {
                // Each kind picks its first non-blank descriptor and ends on a fixed word;
                // MagicItem interactions are reported as a citizen.
                string kind = interaction.Kind switch
                {
                    ArenaPopulationInteractionKind.Service => FirstSemantic(interaction.SemanticRole,
                        interaction.ServiceFamily.ToString(), "service provider"),
                    ArenaPopulationInteractionKind.MagicItem => "citizen",
                    ArenaPopulationInteractionKind.Container => "container",
                    ArenaPopulationInteractionKind.WorldItem => FirstSemantic(interaction.ItemId,
                        interaction.SemanticRole, "item"),
                    ArenaPopulationInteractionKind.QuestObject => FirstSemantic(interaction.ItemId,
                        interaction.SemanticRole, "quest item"),
                    _ => FirstSemantic(interaction.SemanticRole, "object"),
                };
                LastInspectionMessage = SeenMessage(kind);
                return true;
            }
            if (hit.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null)
            {
                LastInspectionMessage = SeenMessage("citizen");
                return true;
            }
            ArenaPopulationActorRuntime? actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
            if (actor != null)
            {
                LastInspectionMessage = SeenMessage(FirstSemantic(actor.ActorTemplateId, "creature"));
                return true;
            }
            ArenaMapTransitionRuntimeV01? transition = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
            if (transition != null)
            {
                string kind = transition.BuildingAccess == null ? "passage" : transition.BuildingAccess.BuildingFamily;
                LastInspectionMessage = SeenMessage(kind);
                return true;
            }
            ArenaUniversalProductRouteV02? route = hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
            if (route != null)
            {
                LastInspectionMessage = SeenMessage(route.RouteKind.ToString());
                return true;
            }
            if (playableController.MapGenerator != null)
            {
                // A door matches when the hit collider is the door collider or a child of it; its
                // index links to DoorIds and then to the saved door state.
                int doorIndex = Array.FindIndex(playableController.MapGenerator.DoorColliders,
                    value => ReferenceEquals(value, hit.collider) || hit.collider.transform.IsChildOf(value.transform));
                if (doorIndex >= 0)
                {
                    string doorId = playableController.MapGenerator.DoorIds[doorIndex];
                    ArenaDoorStateV01? door = playableController.State.Doors.FirstOrDefault(
                        value => string.Equals(value.StableDoorId, doorId, StringComparison.Ordinal));
                    // A door with no saved state reads as unlocked, and an open door reads as open
                    // even if it is also marked locked.
                    LastInspectionMessage = door == null ? "It is unlocked." : door.Open ? "It is open." : door.Locked ? "Locked." : "It is unlocked.";
                    return true;
                }
            }
            if (hit.collider.isTrigger)
            {
                continue;
            }
            break;
        }
        return false;
    }

    /// <summary>
    /// Every call here ends with a non-blank literal, so First always finds a value.
    /// </summary>
    private static string FirstSemantic(params string?[] candidates) =>
        candidates.First(static value => !string.IsNullOrWhiteSpace(value))!;

    private static string SeenMessage(string semantic)
    {
        string text = TitleCaseSemantic(semantic);
        // The article is chosen from the first title-cased letter: "ice-wolf" becomes "Ice Wolf"
        // and gives "You see an Ice Wolf...".
        return "You see " + ("AEIOU".IndexOf(text[0]) >= 0 ? "an " : "a ") + text + "...";
    }

    private static string TitleCaseSemantic(string value)
    {
        // Underscores and hyphens become spaces before lowercasing; a blank result becomes
        // "Object" so SeenMessage always has a first character.
        string spaced = value.Replace('_', ' ').Replace('-', ' ').Trim().ToLowerInvariant();
        if (spaced.Length == 0)
        {
            return "Object";
        }
        char[] value_characters = spaced.ToCharArray();
        bool start = true;
        for (int index = 0; index < value_characters.Length; index++)
        {
            if (start && char.IsLetter(value_characters[index]))
            {
                value_characters[index] = char.ToUpperInvariant(value_characters[index]);
            }
            // A letter is capitalised only right after whitespace or at the start, so "2nd_floor"
            // becomes "2nd Floor" while "quest_item" becomes "Quest Item".
            start = char.IsWhiteSpace(value_characters[index]);
        }
        return new string(value_characters);
    }

    /// <summary>
    /// Three passes in priority order: a thin ray for building entrances, a sphere cast for
    /// transitions and wilderness gates, then the same sphere hits for routes, interactions,
    /// corpses, transitions and doors. If nothing matches, the nearest interaction in view is
    /// chosen. Each pass stops at the first solid collider that is not a live actor.
    /// </summary>
    public bool TryInteract(bool stealMode = false)
    {
        if (playableController.PlayerActionsSuppressed)
        {
            return false;
        }
        if (playableController.State.Player.Wet)
        {
            return false;
        }
        Camera? camera = operatorController.ViewCamera;
        if (camera == null)
        {
            return false;
        }
        Vector3 origin = camera.transform.position;
        Vector3 forward = camera.transform.forward;
        Vector3 direction = forward.normalized;
        foreach (RaycastHit ray in Physics.RaycastAll(origin, direction, InteractionRange,
            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide).OrderBy(static value => value.distance))
        {
            if (BelongsToOperator(ray.collider))
            {
                continue;
            }
            ArenaBuildingEntranceInteractionProxyV01? entranceProxy =
                ray.collider.GetComponentInParent<ArenaBuildingEntranceInteractionProxyV01>();
            ArenaMapTransitionRuntimeV01? proxyTransition =
                ray.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
            // A building entrance hit by the precise ray wins over everything else, even over
            // closer live actors the ray passes through.
            if (entranceProxy != null && proxyTransition != null)
            {
                return HandleTransition(proxyTransition, ray.collider, stealMode);
            }
            bool liveActor = ray.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>()
                != null || ray.collider.GetComponentInParent<ArenaPopulationActorRuntime>() != null
                || ray.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null;
            // Triggers and live actors are looked through, so an entrance behind a citizen can
            // still be reached.
            if (!ray.collider.isTrigger && !liveActor)
            {
                break;
            }
        }

        // Colliders that already overlap the sphere at the origin report distance 0; those ties
        // are ordered by the exact ray distance, and colliders the ray misses sort first with 0.
        RaycastHit[] candidates = Physics.SphereCastAll(origin, InteractionRadius,
            direction, InteractionRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide)
            .OrderBy(static value => value.distance)
            .ThenBy(value => value.distance == 0.0f
                && value.collider.Raycast(new Ray(origin, direction), out RaycastHit exactRay, InteractionRange)
                    ? exactRay.distance : 0.0f)
            .ToArray();

        foreach (RaycastHit ray in candidates)
        {
            if (BelongsToOperator(ray.collider))
            {
                continue;
            }
            ArenaMapTransitionRuntimeV01? transition =
                ray.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
            if (transition != null)
            {
                return HandleTransition(transition, ray.collider, stealMode);
            }
            ArenaWildernessGateRuntimeV01? gate =
                ray.collider.GetComponentInParent<ArenaWildernessGateRuntimeV01>();
            if (gate != null)
            {
                // A wilderness gate rejects steal mode outright; otherwise the interaction is
                // recorded before the gate decides.
                if (stealMode)
                {
                    return false;
                }
                BeginInteraction("WILDERNESS_GATE", gate.GateId);
                return gate.TryActivateFromInteraction(characterController);
            }
            bool liveActor = ray.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>()
                != null || ray.collider.GetComponentInParent<ArenaPopulationActorRuntime>() != null
                || ray.collider.GetComponentInParent<ArenaCitizenRuntimeV01>() != null;
            if (!ray.collider.isTrigger && !liveActor)
            {
                break;
            }
        }

        foreach (RaycastHit hit in candidates)
        {
            if (BelongsToOperator(hit.collider))
            {
                continue;
            }
            ArenaUniversalProductRouteV02? route =
                hit.collider.GetComponentInParent<ArenaUniversalProductRouteV02>();
            if (route != null)
            {
                BeginInteraction("UNIVERSAL_" + route.RouteKind.ToString().ToUpperInvariant(), route.StableId);
                return playableController.HandleUniversalProductRoute(route);
            }
            ArenaPopulationInteractionRuntime? interaction = hit.collider.GetComponentInParent<ArenaPopulationInteractionRuntime>();
            if (interaction != null && interaction.InteractionAvailable)
            {
                return HandleInteraction(interaction, stealMode);
            }
            ArenaPopulationActorRuntime? actor = hit.collider.GetComponentInParent<ArenaPopulationActorRuntime>();
            if (actor != null)
            {
                BeginInteraction("CORPSE", actor.StableInstanceId);
                return playableController.InteractWithCorpse(actor);
            }
            ArenaMapTransitionRuntimeV01? transition = hit.collider.GetComponentInParent<ArenaMapTransitionRuntimeV01>();
            if (transition != null)
            {
                return HandleTransition(transition, hit.collider, stealMode);
            }
            if (playableController.MapGenerator != null)
            {
                int doorIndex = Array.FindIndex(playableController.MapGenerator.DoorColliders,
                    value => ReferenceEquals(value, hit.collider) || hit.collider.transform.IsChildOf(value.transform));
                if (doorIndex >= 0)
                {
                    BeginInteraction("DOOR", doorIndex.ToString());
                    // Normal mode opens the door. Steal mode tries the lockpick and returns its
                    // commit result, except when the door was already unlocked, in which case it
                    // opens the door normally.
                    if (!stealMode)
                    {
                        return playableController.TryOpenDoorFromReview(doorIndex, origin);
                    }
                    ArenaTheftTransactionReceiptV01 receipt =
                        playableController.TryLockpickDoorFromReview(doorIndex, origin);
                    if (receipt.Outcome != ArenaTheftOutcomeKindV01.AlreadyUnlockedFailure)
                    {
                        return receipt.Committed;
                    }
                    return playableController.TryOpenDoorFromReview(doorIndex, origin);
                }
                // This stop sits inside the generator check, so with no map generator every sphere
                // hit is examined.
                if (!hit.collider.isTrigger)
                {
                    break;
                }
            }
        }

        // Considers every active, available interaction with an enabled collider. The nearest
        // point on its collider must be ahead of the camera, within 1.75, within 0.65 of the ray
        // and in clear view; the nearest wins, with the closer-to-ray one winning a tie.
        ArenaPopulationInteractionRuntime? surfaceCandidate = UnityEngine.Object
            .FindObjectsByType<ArenaPopulationInteractionRuntime>(FindObjectsInactive.Exclude,
                FindObjectsSortMode.None)
            .Where(static value => value.InteractionAvailable)
            .Where(HasEnabledInteractionCollider)
            .Select(value => SurfaceCandidate(origin, direction, value))
            .Where(value => value.ForwardDistance > 0.0f
                && value.Delta.magnitude <= InteractionRange
                && value.LateralDistance <= InteractionSurfaceAssistRadius
                && HasClearLineOfSight(origin, value.Value, value.Delta))
            .OrderBy(value => value.Delta.magnitude).ThenBy(value => value.LateralDistance)
            .Select(value => value.Value).FirstOrDefault();
        if (surfaceCandidate != null)
        {
            return HandleInteraction(surfaceCandidate, stealMode);
        }
        return false;
    }

    /// <summary>
    /// An entrance proxy first selects its approach on the transition. When steal mode is on and a
    /// lockpick is allowed at the current world minute, a committed lockpick arms a one-shot
    /// authorization; if activation then fails, it is cleared so it cannot carry over to a later
    /// use. Otherwise, and in steal mode when no lockpick is allowed, the transition is activated
    /// directly.
    /// </summary>
    private bool HandleTransition(ArenaMapTransitionRuntimeV01 transition, Collider hitCollider,
        bool stealMode)
    {
        ArenaBuildingEntranceInteractionProxyV01? entranceProxy =
            hitCollider.GetComponentInParent<ArenaBuildingEntranceInteractionProxyV01>();
        if (entranceProxy != null)
        {
            transition.SelectInteractionApproach(entranceProxy);
        }
        BeginInteraction("TRANSITION", transition.TransitionId);
        if (stealMode && transition.BuildingAccess != null
            && ArenaBuildingAccessPolicyRuntimeV01.CanAttemptLockpick(
                transition.BuildingAccess, playableController.CanonicalWorldMinutes))
        {
            ArenaTheftTransactionReceiptV01 receipt =
                playableController.TryLockpickBuildingTransition(transition);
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

    /// <summary>
    /// The interaction is recorded before dispatch, so the count rises even when the playable
    /// controller returns false.
    /// </summary>
    private bool HandleInteraction(ArenaPopulationInteractionRuntime interaction, bool stealMode)
    {
        BeginInteraction(interaction.Kind.ToString().ToUpperInvariant(), interaction.StableInstanceId);
        if (!stealMode)
        {
            return playableController.HandleInteraction(interaction);
        }
        return playableController.HandleStealInteraction(interaction);
    }

    private void BeginInteraction(string kind, string id)
    {
        // Checked arithmetic throws OverflowException instead of wrapping past long.MaxValue.
        interactionTransaction = checked(interactionTransaction + 1);
        LastInteractionTargetKind = kind;
        LastInteractionTargetId = id ?? "";
    }

    /// <summary>
    /// Matches the operator itself or any child, so the player's own capsule and attached parts
    /// never block or match a cast.
    /// </summary>
    private bool BelongsToOperator(Collider collider) =>
        collider.transform == operatorController.transform || collider.transform.IsChildOf(operatorController.transform);

    /// <summary>Ignore nested projections without encoding a finite authored-set assumption.</summary>
    private static bool HasEnabledInteractionCollider(ArenaPopulationInteractionRuntime interaction) =>
        interaction.GetComponentsInChildren<Collider>(false).Any(
            static value => value.enabled && value.gameObject.activeInHierarchy);

    /// <summary>
    /// Casts toward the candidate's surface point with 0.01 extra so the surface itself is reached.
    /// Hitting the target, a child of it, or one of its parents gives true; triggers are skipped;
    /// any other solid first gives false, and an empty path gives true.
    /// </summary>
    private bool HasClearLineOfSight(Vector3 origin,
        ArenaPopulationInteractionRuntime target, Vector3 delta)
    {
        float distance = delta.magnitude;
        foreach (RaycastHit hit in Physics.RaycastAll(origin, delta / distance,
            distance + 0.01f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide)
            .OrderBy(static value => value.distance))
        {
            if (BelongsToOperator(hit.collider))
            {
                continue;
            }
            Transform owner = target.transform;
            bool targetOwned = ReferenceEquals(hit.collider.transform, owner)
                || hit.collider.transform.IsChildOf(owner) || owner.IsChildOf(hit.collider.transform);
            if (targetOwned)
            {
                return true;
            }
            if (hit.collider.isTrigger)
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Keeps the candidate with its surface offset from the camera, its distance from the ray and
    /// its forward distance along it, for filtering and ordering in TryInteract.
    /// </summary>
    private readonly struct InteractionSurfaceCandidate
    {
        public ArenaPopulationInteractionRuntime Value { get; }
        public Vector3 Delta { get; }
        public float LateralDistance { get; }
        public float ForwardDistance { get; }

        public InteractionSurfaceCandidate(ArenaPopulationInteractionRuntime value,
            Vector3 delta, float lateralDistance, float forwardDistance)
        {
            Value = value;
            Delta = delta;
            LateralDistance = lateralDistance;
            ForwardDistance = forwardDistance;
        }
    }

    /// <summary>Evaluate the emitted collider instead of an authored rectangle bound.</summary>
    private static InteractionSurfaceCandidate SurfaceCandidate(Vector3 origin, Vector3 direction,
        ArenaPopulationInteractionRuntime interaction)
    {
        // Uses the first enabled, active collider, or the object's position when there is none.
        Collider? collider = interaction.GetComponentsInChildren<Collider>(false)
            .FirstOrDefault(static value => value.enabled && value.gameObject.activeInHierarchy);
        Vector3 center = collider == null ? interaction.transform.position : collider.bounds.center;
        // Forward distance is measured to the collider's bounds center, then clamped to the
        // interaction range to pick the matching point on the ray.
        float forwardDistance = Vector3.Dot(center - origin, direction);
        Vector3 on_ray = origin + direction * Mathf.Clamp(forwardDistance, 0f, InteractionRange);
        // The surface point is the collider's closest point to that ray point. Example: a center
        // 1.0 ahead and 0.5 to the side gives a ray point 1.0 ahead; a surface 0.3 from it passes
        // the 0.65 limit.
        Vector3 surface = collider == null ? center : collider.ClosestPoint(on_ray);
        return new InteractionSurfaceCandidate(interaction, surface - origin,
            Vector3.Distance(surface, on_ray), forwardDistance);
    }
}
