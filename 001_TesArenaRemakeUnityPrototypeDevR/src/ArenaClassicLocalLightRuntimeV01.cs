/*
 * Gathers one map's light positions and source intensities, then writes them into global shader
 * properties while it holds a static ownership slot. Configure validates the lists and copies
 * them, and it must come first. Activate claims the slot and publishes once, so later movement of
 * the source transforms is not seen until Activate runs again. Deactivate, also called from
 * OnDisable and OnDestroy, releases the slot and sets the global count to zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

/// <summary>
/// Global native LIGHT.BSA adapter. Source intensities scale into Unity end
/// radii; the start radius is half of the end radius.
/// Configuration snapshots source feature transforms; shader globals are
/// published only by the single active owner.
/// </summary>
public sealed class ArenaClassicLocalLightRuntimeV01 : MonoBehaviour
{
    /// <summary>
    /// Configure rejects more lights than this, and Publish always sends the whole 256-entry array.
    /// </summary>
    public const int ShaderCapacity = 256;
    /// <summary>
    /// Example: an intensity of 10 gives an end radius of 12.8 and a start radius of 6.4.
    /// </summary>
    public const float SourceIntensityToUnityRadius = 1.28f;
    public const string CountShaderProperty = "_ArenaLocalLightCount";
    public const string LightsShaderProperty = "_ArenaLocalLights";
    private static readonly int CountPropertyId = Shader.PropertyToID(CountShaderProperty);
    private static readonly int LightsPropertyId = Shader.PropertyToID(LightsShaderProperty);

    public string MapId = "";
    public int ConfiguredLightCount;
    public bool IsActiveOwner;
    private static ArenaClassicLocalLightRuntimeV01 activeOwner;
    private Transform[] sourceTransforms = Array.Empty<Transform>();
    private int[] sourceIntensities = Array.Empty<int>();
    /// <summary>
    /// Each Publish rewrites only the first ConfiguredLightCount entries, and any later entries
    /// keep older values.
    /// </summary>
    private readonly Vector4[] packedLights = new Vector4[ShaderCapacity];

    public static ArenaClassicLocalLightRuntimeV01 ActiveOwner => activeOwner;

    public void Configure(string mapId, IReadOnlyList<Transform> transforms,
        IReadOnlyList<int> sourceSValues)
    {
        if (string.IsNullOrWhiteSpace(mapId))
            throw new ArgumentException("Map ID is required.", nameof(mapId));
        if (transforms == null)
            throw new ArgumentNullException(nameof(transforms));
        if (sourceSValues == null)
            throw new ArgumentNullException(nameof(sourceSValues));
        // The counts must match because index i of each list describes the same light. An empty
        // pair passes here, but Activate rejects it later.
        if (transforms.Count != sourceSValues.Count)
            throw new InvalidOperationException(
                "SOURCE_LOCAL_LIGHT_TRANSFORM_INTENSITY_COUNT_MISMATCH");
        if (transforms.Count > ShaderCapacity)
            throw new InvalidOperationException(
                $"SOURCE_LOCAL_LIGHT_SHADER_CAPACITY_EXCEEDED:{transforms.Count}:{ShaderCapacity}");
        for (int i = 0; i < transforms.Count; i++)
        {
            if (transforms[i] == null)
                throw new InvalidOperationException(
                    "SOURCE_LOCAL_LIGHT_TRANSFORM_MISSING:" + i);
            if (sourceSValues[i] <= 0)
                throw new InvalidOperationException(
                    "SOURCE_LOCAL_LIGHT_INTENSITY_INVALID:" + i);
        }
        MapId = mapId;
        // Copying the lists means later changes to the caller's lists do not alter this
        // configuration, while the Transform objects themselves are shared.
        sourceTransforms = new Transform[transforms.Count];
        sourceIntensities = new int[sourceSValues.Count];
        for (int i = 0; i < transforms.Count; i++)
        {
            sourceTransforms[i] = transforms[i];
            sourceIntensities[i] = sourceSValues[i];
        }
        ConfiguredLightCount = sourceTransforms.Length;
    }

    public void Activate()
    {
        // This requires an earlier successful Configure with at least one light.
        if (ConfiguredLightCount <= 0 || sourceTransforms.Length != ConfiguredLightCount)
            throw new InvalidOperationException("SOURCE_LOCAL_LIGHT_RUNTIME_NOT_CONFIGURED");
        // Only one runtime may own the globals, and a second one throws with the owner's map id
        // until the first deactivates. The current owner may activate again, which republishes the
        // current positions.
        if (activeOwner != null && activeOwner != this)
            throw new InvalidOperationException(
                "SOURCE_LOCAL_LIGHT_ACTIVE_OWNER_CONFLICT:" + activeOwner.MapId);
        activeOwner = this;
        IsActiveOwner = true;
        Publish();
    }

    public void Deactivate()
    {
        IsActiveOwner = false;
        // A runtime that does not own the slot only clears its own flag, so disabling it cannot
        // zero another map's lights.
        if (activeOwner != this)
            return;
        activeOwner = null;
        // Clearing at map teardown prevents the next room from inheriting stale
        // dungeon practicals.
        Shader.SetGlobalInt(CountPropertyId, 0);
    }

    private void OnDisable() => Deactivate();
    private void OnDestroy() => Deactivate();

    private void Publish()
    {
        for (int i = 0; i < ConfiguredLightCount; i++)
        {
            var position = sourceTransforms[i].position;
            // The xyz part holds the world position at publish time, and w holds the end radius.
            packedLights[i] = new Vector4(position.x, position.y, position.z,
                EndRadiusForSourceIntensity(sourceIntensities[i]));
        }
        Shader.SetGlobalVectorArray(LightsPropertyId, packedLights);
        Shader.SetGlobalInt(CountPropertyId, ConfiguredLightCount);
    }

    public static float EndRadiusForSourceIntensity(int sourceSValue)
    {
        if (sourceSValue <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceSValue));
        return sourceSValue * SourceIntensityToUnityRadius;
    }

    public static float StartRadiusForSourceIntensity(int sourceSValue)
    {
        return EndRadiusForSourceIntensity(sourceSValue) * 0.5f;
    }
}
