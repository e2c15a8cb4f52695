/*
 * Holds the spatial, camera, lighting, water, climbing and door values for the classic map
 * presentation, and pins most of them to fixed values through ValidateRequired. ValidateRequired
 * checks the values in groups and throws InvalidOperationException at the first group that
 * disagrees, so one wrong field rejects the whole profile. WalkSpeed, Gravity, the fog distances,
 * the clip planes and the texture repeat counts are not checked there, so they can be tuned
 * without failing validation.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [CreateAssetMenu(menuName = "TES Arena/Classic Map Presentation Profile V01")]
    public sealed class ArenaMapPresentationProfileV01 : ScriptableObject
    {
        /// <summary>
        /// This is both the default for ProfileId and the value ValidateRequired demands; the
        /// comparison is ordinal, so a difference in case fails.
        /// </summary>
        public const string RequiredProfileId = "ARENA_CLASSIC_MAP_PRESENTATION_PROFILE_V01";

        public string ProfileId = RequiredProfileId;
        public string PresentationMode = "CLASSIC_ORIGINAL";
        public float UnityUnitsPerArenaCell = 1.0f;
        public float UnityUnitsPerOriginalVerticalUnit = 1.0f / 128.0f;
        /// <summary>
        /// Must stay at 200/256 (0.78125); ValidateRequired also uses it as the ceiling that
        /// PlayerEyeHeight must stay under.
        /// </summary>
        public float FloorToCeilingHeight = 0.78125f;
        public float FloorThickness = 1.0f / 64.0f;
        public float CeilingThickness = 1.0f / 64.0f;
        public float WallThickness = 1.0f;
        public float DoorWidth = 1.0f;
        public float DoorHeight = 0.78125f;
        public float DoorDepth = 1.0f / 32.0f;
        public float PlayerRadius = 0.2f;
        public float PlayerHeight = 0.4765625f;
        /// <summary>
        /// Must stay below FloorToCeilingHeight (0.46875 &lt; 0.78125), or validation fails on
        /// dimensions.
        /// </summary>
        public float PlayerEyeHeight = 0.46875f;
        public float PlayerStepHeight = 0.25f;
        public float InteractionRange = 1.5f;
        public float Gravity = -20.0f;
        public float WalkSpeed = 2.0f;
        public int LogicalWidth = 320;
        public int LogicalHeight = 200;
        public int LogicalViewportHeight = 147;
        public float DisplayCorrectedAspect = 1.3333334f;
        public float PixelAspect = 1.2f;
        public float ClassicVerticalFov = 60.0f;
        public float ClassicHorizontalFov = 75.17818f;
        public float NearClip = 1.0f / 64.0f;
        public float FarClip = 32.0f;
        public float WallRepeatsPerCellX = 1.0f;
        public float WallRepeatsPerWallHeight = 1.0f;
        public float FloorRepeatsPerCell = 1.0f;
        public float CeilingRepeatsPerCell = 1.0f;
        /// <summary>
        /// The default of 0 is the only index ValidateRequired accepts.
        /// </summary>
        public int TransparentPaletteIndex;
        /// <summary>
        /// Must lie strictly between 0 and 1; both 0 and 1 themselves are rejected.
        /// </summary>
        public float AlphaCutoff = 0.5f;
        /// <summary>
        /// Must stay false; enabling it makes ValidateRequired throw.
        /// </summary>
        public bool UseUnityFogForInterior;
        public float FogStart = 1.953125f;
        public float FogEnd = 4.4921875f;
        public Color AmbientColor = Color.black;
        public Color FogColor = Color.black;
        /// <summary>
        /// Starts from the constants declared below, which C# allows whatever the declaration
        /// order; validation requires 300/256 = 1.171875 here and 640/256 = 2.5 for the end radius.
        /// </summary>
        public float PlayerLightStartRadius = OriginalPlayerLightStartRadius;
        public float PlayerLightEndRadius = OriginalPlayerLightEndRadius;
        public int NormalLightTableLevelCount = 13;
        /// <summary>
        /// Equals -25/128, the exact value ValidateRequired expects.
        /// </summary>
        public float WetSurfaceY = -0.1953125f;
        public float SwimmingMoveSpeedMultiplier = 0.25f;
        public float ArgonianSwimmingMoveSpeedMultiplier = 0.5f;
        public float WetPlayerCollisionRadius = 1.0f / 64.0f;
        public float WetPlayerCollisionHeight = 1.0f / 32.0f;
        /// <summary>
        /// Defaults to 0, which is the only value validation accepts.
        /// </summary>
        public float WetPlayerEyeLocalY;
        /// <summary>
        /// 0.390625 × WaterFrameDuration 0.08 = 0.03125 = 1/32, the product ValidateRequired
        /// checks, so changing either value alone breaks validation.
        /// </summary>
        public float ClimbSpeed = 0.390625f;
        public float ClimbGatherDistance = 0.23f;
        public float WaterFrameDuration = 0.08f;
        /// <summary>
        /// Must stay false, or the wet-chasm check fails.
        /// </summary>
        public bool SwimmingAllowsJump;
        public float SwingDoorDegrees = -89.7f;
        /// <summary>
        /// Defaults to 1/10 and must stay there.
        /// </summary>
        public float RaisingDoorVisibleFraction = OriginalDoorMinimumVisibleFraction;
        public float DoorMovementSeconds = OriginalDoorMovementSeconds;
        public const float OriginalDoorAnimationSpeed = 1.3f;
        /// <summary>
        /// 0.7692308 is 1 / 1.3, so the movement time matches the animation speed above.
        /// </summary>
        public const float OriginalDoorMovementSeconds = 0.7692308f;
        public const float OriginalDoorMinimumVisibleFraction = 1.0f / 10.0f;
        public const float OriginalPlayerLightStartRadius = 300.0f / 256.0f;
        public const float OriginalPlayerLightEndRadius = 640.0f / 256.0f;
        /// <summary>
        /// Must remain true; a profile that clears it is rejected.
        /// </summary>
        public bool TopologyFrozen = true;

        /// <summary>
        /// Float fields are compared with Mathf.Approximately, so tiny serialization drift passes
        /// but any real retuning of a pinned value throws; the message names only the group that
        /// failed.
        /// </summary>
        public void ValidateRequired()
        {
            if (!string.Equals(ProfileId, RequiredProfileId, StringComparison.Ordinal))
                throw new InvalidOperationException("Composite presentation profile ID mismatch.");
            if (!string.Equals(PresentationMode, "CLASSIC_ORIGINAL", StringComparison.Ordinal))
                throw new InvalidOperationException("Only CLASSIC_ORIGINAL is accepted by V01.");
            if (!TopologyFrozen)
                throw new InvalidOperationException("Presentation profile cannot mutate topology.");
            // Only cell size and floor-to-ceiling height are pinned; the floor, ceiling and wall
            // thicknesses are not.
            if (!Mathf.Approximately(UnityUnitsPerArenaCell, 1f) ||
                !Mathf.Approximately(FloorToCeilingHeight, 200f / 256f))
                throw new InvalidOperationException("Arena spatial profile mismatch.");
            // Only the logical resolution and the pixel aspect are pinned; the FOV, display aspect
            // and clip values are not checked.
            if (LogicalWidth != 320 || LogicalHeight != 200 || LogicalViewportHeight != 147 ||
                !Mathf.Approximately(PixelAspect, 1.2f))
                throw new InvalidOperationException("Arena camera profile mismatch.");
            if (TransparentPaletteIndex != 0 || AlphaCutoff <= 0f || AlphaCutoff >= 1f)
                throw new InvalidOperationException("Arena palette/transparency profile mismatch.");
            if (!Mathf.Approximately(PlayerLightStartRadius, OriginalPlayerLightStartRadius) ||
                !Mathf.Approximately(PlayerLightEndRadius, OriginalPlayerLightEndRadius) ||
                NormalLightTableLevelCount != 13)
                throw new InvalidOperationException("Arena interior player-light profile mismatch.");
            if (UseUnityFogForInterior)
            {
                throw new InvalidOperationException(
                    "Arena interiors use player-centered distance darkness; Unity weather fog must remain disabled unless explicit map state enables it.");
            }
            // Every wet-chasm value must match its default, including an eye offset of 0, and
            // jumping while swimming must stay disabled.
            if (!Mathf.Approximately(WetSurfaceY, -25f / 128f) ||
                !Mathf.Approximately(SwimmingMoveSpeedMultiplier, 0.25f) ||
                !Mathf.Approximately(ArgonianSwimmingMoveSpeedMultiplier, 0.5f) ||
                !Mathf.Approximately(WetPlayerCollisionRadius, 1f / 64f) ||
                !Mathf.Approximately(WetPlayerCollisionHeight, 1f / 32f) ||
                !Mathf.Approximately(WetPlayerEyeLocalY, 0f) ||
                SwimmingAllowsJump)
            {
                throw new InvalidOperationException("Arena Ghidra-owned wet-chasm profile mismatch.");
            }
            // ClimbSpeed is checked only through its product with the frame duration;
            // ClimbGatherDistance only needs to be positive.
            if (!Mathf.Approximately(WaterFrameDuration, 0.08f) ||
                !Mathf.Approximately(ClimbSpeed * WaterFrameDuration, 1f / 32f) ||
                ClimbGatherDistance <= 0f)
            {
                throw new InvalidOperationException("Arena Ghidra-owned wet vertical convergence mismatch.");
            }
            // The door sizes only need to be positive, and the eye height is compared with the
            // ceiling height rather than with PlayerHeight.
            if (DoorWidth <= 0f || DoorHeight <= 0f || DoorDepth <= 0f ||
                PlayerEyeHeight >= FloorToCeilingHeight)
                throw new InvalidOperationException("Arena presentation dimensions are invalid.");
            if (!Mathf.Approximately(RaisingDoorVisibleFraction, OriginalDoorMinimumVisibleFraction) ||
                !Mathf.Approximately(DoorMovementSeconds, OriginalDoorMovementSeconds))
            {
                throw new InvalidOperationException("Arena original door animation profile mismatch.");
            }
        }
    }
}
