/*
 * Drives every fixture billboard under a generated root from one LateUpdate, so individual
 * fixtures stop turning themselves. ConfigureForRoot finds the fixtures, then Configure marks each
 * as batch-owned and disables it. Synchronize then computes one rotation from the camera's
 * horizontal view direction and gives it to all fixtures. The last applied direction is cached so
 * frames where the camera has not turned do no work.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

[DisallowMultipleComponent]
public sealed class ArenaFixtureBillboardBatchRuntime : MonoBehaviour
{
    public const string RuntimeId = "ARENA_FIXTURE_BILLBOARD_BATCH_RUNTIME_V01";
    public int ConfiguredFixtureCount;
    public int AppliedSynchronizationCount;
    private ArenaFixtureBillboardRuntime[] fixtures = Array.Empty<ArenaFixtureBillboardRuntime>();
    private Camera? activeCamera;
    private Vector3 lastHorizontalForward;
    private bool hasLastHorizontalForward;

    /// <summary>
    /// Returns null when the root has no fixtures, counting inactive ones. An existing component is
    /// reused, so repeated calls reconfigure it instead of adding another.
    /// </summary>
    public static ArenaFixtureBillboardBatchRuntime? ConfigureForRoot(Transform generatedRoot)
    {
        if (generatedRoot == null) throw new ArgumentNullException(nameof(generatedRoot));
        var sources = generatedRoot.GetComponentsInChildren<ArenaFixtureBillboardRuntime>(true);
        if (sources.Length == 0) return null;
        var runtime = generatedRoot.GetComponent<ArenaFixtureBillboardBatchRuntime>();
        if (runtime == null) runtime = generatedRoot.gameObject.AddComponent<ArenaFixtureBillboardBatchRuntime>();
        runtime.Configure(sources);
        return runtime;
    }

    public void Configure(ArenaFixtureBillboardRuntime[] sourceFixtures)
    {
        if (sourceFixtures == null) throw new ArgumentNullException(nameof(sourceFixtures));
        // The clone is a shallow copy, so later edits to the caller's array do not change the
        // batch, while the fixture components themselves stay shared.
        fixtures = (ArenaFixtureBillboardRuntime[])sourceFixtures.Clone();
        foreach (var fixture in fixtures)
        {
            // A null element throws after earlier fixtures in the array were already marked owned
            // and disabled.
            if (fixture == null) throw new InvalidOperationException("FIXTURE_BILLBOARD_BATCH_CONTAINS_NULL");
            fixture.BatchOwned = true;
            fixture.enabled = false;
        }
        ConfiguredFixtureCount = fixtures.Length;
        // Cleared so the first sync after configuring is never skipped as unchanged.
        hasLastHorizontalForward = false;
        var camera = ResolveActiveCamera();
        if (camera != null) Synchronize(camera);
    }

    public void SynchronizeForTests(Camera camera)
    {
        Synchronize(camera);
    }

    private void LateUpdate()
    {
        var camera = ResolveActiveCamera();
        if (camera != null) Synchronize(camera);
    }

    private void OnEnable()
    {
        // The camera may have turned while the component was disabled, so the cache is dropped to
        // force the next sync.
        hasLastHorizontalForward = false;
    }

    private void Synchronize(Camera camera)
    {
        var forward = camera.transform.forward;
        forward.y = 0.0f;
        // A camera looking straight up or down has no horizontal direction; fixtures keep their
        // previous rotation.
        if (forward.sqrMagnitude <= 0.000001f) return;
        forward.Normalize();
        // Skips when the squared change is at most 1e-8, about 1e-4 units between unit vectors;
        // skipped frames do not raise AppliedSynchronizationCount.
        if (hasLastHorizontalForward && (forward - lastHorizontalForward).sqrMagnitude <= 0.00000001f) return;
        // All fixtures share this rotation, keeping them parallel to the view plane instead of
        // each turning toward the camera position.
        var rotation = Quaternion.LookRotation(forward, Vector3.up);
        foreach (var fixture in fixtures)
        {
            if (fixture != null) fixture.SynchronizeFacingRotation(rotation);
        }
        lastHorizontalForward = forward;
        hasLastHorizontalForward = true;
        AppliedSynchronizationCount += 1;
    }

    private Camera? ResolveActiveCamera()
    {
        // Camera.main is looked up again only when the cached camera is gone or inactive, and it
        // may return null.
        if (activeCamera == null || !activeCamera.isActiveAndEnabled) activeCamera = Camera.main;
        return activeCamera;
    }
}
