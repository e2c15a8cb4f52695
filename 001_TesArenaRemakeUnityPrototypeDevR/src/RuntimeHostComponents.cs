/*
 * Turns fixture billboards about the vertical axis to face the active camera, either one by one or
 * as a batch. Each ArenaFixtureBillboardRuntime turns toward the camera's position in LateUpdate
 * unless BatchOwned is set. ConfigureForRoot collects such components under a root, including
 * inactive ones, and hands them to a batch component on that root. Configure marks them
 * batch-owned, disables them and rotates them at once. The batch then gives every fixture one
 * shared yaw taken from the camera's horizontal forward direction.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Runtime CPU facade for one shared-atlas Arena fixture billboard. When
    /// batch-owned, a parent batch controller owns rotation and this facade
    /// does not follow the camera on its own.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaFixtureBillboardRuntime : MonoBehaviour
    {
        public string StableFixtureId = "";
        public string SourceRecordId = "";
        public bool BatchOwned;
        private Camera activeCamera;

        private void LateUpdate()
        {
            if (BatchOwned)
            {
                return;
            }

            var camera = ResolveActiveCamera();
            if (camera == null)
            {
                return;
            }

            Synchronize(camera);
        }

        public void Synchronize(Camera camera)
        {
            if (camera == null)
            {
                throw new ArgumentNullException(nameof(camera));
            }

            // Zeroing y keeps the billboard upright, so only yaw changes whatever the camera's
            // height.
            var toViewer = camera.transform.position - transform.position;
            toViewer.y = 0.0f;
            // A camera straight above the fixture leaves no horizontal direction, so the previous
            // rotation is kept.
            if (toViewer.sqrMagnitude <= 1e-6f)
            {
                return;
            }

            // Negating makes forward point away from the viewer; camera at z 0 and fixture at z 5
            // give toViewer (0,0,-5) and forward (0,0,1).
            transform.rotation = Quaternion.LookRotation(-toViewer.normalized, Vector3.up);
        }

        private Camera ResolveActiveCamera()
        {
            // Camera.main is queried again only when the cached camera is destroyed or inactive.
            if (activeCamera == null || !activeCamera.isActiveAndEnabled)
            {
                activeCamera = Camera.main;
            }

            return activeCamera;
        }
    }

    /// <summary>
    /// Parent-level camera rotation controller for large fixture sets.
    /// Configured facades are disabled so their own LateUpdate does not run.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaFixtureBillboardBatchRuntime : MonoBehaviour
    {
        public const string RuntimeId = "ARENA_FIXTURE_BILLBOARD_BATCH_RUNTIME_V01";
        public int ConfiguredFixtureCount;
        public int AppliedSynchronizationCount;
        private ArenaFixtureBillboardRuntime[] fixtures = Array.Empty<ArenaFixtureBillboardRuntime>();
        private Camera activeCamera;
        private Vector3 lastHorizontalForward;
        private bool hasLastHorizontalForward;

        public static ArenaFixtureBillboardBatchRuntime ConfigureForRoot(Transform generatedRoot)
        {
            if (generatedRoot == null)
            {
                throw new ArgumentNullException(nameof(generatedRoot));
            }

            // Passing true includes inactive children. If there are none, no batch is added and
            // null is returned.
            var source = generatedRoot.GetComponentsInChildren<ArenaFixtureBillboardRuntime>(true);
            if (source.Length == 0)
            {
                return null;
            }

            // An existing batch is reused, so reconfiguring a root replaces its fixture list.
            var batch = generatedRoot.GetComponent<ArenaFixtureBillboardBatchRuntime>();
            if (batch == null)
            {
                batch = generatedRoot.gameObject.AddComponent<ArenaFixtureBillboardBatchRuntime>();
            }
            batch.Configure(source);
            return batch;
        }

        public void Configure(ArenaFixtureBillboardRuntime[] sourceFixtures)
        {
            if (sourceFixtures == null)
            {
                throw new ArgumentNullException(nameof(sourceFixtures));
            }

            fixtures = (ArenaFixtureBillboardRuntime[])sourceFixtures.Clone();
            foreach (var fixture in fixtures)
            {
                if (fixture == null)
                {
                    throw new InvalidOperationException("FIXTURE_BILLBOARD_BATCH_CONTAINS_NULL");
                }

                fixture.BatchOwned = true;
                fixture.enabled = false;
            }

            ConfiguredFixtureCount = fixtures.Length;
            // Clearing the cached direction makes the Synchronize call below rotate the fixtures
            // even if the camera has not turned.
            hasLastHorizontalForward = false;
            var camera = ResolveActiveCamera();
            if (camera != null)
            {
                Synchronize(camera);
            }
        }

        public void SynchronizeForTests(Camera camera)
        {
            Synchronize(camera);
        }

        private void LateUpdate()
        {
            var camera = ResolveActiveCamera();
            if (camera != null)
            {
                Synchronize(camera);
            }
        }

        private void OnEnable()
        {
            // Re-enabling the batch forces a full pass on the next LateUpdate, because the camera
            // may have turned while the batch was disabled.
            hasLastHorizontalForward = false;
        }

        private void Synchronize(Camera camera)
        {
            // Using the camera's facing rather than each fixture's direction to the camera lets
            // one quaternion serve every fixture.
            var horizontalForward = camera.transform.forward;
            horizontalForward.y = 0.0f;
            if (horizontalForward.sqrMagnitude <= 1e-6f)
            {
                return;
            }

            horizontalForward.Normalize();
            // A unit direction that moved less than 1e-4 (squared, 1e-8) skips the loop, so
            // AppliedSynchronizationCount counts only real updates.
            if (hasLastHorizontalForward &&
                (horizontalForward - lastHorizontalForward).sqrMagnitude <= 1e-8f)
            {
                return;
            }

            var rotation = Quaternion.LookRotation(horizontalForward, Vector3.up);
            foreach (var fixture in fixtures)
            {
                // Fixtures destroyed after configuration compare equal to null through Unity's
                // check and are skipped.
                if (fixture != null)
                {
                    fixture.transform.rotation = rotation;
                }
            }

            lastHorizontalForward = horizontalForward;
            hasLastHorizontalForward = true;
            AppliedSynchronizationCount++;
        }

        private Camera ResolveActiveCamera()
        {
            if (activeCamera == null || !activeCamera.isActiveAndEnabled)
            {
                activeCamera = Camera.main;
            }

            return activeCamera;
        }
    }
}
