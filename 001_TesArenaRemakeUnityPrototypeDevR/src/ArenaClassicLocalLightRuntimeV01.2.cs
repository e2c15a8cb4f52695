/*
 * Publishes a map's point lights to global shader properties as position plus radius, with at most
 * one component owning those globals at a time. Configure validates the transforms and intensities
 * and copies them. Activate claims the static owner slot and uploads positions once. Deactivate,
 * also run from OnDisable and OnDestroy, releases the slot and sets the global count to zero.
 * Positions are read only while publishing, so moving a light after activation has no effect until
 * Activate runs again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaClassicLocalLightRuntimeV01 : MonoBehaviour
    {
        /// <summary>
        /// Length of the packed array; Configure rejects more lights than this, and the array is
        /// always uploaded at this full length.
        /// </summary>
        public const int ShaderCapacity = 256;
        public const float SourceIntensityToUnityRadius = 1.28f;
        public const string CountShaderProperty = "_ArenaLocalLightCount";
        public const string LightsShaderProperty = "_ArenaLocalLights";
        private static readonly int CountPropertyId = Shader.PropertyToID(CountShaderProperty);
        private static readonly int LightsPropertyId = Shader.PropertyToID(LightsShaderProperty);
        /// <summary>
        /// Static, so shared by every instance; Activate refuses a second owner until the first
        /// deactivates.
        /// </summary>
        private static ArenaClassicLocalLightRuntimeV01 activeOwner;

        public string MapId = "";
        public int ConfiguredLightCount;
        public bool IsActiveOwner;
        private Transform[] sourceTransforms = Array.Empty<Transform>();
        private int[] sourceIntensities = Array.Empty<int>();
        private readonly Vector4[] packedLights = new Vector4[ShaderCapacity];

        public static ArenaClassicLocalLightRuntimeV01 ActiveOwner => activeOwner;

        public void Configure(string mapId, IReadOnlyList<Transform> transforms, IReadOnlyList<int> sourceSValues)
        {
            if (string.IsNullOrWhiteSpace(mapId))
            {
                throw new ArgumentException("Map ID is required.", nameof(mapId));
            }
            if (transforms == null)
            {
                throw new ArgumentNullException(nameof(transforms));
            }
            if (sourceSValues == null)
            {
                throw new ArgumentNullException(nameof(sourceSValues));
            }
            if (transforms.Count != sourceSValues.Count)
            {
                throw new InvalidOperationException("SOURCE_LOCAL_LIGHT_TRANSFORM_INTENSITY_COUNT_MISMATCH");
            }
            if (transforms.Count > ShaderCapacity)
            {
                throw new InvalidOperationException(
                    $"SOURCE_LOCAL_LIGHT_SHADER_CAPACITY_EXCEEDED:{transforms.Count}:{ShaderCapacity}");
            }

            // Every entry is checked before any field is written, so a rejected call leaves the
            // previous configuration in place.
            for (int index = 0; index < transforms.Count; index++)
            {
                if (transforms[index] == null)
                {
                    throw new InvalidOperationException("SOURCE_LOCAL_LIGHT_TRANSFORM_MISSING:" + index);
                }
                if (sourceSValues[index] <= 0)
                {
                    throw new InvalidOperationException("SOURCE_LOCAL_LIGHT_INTENSITY_INVALID:" + index);
                }
            }

            MapId = mapId;
            sourceTransforms = new Transform[transforms.Count];
            sourceIntensities = new int[sourceSValues.Count];
            for (int index = 0; index < transforms.Count; index++)
            {
                sourceTransforms[index] = transforms[index];
                sourceIntensities[index] = sourceSValues[index];
            }
            ConfiguredLightCount = sourceTransforms.Length;
        }

        public void Activate()
        {
            // Also fails when Configure never ran or was given empty lists, since the count is
            // then zero.
            if (ConfiguredLightCount <= 0 || sourceTransforms.Length != ConfiguredLightCount)
            {
                throw new InvalidOperationException("SOURCE_LOCAL_LIGHT_RUNTIME_NOT_CONFIGURED");
            }
            // Activating the current owner again is allowed and simply republishes.
            if (activeOwner != null && activeOwner != this)
            {
                throw new InvalidOperationException("SOURCE_LOCAL_LIGHT_ACTIVE_OWNER_CONFLICT:" + activeOwner.MapId);
            }

            activeOwner = this;
            IsActiveOwner = true;
            Publish();
        }

        public void Deactivate()
        {
            // The flag is cleared even when this instance is not the owner; the globals are left
            // alone then, so another owner's lights stay published.
            IsActiveOwner = false;
            if (activeOwner != this)
            {
                return;
            }
            activeOwner = null;
            Shader.SetGlobalInt(CountPropertyId, 0);
        }

        private void OnDisable()
        {
            Deactivate();
        }

        private void OnDestroy()
        {
            Deactivate();
        }

        private void Publish()
        {
            for (int index = 0; index < ConfiguredLightCount; index++)
            {
                Vector3 unityPosition = sourceTransforms[index].position;
                packedLights[index] = new Vector4(
                    unityPosition.x,
                    unityPosition.y,
                    unityPosition.z,
                    EndRadiusForSourceIntensity(sourceIntensities[index]));
            }
            // Slots past ConfiguredLightCount keep zero or earlier values; the count tells the
            // shader how many entries to read.
            Shader.SetGlobalVectorArray(LightsPropertyId, packedLights);
            Shader.SetGlobalInt(CountPropertyId, ConfiguredLightCount);
        }

        public static float EndRadiusForSourceIntensity(int sourceSValue)
        {
            if (sourceSValue <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sourceSValue));
            }
            // Example: an S value of 10 gives an end radius of 12.8 and a start radius of 6.4.
            return sourceSValue * SourceIntensityToUnityRadius;
        }

        /// <summary>
        /// Half the end radius; non-positive values throw through EndRadiusForSourceIntensity.
        /// </summary>
        public static float StartRadiusForSourceIntensity(int sourceSValue)
        {
            return EndRadiusForSourceIntensity(sourceSValue) * 0.5f;
        }
    }
}
