/*
 * Holds the classic map presentation settings as a Unity asset: spatial scale, camera,
 * transparency, lighting, water, climbing and door values. ValidateRequired checks a fixed subset
 * of these fields. The checks run in groups, and each group throws InvalidOperationException with
 * a message naming that group, so only the first failing group is reported. The field defaults
 * pass every check, so a newly created asset validates until someone edits a pinned value.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [CreateAssetMenu(menuName = "TES Arena/Classic Map Presentation Profile V01")]
    public sealed class ArenaMapPresentationProfileV01 : ScriptableObject
    {
        public const string RequiredProfileId = "ARENA_CLASSIC_MAP_PRESENTATION_PROFILE_V01";
        public const float OriginalDoorAnimationSpeed = 1.3f;
        /// <summary>
        /// Evaluates to 1 / 1.3 ≈ 0.7692308 seconds, the same as the DoorMovementSeconds default;
        /// ValidateRequired compares the two.
        /// </summary>
        public const float OriginalDoorMovementSeconds = 1f / OriginalDoorAnimationSpeed;
        public const float OriginalDoorMinimumVisibleFraction = 0.1f;
        public string ProfileId = RequiredProfileId;
        public string PresentationMode = "CLASSIC_ORIGINAL";
        public float UnityUnitsPerArenaCell = 1f;
        /// <summary>
        /// 0.0078125 is 1/128 of a Unity unit, so the default FloorToCeilingHeight and DoorHeight
        /// of 0.78125 equal 100 of these vertical units, and PlayerEyeHeight 0.46875 equals 60.
        /// </summary>
        public float UnityUnitsPerOriginalVerticalUnit = 0.0078125f;
        public float FloorToCeilingHeight = 0.78125f;
        public float FloorThickness = 0.015625f;
        public float CeilingThickness = 0.015625f;
        public float WallThickness = 1f;
        public float DoorWidth = 1f;
        public float DoorHeight = 0.78125f;
        public float DoorDepth = 0.03125f;
        public float PlayerRadius = 0.2f;
        public float PlayerHeight = 0.4765625f;
        public float PlayerEyeHeight = 0.46875f;
        public float PlayerStepHeight = 0.25f;
        public float InteractionRange = 1.5f;
        public float Gravity = -20f;
        public float WalkSpeed = 2f;
        public int LogicalWidth = 320;
        public int LogicalHeight = 200;
        public int LogicalViewportHeight = 147;
        public float DisplayCorrectedAspect = 1.333333333333333f;
        public float PixelAspect = 1.2f;
        public float ClassicVerticalFov = 60f;
        public float ClassicHorizontalFov = 75.17818f;
        public float NearClip = 0.015625f;
        public float FarClip = 32f;
        public float WallRepeatsPerCellX = 1f;
        public float WallRepeatsPerWallHeight = 1f;
        public float FloorRepeatsPerCell = 1f;
        public float CeilingRepeatsPerCell = 1f;
        /// <summary>
        /// Defaults to 0, and validation accepts only 0.
        /// </summary>
        public int TransparentPaletteIndex;
        public float AlphaCutoff = 0.5f;
        public float FogStart = 1.953125f;
        public float FogEnd = 4.4921875f;
        public Color AmbientColor = Color.black;
        public Color FogColor = Color.black;
        public float PlayerLightStartRadius = 1.171875f;
        public float PlayerLightEndRadius = 2.5f;
        public int NormalLightTableLevelCount = 13;
        /// <summary>
        /// ValidateRequired pins this value and the water values that follow it: the speed
        /// multipliers, the wet collision size, a WetPlayerEyeLocalY of 0 and a false
        /// SwimmingAllowsJump.
        /// </summary>
        public float WetSurfaceY = -0.1953125f;
        public float SwimmingMoveSpeedMultiplier = 0.25f;
        public float ArgonianSwimmingMoveSpeedMultiplier = 0.5f;
        public float WetPlayerCollisionRadius = 0.015625f;
        public float WetPlayerCollisionHeight = 0.03125f;
        /// <summary>
        /// Tied to WaterFrameDuration: their product must equal 0.25 / 8 = 0.03125, and 0.390625 ×
        /// 0.08 gives exactly that. Changing either value without the other fails validation.
        /// </summary>
        public float ClimbSpeed = 0.390625f;
        public float ClimbGatherDistance = 0.23f;
        public float WaterFrameDuration = 0.08f;
        public float SwingDoorDegrees = -89.7f;
        public float RaisingDoorVisibleFraction = 0.1f;
        /// <summary>
        /// Must match OriginalDoorMovementSeconds, and RaisingDoorVisibleFraction must match
        /// OriginalDoorMinimumVisibleFraction.
        /// </summary>
        public float DoorMovementSeconds = 0.7692308f;
        public bool TopologyFrozen = true;
        public bool UseUnityFogForInterior;
        public float WetPlayerEyeLocalY;
        public bool SwimmingAllowsJump;

        /// <summary>
        /// Some fields are never checked here and can be tuned freely, such as Gravity, WalkSpeed,
        /// the FOVs, the clip planes, the fog distances, WallThickness and SwingDoorDegrees.
        /// </summary>
        public void ValidateRequired()
        {
            if (!string.Equals(ProfileId, RequiredProfileId, StringComparison.Ordinal))
                throw new InvalidOperationException("Composite presentation profile ID mismatch.");
            if (!string.Equals(PresentationMode, "CLASSIC_ORIGINAL", StringComparison.Ordinal))
                throw new InvalidOperationException("Only CLASSIC_ORIGINAL is accepted by V01.");
            if (!TopologyFrozen)
                throw new InvalidOperationException("Presentation profile cannot mutate topology.");
            // Mathf.Approximately allows only a tiny float tolerance, so each of these checks
            // works as an exact match against the literal.
            if (!Mathf.Approximately(UnityUnitsPerArenaCell, 1f)
                || !Mathf.Approximately(FloorToCeilingHeight, 0.78125f))
                throw new InvalidOperationException("Arena spatial profile mismatch.");
            if (LogicalWidth != 320 || LogicalHeight != 200 || LogicalViewportHeight != 147
                || !Mathf.Approximately(PixelAspect, 1.2f))
                throw new InvalidOperationException("Arena camera profile mismatch.");
            // The cutoff must lie strictly between 0 and 1; a value of exactly 0 or 1 is rejected.
            if (TransparentPaletteIndex != 0 || AlphaCutoff <= 0f || AlphaCutoff >= 1f)
                throw new InvalidOperationException("Arena palette/transparency profile mismatch.");
            if (!Mathf.Approximately(PlayerLightStartRadius, 1.171875f)
                || !Mathf.Approximately(PlayerLightEndRadius, 2.5f)
                || NormalLightTableLevelCount != 13)
                throw new InvalidOperationException("Arena interior player-light profile mismatch.");
            // This flag must stay false; any true value throws, whatever the other fields hold.
            if (UseUnityFogForInterior)
                throw new InvalidOperationException("Arena interiors use player-centered distance darkness; Unity weather fog must remain disabled unless explicit map state enables it.");
            if (!Mathf.Approximately(WetSurfaceY, -0.1953125f)
                || !Mathf.Approximately(SwimmingMoveSpeedMultiplier, 0.25f)
                || !Mathf.Approximately(ArgonianSwimmingMoveSpeedMultiplier, 0.5f)
                || !Mathf.Approximately(WetPlayerCollisionRadius, 0.015625f)
                || !Mathf.Approximately(WetPlayerCollisionHeight, 0.03125f)
                || !Mathf.Approximately(WetPlayerEyeLocalY, 0f)
                || SwimmingAllowsJump)
                throw new InvalidOperationException("Arena Ghidra-owned wet-chasm profile mismatch.");
            // ClimbGatherDistance only has to be positive, while the climb speed and frame
            // duration are held to their fixed product.
            if (!Mathf.Approximately(WaterFrameDuration, 0.08f)
                || !Mathf.Approximately(ClimbSpeed * WaterFrameDuration, 0.25f/8f)
                || ClimbGatherDistance <= 0f)
                throw new InvalidOperationException("Arena Ghidra-owned wet vertical convergence mismatch.");
            // FloorToCeilingHeight is already pinned to 0.78125, so in effect the eye height must
            // stay below 0.78125; the default is 0.46875.
            if (DoorWidth <= 0f || DoorHeight <= 0f || DoorDepth <= 0f
                || PlayerEyeHeight >= FloorToCeilingHeight)
                throw new InvalidOperationException("Arena presentation dimensions are invalid.");
            if (!Mathf.Approximately(RaisingDoorVisibleFraction, OriginalDoorMinimumVisibleFraction)
                || !Mathf.Approximately(DoorMovementSeconds, OriginalDoorMovementSeconds))
                throw new InvalidOperationException("Arena original door animation profile mismatch.");
        }
    }
}
